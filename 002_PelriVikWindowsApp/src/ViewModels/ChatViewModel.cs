using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Realtime;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Chat del Área de conversaciones (recepción y general del taller).
/// Replica el chat Web: carga inicial + sondeo
/// (y escucha en vivo cuando existe) para los mensajes nuevos.
/// </summary>
public sealed partial class ChatViewModel : ObservableObject
{
    private readonly ChatRepository _repo;
    private readonly EscuchaChat? _escucha;
    internal static readonly System.Globalization.CultureInfo Mx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    private readonly DispatcherTimer _timer;
    private readonly SemaphoreSlim _revisando = new(1, 1);
    private long _ultimoId;
    private bool _sesion;
    private int _generacion;
    // Rafaga de eventos en vivo: se agrupan para no revisar por cada fila.
    private readonly DispatcherTimer _debounce;

    /// <summary>Red de seguridad si el canal en vivo no llega (RLS/realtime).</summary>
    private static readonly TimeSpan Sondeo = TimeSpan.FromSeconds(60);

    public bool HayConversacion => Seleccionado != null;
    public bool SinContactos => !Cargando && Contactos.Count == 0;
    public bool HiloVacio => Seleccionado != null && !CargandoHilo && Mensajes.Count == 0;

    public ObservableCollection<ContactoChat> Contactos { get; } = new();
    public ObservableCollection<MensajeChat> Mensajes { get; } = new();

    /// <summary>Contactos filtrados por nombre según el texto de búsqueda.</summary>
    public IEnumerable<ContactoChat> ContactosFiltrados =>
        string.IsNullOrWhiteSpace(Filtro)
            ? Contactos
            : Contactos.Where(c => c.Nombre.Contains(Filtro.Trim(),
                StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Lo fija el shell para no marcar como leído estando fuera.</summary>
    public bool VistaActiva { get; set; }

    /// <summary>Dice si la ventana está al frente.</summary>
    public Func<bool>? VentanaActiva { get; set; }

    /// <summary>Avisa al shell de un mensaje nuevo normal (para la burbuja y el sonido).</summary>
    public event EventHandler<(string Nombre, string Correo, string Texto)>? MensajeRecibido;

    /// <summary>El shell pide traer el chat al frente.</summary>
    public event EventHandler? MostrarSolicitado;

    /// <summary>Nombre para el campo `nombre` de la tabla (snapshot, igual que la Web).</summary>
    public Func<string>? NombrePropio { get; set; }

    public ChatViewModel(ChatRepository repo, EscuchaChat? escucha)
    {
        _repo = repo;
        _escucha = escucha;
        var dispatcher = Dispatcher.CurrentDispatcher;

        // Avisa a la vista cuando hay/no hay hilo para mostrar el empty state.
        Mensajes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HiloVacio));
        Contactos.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SinContactos));

        // Background priority lets the poll wait behind rendering and input on the UI thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = Sondeo };
        _timer.Tick += (_, _) => _ = RevisarNuevosAsync();

        _debounce = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        { Interval = TimeSpan.FromMilliseconds(400) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RevisarNuevosAsync(); };

        // Live events may arrive off the UI thread, so they are sent to the dispatcher. Restarting
        // the 400 ms debounce means a burst of events, each under 400 ms apart, ends in a single
        // check.
        if (_escucha != null)
            _escucha.Cambio += (_, _) => dispatcher.BeginInvoke(() =>
            {
                // El canal en vivo no envía el cuerpo del mensaje: revisamos como en la Web.
                _debounce.Stop(); _debounce.Start();
            });
    }

    /// <summary>Al entrar al taller (o reconectar la sesión).</summary>
    public void IniciarSesion()
    {
        _sesion = true;
        _escucha?.Iniciar();
        _timer.Start();
        _ = CargarAsync();
    }

    /// <summary>Al salir del taller o perder la sesión.</summary>
    public void CerrarSesion()
    {
        _sesion = false;
        _generacion++;
        _timer.Stop();
        _escucha?.Detener();
        // The cursor resets with the session, so the next CargarAsync sets it again from the
        // recent messages.
        _ultimoId = 0;
        Seleccionado = null;
        Contactos.Clear();
        Mensajes.Clear();
        TotalNoLeidos = 0;
        OnPropertyChanged(nameof(ContactosFiltrados));
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        // Without a session there is nothing to load. This also covers ticks or events that arrive
        // after CerrarSesion.
        if (!_sesion) return;
        var generacion = _generacion;
        Cargando = true;
        Error = null;
        try
        {
            var contactosTask = _repo.ContactosAsync();
            var recientesTask = _repo.RecientesAsync(300);
            await Task.WhenAll(contactosTask, recientesTask);
            if (!_sesion || generacion != _generacion) return;

            var yo = _repo.MiCorreo;
            var recientes = recientesTask.Result;
            // The cursor only moves forward. Math.Max keeps a higher id from an earlier send or
            // check, so a reload never makes NuevosAsync return messages already seen.
            if (recientes.Count > 0) _ultimoId = Math.Max(_ultimoId, recientes.Max(m => m.Id));
            var abierto = Seleccionado?.Correo;

            var lista = contactosTask.Result
                .Select(u =>
                {
                    var correo = u.Correo.Trim().ToLowerInvariant();
                    // Each contact's thread is built only from the recent messages, so older
                    // conversations show no preview or count here.
                    var hilo = recientes.Where(m => m.DeCorreo == correo || m.ParaCorreo == correo).ToList();
                    var ultimo = hilo.FirstOrDefault();
                    return new ContactoChat
                    {
                        Correo = correo,
                        Nombre = $"{u.Nombre} {u.Apellido}".Trim() is { Length: > 0 } n ? n : correo.Split('@')[0],
                        Rol = UsuariosViewModel.EtiquetaRol(u.Rol),
                        FotoUrl = _repo.FotoUrl(u),
                        UltimoTexto = ultimo is null ? string.Empty
                            : (ultimo.DeCorreo == yo ? "Tú: " : string.Empty) + ultimo.Texto,
                        UltimaFecha = ultimo?.CreatedAt?.ToLocalTime(),
                        NoLeidos = hilo.Count(m => m.DeCorreo == correo && m.ParaCorreo == yo && m.LeidoAt == null)
                    };
                })
                .OrderByDescending(c => c.UltimaFecha ?? DateTime.MinValue)
                .ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            Contactos.Clear();
            foreach (var c in lista) Contactos.Add(c);
            OnPropertyChanged(nameof(ContactosFiltrados));
            RecalcularTotal();

            // Reselect by email, because the list now holds new instances. This fires
            // OnSeleccionadoChanged and reloads the thread. If the contact is gone, the selection
            // becomes null.
            if (abierto != null)
                Seleccionado = Contactos.FirstOrDefault(c => c.Correo == abierto);

            // Las fotos van después de llenar la lista.
            foreach (var c in lista)
            {
                // Photos load one at a time, after the list is already visible. A slow photo
                // delays only the images.
                var foto = await UsuariosViewModel.CargarFotoAsync(c.FotoUrl);
                c.Foto = foto;
            }
        }
        catch (Exception ex) { Error = Errores.Amigable(ex); }
        finally { Cargando = false; }
    }

    /// <summary>
    /// Vuelve a la lista desde el detalle del chat (la flecha del encabezado,
    /// como en la Web).
    /// </summary>
    [RelayCommand]
    private void VolverALista() => Seleccionado = null;

    public void AbrirConversacion(string correo)
    {
        var c = Contactos.FirstOrDefault(x => x.Correo == correo);
        if (c != null) Seleccionado = c;
        MostrarSolicitado?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSeleccionadoChanged(ContactoChat? value)
    {
        // The previous thread is cleared right away, before the new one loads.
        Mensajes.Clear();
        Error = null;
        if (value != null) _ = CargarHiloAsync(value);
    }

    private async Task CargarHiloAsync(ContactoChat contacto)
    {
        CargandoHilo = true;
        try
        {
            var hilo = await _repo.HiloAsync(contacto.Correo, 300);
            // The thread reply can arrive after the user has switched chats. In that case it is
            // dropped so it is not drawn under another contact.
            if (Seleccionado != contacto) return; // el usuario ya cambió de conversación

            PintarHilo(hilo);
            if (contacto.NoLeidos > 0 || hilo.Any(m => m.DeCorreo == contacto.Correo && m.LeidoAt == null))
            {
                // The count is cleared before the server call. If MarcarLeidosAsync fails, the
                // badge stays at zero and the error is shown.
                contacto.NoLeidos = 0;          // optimista, igual que la Web
                RecalcularTotal();
                await _repo.MarcarLeidosAsync(contacto.Correo);
            }
        }
        catch (Exception ex) { Error = Errores.Amigable(ex); }
        finally { CargandoHilo = false; }
    }

    /// <summary>
    /// Pinta el hilo (ya en orden ascendente) en lugar del anterior: cada mensaje marca su día
    /// cuando cambia respecto del anterior, y al final la vista baja al último.
    /// </summary>
    private void PintarHilo(IReadOnlyList<Core.Models.ChatMensaje> hilo)
    {
        var yo = _repo.MiCorreo;
        Mensajes.Clear();
        foreach (var m in hilo)
        {
            var fecha = (m.CreatedAt ?? DateTime.UtcNow).ToLocalTime();
            Mensajes.Add(new MensajeChat
            {
                Id = m.Id, Texto = m.Texto, EsMio = m.DeCorreo == yo, Fecha = fecha,
                MostrarDia = Mensajes.LastOrDefault()?.Fecha.Date != fecha.Date,
                Leido = m.LeidoAt != null
            });
        }
        DesplazarAlFinal?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Que la vista baje al último mensaje.</summary>
    public event EventHandler? DesplazarAlFinal;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnviarCommand))]
    private string _texto = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnviarCommand))]
    private bool _enviando;

    private bool PuedeEnviar() => !Enviando && Seleccionado != null && !string.IsNullOrWhiteSpace(Texto);

    [RelayCommand(CanExecute = nameof(PuedeEnviar))]
    private async Task EnviarAsync()
    {
        var contacto = Seleccionado;
        if (contacto == null) return;
        var texto = Texto;
        Enviando = true;
        Error = null;
        try
        {
            var m = await _repo.EnviarAsync(contacto.Correo, texto, NombrePropio?.Invoke() ?? string.Empty);
            // Limpia si todavía es el mismo texto que enviamos (igual que la Web).
            if (Texto == texto) Texto = string.Empty;
            _ultimoId = Math.Max(_ultimoId, m.Id);
            var fecha = (m.CreatedAt ?? DateTime.UtcNow).ToLocalTime();

            // The poll may have already added this id before the send returned. Checking the id
            // keeps the message from appearing twice.
            if (Seleccionado == contacto && Mensajes.All(x => x.Id != m.Id))
            {
                Mensajes.Add(new MensajeChat
                {
                    Id = m.Id, Texto = m.Texto, EsMio = true, Fecha = fecha,
                    MostrarDia = Mensajes.LastOrDefault()?.Fecha.Date != fecha.Date
                });
                DesplazarAlFinal?.Invoke(this, EventArgs.Empty);
            }
            contacto.UltimoTexto = "Tú: " + m.Texto;
            contacto.UltimaFecha = fecha;
            SubirAlInicio(contacto);
        }
        catch (Exception ex) { Error = "No se pudo enviar: " + Errores.Amigable(ex); }
        finally { Enviando = false; }
    }

    /// <summary>Nuevos mensajes entrantes. Idempotente (cursor `_ultimoId`).</summary>
    private async Task RevisarNuevosAsync()
    {
        // WaitAsync(0) does not wait. If a check is already running, this tick or live event is
        // dropped rather than queued, so two checks never advance the cursor or add messages at
        // the same time.
        if (!_sesion || !await _revisando.WaitAsync(0)) return;
        try
        {
            // Sin contactos no hay lista sobre la que refrescar ni anclar el cursor:
            // un cursor en 0 aquí recibiría de golpe todo el historial de staff.
            if (Contactos.Count == 0) await CargarAsync();

            var nuevos = await _repo.NuevosAsync(_ultimoId);
            var abierto = Seleccionado;
            // This is computed once before the loop. Messages from the same batch are all treated
            // as read, or all as unread, for the open chat.
            var verEnVivo = abierto != null && VistaActiva && (VentanaActiva?.Invoke() == true);
            var huboLeido = false;

            foreach (var m in nuevos)
            {
                // The cursor advances before the sender lookup. A message whose sender is still
                // unknown after the reload is skipped and will not be fetched again.
                _ultimoId = Math.Max(_ultimoId, m.Id);
                var c = Contactos.FirstOrDefault(x => x.Correo == m.DeCorreo);
                if (c == null)
                {
                    // Alguien nuevo escribió: refresca la lista y sigue con el mensaje.
                    await CargarAsync();
                    // A contact that is still missing here means the sender is not in the contact
                    // list.
                    c = Contactos.FirstOrDefault(x => x.Correo == m.DeCorreo);
                    if (c == null) continue;
                }
                var fecha = (m.CreatedAt ?? DateTime.UtcNow).ToLocalTime();
                c.UltimoTexto = m.Texto;
                c.UltimaFecha = fecha;
                SubirAlInicio(c);

                if (abierto == c && Mensajes.All(x => x.Id != m.Id))
                {
                    Mensajes.Add(new MensajeChat
                    {
                        Id = m.Id, Texto = m.Texto, EsMio = false, Fecha = fecha,
                        MostrarDia = Mensajes.LastOrDefault()?.Fecha.Date != fecha.Date
                    });
                    DesplazarAlFinal?.Invoke(this, EventArgs.Empty);
                }

                // A message counts as seen only if its chat is open in the active view of the
                // foreground window. Otherwise it raises the unread count and the notification,
                // unless it is already read on the server.
                if (verEnVivo && abierto == c) huboLeido = true;
                else if (m.LeidoAt == null)
                {
                    c.NoLeidos++;
                    MensajeRecibido?.Invoke(this, (c.Nombre, c.Correo, m.Texto));
                }
            }
            RecalcularTotal();

            // Read is marked once per batch, after the loop, not once per message.
            if (huboLeido && abierto != null) await _repo.MarcarLeidosAsync(abierto.Correo);

            // Ticks de leído de mis mensajes en el chat abierto.
            if (abierto != null && Mensajes.Any(x => x.EsMio && !x.Leido))
            {
                // Reloading the last 100 messages only updates read ticks on my messages that are
                // still unread. Those older than that window are not updated.
                var hilo = await _repo.HiloAsync(abierto.Correo, 100);
                var leidos = hilo.Where(m => m.DeCorreo == _repo.MiCorreo && m.LeidoAt != null)
                    .Select(m => m.Id).ToHashSet();
                foreach (var x in Mensajes.Where(x => x.EsMio && !x.Leido && leidos.Contains(x.Id)))
                    x.Leido = true;
            }
        }
        catch { /* red intermitente: se reintenta en el próximo sondeo */ }
        finally { _revisando.Release(); }
    }

    /// <summary>Usuario volvió a ver la ventana: marca como leído lo que está abierto.</summary>
    public void AlMostrarse()
    {
        var c = Seleccionado;
        // Nothing is sent to the server if there is nothing pending.
        if (c == null || c.NoLeidos == 0) return;
        c.NoLeidos = 0;
        RecalcularTotal();
        _ = _repo.MarcarLeidosAsync(c.Correo);
    }

    private void SubirAlInicio(ContactoChat c)
    {
        var i = Contactos.IndexOf(c);
        // Moving only when the index is greater than zero avoids a needless Move when the contact
        // is already first, or when it is not in the list (-1).
        if (i > 0) Contactos.Move(i, 0);
        OnPropertyChanged(nameof(ContactosFiltrados));
    }

    /// <summary>
    /// The total is always recalculated from the list, never incremented, so it cannot drift from
    /// the per-contact counts.
    /// </summary>
    private void RecalcularTotal() => TotalNoLeidos = Contactos.Sum(c => c.NoLeidos);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayConversacion))]
    private ContactoChat? _seleccionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SinContactos))]
    private bool _cargando;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HiloVacio))]
    private bool _cargandoHilo;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private int _totalNoLeidos;

    [ObservableProperty]
    private string _filtro = string.Empty;

    partial void OnFiltroChanged(string value) => OnPropertyChanged(nameof(ContactosFiltrados));
}

/*
 * Builds the notifications screen state from five repository lists: devices, parts and clients
 * become alert groups, and the same devices drive live notices for newly assigned orders. Activity
 * and reminders become filtered lists and counters. IniciarSesion starts a two-minute timer and an
 * optional change listener. Each listener event restarts a 1.5-second timer, so a burst of changes
 * ends in one CargarAsync call. IsBusy is the shared guard: a load requested while another runs
 * returns at once. The assignment baseline, the cached user name and the set of reminders already
 * notified are per-session state, cleared in IniciarSesion.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Realtime;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Converters;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Centro de avisos: alertas operativas + actividad reciente + recordatorios.</summary>
public sealed partial class NotificacionesViewModel : ObservableObject
{
    /// <summary>
    /// Period of the full refresh; ArmarRecordatorios also uses it to size the window in which a
    /// due reminder still triggers a notice.
    /// </summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Inclusive threshold: a client owing exactly 500.0 is listed.
    /// </summary>
    private const  double UmbralDeuda  = 500.0;

    private readonly DispositivoRepository _dispositivos;
    private readonly PiezaRepository _piezas;
    private readonly ClienteRepository _clientes;
    private readonly NotificacionesRepository _repo;
    private readonly UsuarioRepository _usuarios;
    /// <summary>
    /// Created in the constructor without a dispatcher argument, so it ticks on the constructing
    /// thread's dispatcher.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    // Recordatorios que ya avisaron en esta sesión, para no repetir el toast.
    private readonly HashSet<long> _avisados = new();

    // Realtime: una orden que me asignan aparece avisada al instante.
    private static readonly TimeSpan EsperaRealtime = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Only these states count toward "stale orders"; TERMINADO is handled by its own group and
    /// ENTREGADO by neither.
    /// </summary>
    private static readonly string[] EstadosEnProceso = { "RECIBIDO", "DIAGNOSTICO", "REPARANDO" };
    private readonly System.Windows.Threading.DispatcherTimer _timerRealtime;
    private readonly EscuchaDispositivos? _escucha;
    /// <summary>
    /// While null, the next AvisarAsignacionesAsync only records the current set and shows no
    /// notice.
    /// </summary>
    private HashSet<long>? _asignadasAMi;   // null hasta fijar la base
    /// <summary>
    /// Cached full name of the current user, compared against TecnicoAsignado; null means it is
    /// fetched on the next load.
    /// </summary>
    private string? _miNombre;

    /// <summary>Pedido de navegar a otra vista (la maneja la ventana principal).</summary>
    public event EventHandler<string>? NavegarSolicitado;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private int _tabSeleccionado;   // 0 operativas · 1 actividad · 2 recordatorios

    [ObservableProperty] private int _totalAlertas;
    [ObservableProperty] private int _nuevasHoy;
    [ObservableProperty] private int _resueltasHoy;
    [ObservableProperty] private int _recordatoriosPendientes;
    [ObservableProperty] private RecordatorioFila? _proximoRecordatorio;

    public ObservableCollection<AlertaGrupo> Alertas { get; } = new();

    // ── Actividad ─────────────────────────────────
    public IReadOnlyList<string> Tipos  { get; } = new[] { "Todas", "Reparaciones", "Ventas", "Tienda online", "Inventario", "Clientes" };
    public IReadOnlyList<string> Rangos { get; } = new[] { "Hoy", "Semana", "Mes", "Todo" };

    [ObservableProperty] private string _tipoFiltro = "Todas";
    [ObservableProperty] private string _rangoFiltro = "Hoy";

    public ObservableCollection<ActividadFila> Actividad { get; } = new();
    /// <summary>
    /// Unfiltered source for the activity tab; Actividad is rebuilt from it on every filter change
    /// without going back to the repository.
    /// </summary>
    private List<ActividadFila> _actividadTodas = new();

    // ── Recordatorios ─────────────────────────────
    public ObservableCollection<RecordatorioFila> RecordatoriosActivos { get; } = new();
    public ObservableCollection<RecordatorioFila> RecordatoriosCompletados { get; } = new();

    [ObservableProperty] private bool _mostrandoNuevo;
    [ObservableProperty] private string _nuevoTexto = string.Empty;
    [ObservableProperty] private DateTime? _nuevaFecha;
    /// <summary>
    /// Parsed with the h\:mm pattern only when a date is chosen.
    /// </summary>
    [ObservableProperty] private string _nuevaHora = "09:00";

    public NotificacionesViewModel(
        DispositivoRepository dispositivos, PiezaRepository piezas, ClienteRepository clientes,
        NotificacionesRepository repo, UsuarioRepository usuarios, EscuchaDispositivos? escucha = null)
    {
        _dispositivos = dispositivos;
        _piezas = piezas;
        _clientes = clientes;
        _repo = repo;
        _usuarios = usuarios;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = Intervalo };
        // Periodic refresh; because CargarAsync returns early while IsBusy, ticks never run two
        // loads at once.
        _timer.Tick += async (_, _) => await CargarAsync();

        _timerRealtime = new System.Windows.Threading.DispatcherTimer { Interval = EsperaRealtime };
        _timerRealtime.Tick += async (_, _) =>
        {
            // While a load runs, the timer is left running, so it ticks again 1.5 s later and
            // retries; once idle it stops and loads once.
            if (IsBusy) return;
            _timerRealtime.Stop();
            await CargarAsync();
        };

        _escucha = escucha;
        if (_escucha is not null)
        {
            // Captured on the constructing thread because Cambio may fire elsewhere; the handler
            // marshals back before touching the timer.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _escucha.Cambio += (_, _) => dispatcher.BeginInvoke(() =>
            {
                // Restarting the countdown debounces: three changes 0.5 s apart produce one load
                // 1.5 s after the last one.
                _timerRealtime.Stop();      // varios cambios seguidos: agrupa en una sola carga
                _timerRealtime.Start();
            });
        }
    }

    /// <summary>
    /// These derived flags are not generated properties, so the methods that change their inputs
    /// raise PropertyChanged for them by hand.
    /// </summary>
    public bool SinAlertas => Alertas.Count == 0 && ProximoRecordatorio is null;
    public bool SinActividad => Actividad.Count == 0;
    public bool SinRecordatorios => RecordatoriosActivos.Count == 0 && RecordatoriosCompletados.Count == 0;
    public bool HayCompletados => RecordatoriosCompletados.Count > 0;

    /// <summary>
    /// Filter changes only re-run FiltrarActividad over the cached list; nothing is fetched.
    /// </summary>
    partial void OnTipoFiltroChanged(string value) => FiltrarActividad();

    partial void OnRangoFiltroChanged(string value) => FiltrarActividad();

    /// <summary>Encadena la sesión: primer carga + refresco periódico y realtime.</summary>
    public void IniciarSesion()
    {
        _avisados.Clear();   // nueva sesión: los ya vistos en la anterior no se repiten
        _asignadasAMi = null;            // base nueva: la primera carga solo fija foto
        _miNombre = null;
        AvisosAsignacion.Limpiar();      // y en pantalla solo lo de esta sesión
        // Not awaited; CargarAsync catches its own exceptions into ErrorMessage.
        _ = CargarAsync();
        _timer.Start();
        _escucha?.Iniciar();             // ver una orden asignada, al instante
    }

    /// <summary>Detiene el auto-refresco al cerrar sesión.</summary>
    public void CerrarSesion()
    {
        _timer.Stop();
        _timerRealtime.Stop();
        _escucha?.Detener();
        // Only the total and the collections are reset; NuevasHoy, ResueltasHoy,
        // RecordatoriosPendientes and ProximoRecordatorio keep their values until the next load.
        TotalAlertas = 0;
        Alertas.Clear();
        Actividad.Clear();
        RecordatoriosActivos.Clear();
        RecordatoriosCompletados.Clear();
    }

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Guard against overlapping loads, which also makes the reload after saving, completing or
        // deleting a no-op if a load is already running.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // All five requests start before any await, so they run concurrently. If any one
            // fails, WhenAll throws before any Armar call, so the previous lists stay on screen.
            var tDisp = _dispositivos.ListarAsync();
            var tPiezas = _piezas.ListarAsync();
            var tClientes = _clientes.ListarAsync();
            var tActividad = _repo.ListarActividadAsync(100);
            var tRecordatorios = _repo.ListarRecordatoriosAsync();
            await Task.WhenAll(tDisp, tPiezas, tClientes, tActividad, tRecordatorios);

            ArmarAlertas(tDisp.Result, tPiezas.Result, tClientes.Result);
            // Uses the same device list as the alerts, so both reflect one snapshot.
            await AvisarAsignacionesAsync(tDisp.Result);
            ArmarActividad(tActividad.Result);
            ArmarRecordatorios(tRecordatorios.Result);
            OnPropertyChanged(nameof(SinAlertas));
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudieron cargar las notificaciones: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Aviso en vivo de orden asignada (o reasignada) a mí. La primera carga nada
    /// más fija la base: si no, toda la cola se habría "recién asignado".
    /// </summary>
    private async Task AvisarAsignacionesAsync(List<Dispositivo> dispositivos)
    {
        // The name is fetched once per session. On an exception the method leaves before the
        // baseline is touched, so the next cycle retries. A null user leaves _miNombre null, which
        // also retries.
        if (_miNombre is null)
        {
            try
            {
                var actual = await _usuarios.ObtenerActualAsync();
                _miNombre = actual is null ? null : $"{actual.Nombre} {actual.Apellido}".Trim();
            }
            catch
            {
                return;   // sin nombre no hay con qué comparar; reintenta el próximo ciclo
            }
        }
        // With no usable name, no baseline is recorded either, so the first load that gets a name
        // only sets the baseline.
        if (string.IsNullOrEmpty(_miNombre)) return;

        // Match is on the trimmed technician text ignoring case, so "Ana Ruiz " matches "ana
        // ruiz". Orders without Id or already delivered are excluded.
        var mias = dispositivos
            .Where(d => d.Id is not null && d.Estado != "ENTREGADO"
                        && string.Equals(d.TecnicoAsignado.Trim(), _miNombre, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only ids absent from the previous snapshot are notified. An order reassigned to this
        // user counts as new because it was not in the last set.
        if (_asignadasAMi is not null)
            foreach (var d in mias.Where(d => !_asignadasAMi.Contains(d.Id!.Value)))
            {
                // Orders for which AvisosAsignacion.EsPropia returns true get no notice but still
                // enter the new baseline below.
                if (AvisosAsignacion.EsPropia(d.Id!.Value, d.TecnicoAsignado)) continue;
                AvisosAsignacion.Mostrar(
                    $"Se te asignó la orden {d.NumeroOrden} · {$"{d.Marca} {d.Modelo}".Trim()}"
                    + (string.IsNullOrWhiteSpace(d.FallaReportada)
                        ? "" : " — " + d.FallaReportada!.Trim()),
                    d);
            }
        // The baseline is replaced every cycle, so an order that leaves this user's set and later
        // returns is notified again.
        _asignadasAMi = mias.Select(d => d.Id!.Value).ToHashSet();
    }

    private void ArmarAlertas(
        List<Dispositivo> dispositivos, List<Pieza> piezas, List<Cliente> clientes)
    {
        // Compared in UTC because Fecha returns UTC-adjusted values.
        var ahora = DateTime.UtcNow;
        var hace5 = ahora.AddDays(-5);
        var hace2 = ahora.AddDays(-2);

        // Rows whose date is blank or unparseable never qualify. Oldest first, so the
        // longest-stalled orders head the list.
        var estancados = dispositivos
            .Where(d => EstadosEnProceso.Contains(d.Estado))
            .Where(d => Fecha(d.FechaUltimaActualizacion) is { } f && f < hace5)
            .OrderBy(d => Fecha(d.FechaUltimaActualizacion))
            .ToList();

        var terminados = dispositivos
            .Where(d => d.Estado == "TERMINADO")
            .Where(d => Fecha(d.FechaUltimaActualizacion) is { } f && f < hace2)
            .OrderBy(d => Fecha(d.FechaUltimaActualizacion))
            .ToList();

        // Written as "not above minimum" so equality counts: stock 3 with minimum 3 is listed.
        var stockBajo = piezas.Where(p => p.Activa && !(p.StockActual > p.StockMinimo)).ToList();

        var deudores = clientes.Where(c => c.DeudaActual >= UmbralDeuda)
                               .OrderByDescending(c => c.DeudaActual)
                               .ToList();

        // Groups are rebuilt each load in a fixed order (stock, stale, finished, debt), and empty
        // ones are omitted.
        Alertas.Clear();
        if (stockBajo.Count > 0)
            Alertas.Add(new AlertaGrupo
            {
                Titulo = "Stock bajo",
                Glyph = "\uE7BA",
                Destino = "Piezas",
                Accion = "Ver inventario",
                EsCritica = true,
                Subtitulo = Plural(stockBajo.Count, "refacción en o por debajo del mínimo", "refacciones en o por debajo del mínimo"),
                Filas = stockBajo.Select(p => new AlertaFila(p.Nombre, Plural(p.StockActual, "unidad", "unidades"))).ToList()
            });

        if (estancados.Count > 0)
            Alertas.Add(new AlertaGrupo
            {
                Titulo = "Órdenes estancadas",
                Glyph = "\uE823",
                Destino = "Dispositivos",
                Accion = "Ver órdenes",
                Subtitulo = Plural(estancados.Count, "orden sin movimiento en más de 5 días", "órdenes sin movimiento en más de 5 días"),
                Filas = estancados.Select(d => new AlertaFila($"{d.Marca} {d.Modelo}".Trim(), d.NumeroOrden)).ToList()
            });

        if (terminados.Count > 0)
            Alertas.Add(new AlertaGrupo
            {
                Titulo = "Terminados sin entregar",
                Glyph = "\uE7B8",
                Destino = "Dispositivos",
                Accion = "Ver órdenes",
                Subtitulo = Plural(terminados.Count, "equipo listo hace más de 2 días", "equipos listos hace más de 2 días"),
                Filas = terminados.Select(d => new AlertaFila($"{d.Marca} {d.Modelo}".Trim(), d.NumeroOrden)).ToList()
            });

        if (deudores.Count > 0)
            Alertas.Add(new AlertaGrupo
            {
                Titulo = "Saldo pendiente",
                Glyph = "\uE8C7",
                Destino = "Clientes",
                Accion = "Ver clientes",
                Subtitulo = Plural(deudores.Count, "cliente debe " + MonedaMxConverter.Formatear(UmbralDeuda) + " o más", "clientes deben " + MonedaMxConverter.Formatear(UmbralDeuda) + " o más"),
                Filas = deudores.Select(c => new AlertaFila(c.Nombre, MonedaMxConverter.Formatear(c.DeudaActual))).ToList()
            });

        // Counts items, not groups: two low-stock parts plus one stale order give 3.
        TotalAlertas = stockBajo.Count + estancados.Count + terminados.Count + deudores.Count;
    }

    private void ArmarActividad(List<Actividad> actividad)
    {
        // An entry with no parseable date is stamped with the current time, so it counts as today
        // in both counters.
        _actividadTodas = actividad.Select(a => new ActividadFila(a, (Fecha(a.Fecha) ?? DateTime.UtcNow).ToLocalTime())).ToList();
        NuevasHoy = _actividadTodas.Count(a => a.EsDeHoy);

        // "Resolved today" means a today entry whose description contains any of these substrings,
        // case-insensitively.
        string[] claves = { "entregada", "pagada", "completada", "listo", "reparado" };
        ResueltasHoy = _actividadTodas.Count(a => a.EsDeHoy
            && claves.Any(k => a.Descripcion.Contains(k, StringComparison.OrdinalIgnoreCase)));

        FiltrarActividad();
    }

    private void FiltrarActividad()
    {
        // Local time, matching the local Fecha stored in each row.
        var ahora = DateTime.Now;
        // Any range text other than the three listed shows everything.
        IEnumerable<ActividadFila> q = RangoFiltro switch
        {
            "Hoy" => _actividadTodas.Where(a => a.EsDeHoy),
            "Semana" => _actividadTodas.Where(a => a.Fecha >= ahora.AddDays(-7)),
            "Mes" => _actividadTodas.Where(a => a.Fecha >= ahora.AddDays(-30)),
            _ => _actividadTodas
        };

        // Plain substring matching, so one entry can match several types; "Todas" or any unknown
        // value yields null and skips the type filter.
        string[]? claves = TipoFiltro switch
        {
            "Reparaciones" => new[] { "reparaci", "estado", "reparando", "recibido", "entregada", "dispositivo" },
            "Ventas" => new[] { "venta", "vendido", "producto", "pos" },
            "Tienda online" => new[] { "apartado", "tienda online", "pelrivik store", "🛒" },
            "Inventario" => new[] { "pieza", "stock", "inventario", "insumo", "accesorio" },
            "Clientes" => new[] { "cliente", "deuda", "pago" },
            _ => null
        };
        if (claves is not null)
            q = q.Where(a => claves.Any(k => a.Descripcion.Contains(k, StringComparison.OrdinalIgnoreCase)));

        // Refilled in source order, which is the repository's order.
        Actividad.Clear();
        foreach (var a in q) Actividad.Add(a);
        OnPropertyChanged(nameof(SinActividad));
    }

    private void ArmarRecordatorios(List<Recordatorio> recordatorios)
    {
        // Reminders with no date, or an unparseable one, keep a null Fecha.
        var todos = recordatorios.Select(r => new RecordatorioFila(r, Fecha(r.FechaRecordatorio)?.ToLocalTime())).ToList();
        // Undated reminders sort last through DateTime.MaxValue.
        var activos = todos.Where(f => !f.Completado).OrderBy(f => f.Fecha ?? DateTime.MaxValue).ToList();

        RecordatoriosActivos.Clear();
        foreach (var f in activos) RecordatoriosActivos.Add(f);
        RecordatoriosCompletados.Clear();
        foreach (var f in todos.Where(f => f.Completado)) RecordatoriosCompletados.Add(f);

        RecordatoriosPendientes = activos.Count;
        // Because activos is sorted ascending, this is the earliest reminder still in the future;
        // past-due and undated ones are skipped.
        ProximoRecordatorio = activos.FirstOrDefault(f => f.Fecha is { } d && d > DateTime.Now);

        OnPropertyChanged(nameof(SinRecordatorios));
        OnPropertyChanged(nameof(HayCompletados));

        // Aviso cuando llega la hora de un recordatorio pendiente.
        foreach (var f in activos.Where(f => f.Vencido && f.Recordatorio.Id is { } id && _avisados.Add(id)))
            if (f.Fecha is { } d && d >= DateTime.Now - Intervalo - TimeSpan.FromMinutes(1))
            {
                SonidoAviso.Reproducir();
                Toast.Mostrar("Recordatorio: " + f.Texto, TipoToast.Info, 10);
                // Si la ventana está al frente ya lo ves ahí; si no, la bandeja lo trae.
                if (!BandejaSistema.VentanaAlFrente)
                {
                    // Clicking the tray notice asks the host to navigate to the notifications
                    // view.
                    BandejaSistema.Avisar("Recordatorio", f.Texto,
                        () => NavegarSolicitado?.Invoke(this, "Notificaciones"));
                    AvisosAsignacion.Parpadear();
                }
            }
    }

    [RelayCommand]
    private void IrA(string? destino)
    {
        // A null or empty destination is ignored.
        if (!string.IsNullOrEmpty(destino)) NavegarSolicitado?.Invoke(this, destino);
    }

    [RelayCommand]
    private void SeleccionarTab(string? tab)
    {
        // A non-numeric parameter leaves the tab unchanged.
        if (int.TryParse(tab, out var i)) TabSeleccionado = i;
    }

    [RelayCommand]
    private void VerRecordatorios() => TabSeleccionado = 2;

    [RelayCommand]
    private void NuevoRecordatorio()
    {
        NuevoTexto = string.Empty;
        NuevaFecha = null;
        NuevaHora = "09:00";
        // Opens the form on the reminders tab, since the form lives there.
        TabSeleccionado = 2;
        MostrandoNuevo = true;
    }

    [RelayCommand]
    private void CancelarNuevo() => MostrandoNuevo = false;

    [RelayCommand]
    private async Task GuardarRecordatorioAsync()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(NuevoTexto))
        {
            ErrorMessage = "Escribe el texto del recordatorio.";
            return;
        }

        // Without a date the reminder is saved with no time, and NuevaHora is not validated.
        DateTime? cuando = null;
        if (NuevaFecha is { } fecha)
        {
            // Accepts "9:30" or "17:00"; input without minutes such as "9" is rejected.
            if (!TimeSpan.TryParseExact(NuevaHora.Trim(), @"h\:mm",
                    System.Globalization.CultureInfo.InvariantCulture, out var hora))
            {
                ErrorMessage = "Escribe la hora como 09:30 o 17:00.";
                return;
            }
            cuando = fecha.Date + hora;   // hora local
        }

        try
        {
            // The local time is sent to the repository converted to UTC; undated reminders pass
            // null.
            await _repo.CrearRecordatorioAsync(NuevoTexto, cuando?.ToUniversalTime());
            MostrandoNuevo = false;
            Toast.Mostrar("Recordatorio agregado.", TipoToast.Success, 4);
            // Reloads so the new reminder appears; if a load is already running, this call returns
            // at once.
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo guardar el recordatorio: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CompletarAsync(RecordatorioFila? fila)
    {
        // A null row, such as a command fired without a bound item, is ignored.
        if (fila is null) return;
        try
        {
            await _repo.CompletarRecordatorioAsync(fila.Recordatorio);
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo completar el recordatorio: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(RecordatorioFila? fila)
    {
        if (fila is null) return;
        try
        {
            await _repo.EliminarRecordatorioAsync(fila.Recordatorio);
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar el recordatorio: " + ex.Message;
        }
    }

    /// <summary>
    /// Plural(1, "unidad", "unidades") gives "1 unidad"; 0 and 2 take the plural form.
    /// </summary>
    private static string Plural(int n, string singular, string plural) =>
        $"{n} {(n == 1 ? singular : plural)}";

    /// <summary>
    /// Blank or unparseable text gives null. Text without an offset is read as UTC, and text with
    /// one is converted to UTC, so the result is always a UTC value.
    /// </summary>
    private static DateTime? Fecha(string? iso) =>
        string.IsNullOrWhiteSpace(iso) ? null
        : DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal |
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}

/*
 * Drives a client list screen: loads every client from ClienteRepository into a private cache,
 * derives the counters from that cache, and rebuilds the bound Clientes collection by applying
 * search, the one active quick filter and the chosen sort order in memory. Filter and sort
 * property changes each trigger that rebuild, and the three quick filters switch one another off.
 * A side form, controlled by ModoEdicion and _clienteEnEdicion, both creates and edits clients.
 * After a save or delete the cache is updated in place without reloading, and repository change
 * events reload it on the UI dispatcher.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Vista Clientes (plantilla ClienteLista.html): estadísticas, filtros (búsqueda,
/// tipo, orden), tarjetas por cliente y alta rápida. La búsqueda y el filtrado se
/// aplican sobre la lista ya cargada; el alta rápida vive en un panel lateral.
/// </summary>
public sealed partial class ClientesViewModel : ObservableObject, IFormularioDialogo
{
    /// <summary>Solicita abrir la vista de solo lectura "dispositivos del cliente".</summary>
    public event EventHandler<Cliente>? VerDispositivosSolicitado;

    /// <summary>Solicita abrir la vista de detalle del cliente.</summary>
    public event EventHandler<Cliente>? VerDetalleSolicitado;

    /// <summary>
    /// Raises VerDispositivosSolicitado so a listener can open the devices view; a null argument is
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void VerDispositivos(Cliente? cliente)
    {
        if (cliente is not null)
        {
            VerDispositivosSolicitado?.Invoke(this, cliente);
        }
    }

    /// <summary>
    /// Raises VerDetalleSolicitado for a non-null client; a null argument is ignored.
    /// </summary>
    [RelayCommand]
    private void VerDetalle(Cliente? cliente)
    {
        if (cliente is not null)
        {
            VerDetalleSolicitado?.Invoke(this, cliente);
        }
    }

    /// <summary>
    /// Codes are stored in Cliente.TipoCliente and compared by exact, case-sensitive string, both
    /// in the type filter and in the FRECUENTE counter.
    /// </summary>
    public static IReadOnlyList<Opcion> TiposClienteOpciones { get; } =
    [
        new("NORMAL", "Normal"),
        new("FRECUENTE", "Frecuente"),
        new("MAYORISTA", "Mayorista"),
        new("GARANTIA_PENDIENTE", "Garantía pendiente")
    ];

    /// <summary>Filtro de tipo en la barra: la primera opción ("") es "Todos".</summary>
    public static IReadOnlyList<Opcion> TiposClienteFiltroOpciones { get; } =
        new[] { new Opcion("", "Todos") }.Concat(TiposClienteOpciones).ToList();

    public static IReadOnlyList<Opcion> CanalesPreferidosOpciones { get; } =
    [
        new("WHATSAPP", "WhatsApp"),
        new("LLAMADA", "Llamada"),
        new("SMS", "SMS"),
        new("EMAIL", "Email")
    ];

    public static IReadOnlyList<Opcion> OrdenOpciones { get; } =
    [
        new("RECIENTES", "Más recientes"),
        new("ANTIGUOS", "Más antiguos"),
        new("NOMBRE_AZ", "Nombre A-Z"),
        new("NOMBRE_ZA", "Nombre Z-A")
    ];

    /// <summary>
    /// Repository used for listing, creating, updating and deleting, and the source of the change
    /// events that trigger reloads.
    /// </summary>
    private readonly ClienteRepository _repo;
    /// <summary>
    /// Full unfiltered cache of loaded clients; counters are computed from it, and Clientes is
    /// rebuilt from it on each filter pass.
    /// </summary>
    private readonly List<Cliente> _todos = [];

    /// <summary>
    /// Clientes visibles (tras aplicar búsqueda/filtro/orden). Es la colección que
    /// enlaza el ItemsRepeater de la plantilla.
    /// </summary>
    public ObservableCollection<Cliente> Clientes { get; } = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>Tipo de cliente seleccionado en el filtro; vacío = todos los tipos.</summary>
    [ObservableProperty]
    private string _filtroTipo = string.Empty;

    /// <summary>Filtro rápido de la barra: solo clientes con saldo a favor (deuda &gt; 0).</summary>
    [ObservableProperty]
    private bool _soloDeudores;

    /// <summary>Filtro rápido de la barra: clientes registrados este mes.</summary>
    [ObservableProperty]
    private bool _soloNuevosMes;

    /// <summary>
    /// Sort code from OrdenOpciones; any value not handled in AplicarFiltro falls back to newest
    /// first.
    /// </summary>
    [ObservableProperty]
    private string _ordenSeleccionado = "RECIENTES";

    /// <summary>
    /// Counters are computed from the whole cache, so they ignore search text and active filters.
    /// </summary>
    [ObservableProperty] private int _totalClientes;
    [ObservableProperty] private int _clientesFrecuentes;

    /// <summary>B4: clientes dados de alta en el mes calendario actual (UTC).</summary>
    [ObservableProperty] private int _clientesNuevosMes;

    /// <summary>Clientes con saldo a favor (deuda &gt; 0).</summary>
    [ObservableProperty] private int _clientesDeudores;

    /// <summary>
    /// Set when loading, saving or deleting fails; each of those operations clears it first.
    /// </summary>
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    // --- Formulario lateral: alta (ModoEdicion=false) y edición (ModoEdicion=true) ---
    [ObservableProperty] private bool _modoEdicion;
    /// <summary>
    /// While true, repository change events do not reload the list.
    /// </summary>
    [ObservableProperty] private bool _mostrandoFormulario;
    [ObservableProperty] private string _nuevoNombre = string.Empty;
    [ObservableProperty] private string _nuevoTelefono = string.Empty;
    [ObservableProperty] private string _nuevoTelefonoAlterno = string.Empty;
    [ObservableProperty] private string _nuevoCorreo = string.Empty;
    [ObservableProperty] private string _nuevaDireccion = string.Empty;
    [ObservableProperty] private string _nuevasNotas = string.Empty;
    [ObservableProperty] private string _nuevoCanalPreferido = "WHATSAPP";
    [ObservableProperty] private string _nuevoTipoCliente = "NORMAL";
    /// <summary>
    /// Cumpleaños opcional; se guarda en UTC con formato ISO (<c>"o"</c>).
    /// </summary>
    [ObservableProperty] private DateTime? _nuevaFechaCumpleanos;
    /// <summary>
    /// Null means the form creates a new client. Otherwise this is the very instance taken from the
    /// list, and GuardarAsync writes the form values into it before updating.
    /// </summary>
    private Cliente? _clienteEnEdicion;

    public ClientesViewModel(ClienteRepository repo)
    {
        _repo = repo;
        // The handler posts the reload to the WPF dispatcher and skips it while busy or while the
        // form is open, so a reload cannot replace the cache during a save or an edit. If
        // Application.Current is null, nothing runs.
        _repo.CambiosRecibidos += (_, _) =>
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsBusy && !MostrandoFormulario && CargarCommand.CanExecute(null))
                {
                    CargarCommand.Execute(null);
                }
            }));
        };
    }

    /// <summary>
    /// Derived from ModoEdicion; no change notification is raised for this property here.
    /// </summary>
    public string TituloFormulario => ModoEdicion ? "Editar cliente" : "Nuevo cliente";

    /// <summary>
    /// Form dialog contract: closing discards the form fields, just as cancelling does.
    /// </summary>
    public void CerrarFormulario() => CancelarEdicion();

    /// <summary>
    /// Filtro rápido de la barra actualmente seleccionado, derivado de las tres
    /// propiedades que lo respaldan; se calcula al vuelo.
    /// </summary>
    public string FiltroRapido => SoloDeudores ? "DEUDORES" : SoloNuevosMes ? "NUEVOS" : FiltroTipo;

    partial void OnSearchTextChanged(string value) => AplicarFiltro();

    partial void OnFiltroTipoChanged(string value)
    {
        OnPropertyChanged(nameof(FiltroRapido));
        // Choosing a type clears the other two quick filters. Clearing it to "" leaves them as
        // they are, which avoids a loop when those handlers reset it.
        if (!string.IsNullOrEmpty(value))
        {
            SoloDeudores = false;
            SoloNuevosMes = false;
        }
        AplicarFiltro();
    }

    partial void OnSoloDeudoresChanged(bool value)
    {
        OnPropertyChanged(nameof(FiltroRapido));
        // Turning SoloDeudores on resets FiltroTipo and SoloNuevosMes. Each reset fires its own
        // handler and filter pass, so one click can rebuild the list several times, but it always
        // ends in the same state.
        if (value)
        {
            FiltroTipo = string.Empty;
            SoloNuevosMes = false;
        }
        AplicarFiltro();
    }

    partial void OnSoloNuevosMesChanged(bool value)
    {
        OnPropertyChanged(nameof(FiltroRapido));
        if (value)
        {
            FiltroTipo = string.Empty;
            SoloDeudores = false;
        }
        AplicarFiltro();
    }

    partial void OnOrdenSeleccionadoChanged(string value) => AplicarFiltro();

    /// <summary>
    /// Calls AplicarFiltro again at the end because, if every property already held its default,
    /// none of the setters would fire a handler or refresh the list.
    /// </summary>
    [RelayCommand] private void LimpiarFiltros()
    {
        SearchText = string.Empty;
        FiltroTipo = string.Empty;
        SoloDeudores = false;
        SoloNuevosMes = false;
        AplicarFiltro();
    }

    [RelayCommand]
    private void FiltrarClientes(string? modo)
    {
        // "FRECUENTE" uses the type filter. Any other value, including null, clears every filter.
        switch (modo)
        {
            case "FRECUENTE":
                FiltroTipo = "FRECUENTE";
                break;
            case "DEUDORES":
                SoloDeudores = true;
                break;
            case "NUEVOS":
                SoloNuevosMes = true;
                break;
            default:
                LimpiarFiltros();
                break;
        }
    }

    [RelayCommand] private Task ExportarRespaldoAsync() => RespaldoUi.ExportarAsync([ModuloRespaldo.Clientes], "Clientes");

    [RelayCommand]
    private async Task ImportarRespaldoAsync()
    {
        // Reloads only when the import reports success.
        if (await RespaldoUi.ImportarAsync([ModuloRespaldo.Clientes], false)) await CargarAsync();
    }

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Re-entry guard: a load requested while another operation is running is dropped, not
        // queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The cache is cleared only after the listing succeeds, so a failed load keeps the
            // previous list and counters.
            var clientes = await _repo.ListarAsync();
            _todos.Clear();
            _todos.AddRange(clientes);
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar la lista de clientes: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Aplica la búsqueda (nombre o teléfono, sin distinguir mayúsculas), los filtros
    /// rápidos de la barra y el orden sobre la lista cargada. Es puro sobre
    /// <c>_todos</c>, sin tocar SQLite.
    /// </summary>
    private void AplicarFiltro()
    {
        // The pipeline is lazy and is only run once, by the loop that fills Clientes.
        IEnumerable<Cliente> filtrados = _todos;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search text is trimmed and matched as a substring of name or phone, for example
            // "  ana " becomes "ana" and matches "Ana López".
            var texto = SearchText.Trim();
            filtrados = filtrados.Where(c =>
                c.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                c.Telefono.Contains(texto, StringComparison.OrdinalIgnoreCase));
        }

        // Los filtros rápidos de la barra son mutuamente excluyentes: FiltroTipo,
        // SoloDeudores y SoloNuevosMes se apagan unos a otros al activarse.
        if (SoloDeudores)
        {
            // Checks run in priority order, deudores, then nuevos, then type, so if two flags were
            // ever set together only the first would apply.
            filtrados = filtrados.Where(c => c.DeudaActual > 0);
        }
        else if (SoloNuevosMes)
        {
            filtrados = filtrados.Where(EsNuevoEsteMes);
        }
        else if (!string.IsNullOrEmpty(FiltroTipo))
        {
            filtrados = filtrados.Where(c => c.TipoCliente == FiltroTipo);
        }

        // FechaCreacion is sorted as a raw string with ordinal comparison, which follows
        // chronological order only when all stored values share one fixed-width format such as ISO
        // 8601. Ties keep their cache order, because OrderBy is stable.
        filtrados = OrdenSeleccionado switch
        {
            "ANTIGUOS" => filtrados.OrderBy(c => c.FechaCreacion, StringComparer.Ordinal),
            "NOMBRE_AZ" => filtrados.OrderBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase),
            "NOMBRE_ZA" => filtrados.OrderByDescending(c => c.Nombre, StringComparer.OrdinalIgnoreCase),
            _ => filtrados.OrderByDescending(c => c.FechaCreacion, StringComparer.Ordinal)
        };

        // The collection is cleared and refilled rather than replaced, because the property has no
        // setter and the view stays bound to this one instance.
        Clientes.Clear();
        foreach (var cliente in filtrados)
        {
            Clientes.Add(cliente);
        }
    }

    /// <summary>
    /// Recalcula los contadores de la barra de estadísticas (total, frecuentes,
    /// deudores y nuevos del mes) sobre <c>_todos</c>, sin consultar SQLite.
    /// </summary>
    private void RecalcularEstadisticas()
    {
        TotalClientes = _todos.Count;
        ClientesFrecuentes = _todos.Count(c => c.TipoCliente == "FRECUENTE");
        ClientesDeudores = _todos.Count(c => c.DeudaActual > 0);
        ClientesNuevosMes = _todos.Count(EsNuevoEsteMes);
    }

    /// <summary>
    /// Takes the current UTC time on each call and compares only year and month.
    /// </summary>
    private static bool EsNuevoEsteMes(Cliente c)
    {
        var ahora = DateTime.UtcNow;
        // An unparsable or missing creation date counts as not new. Parsed values are normalised
        // to UTC, and a value without an offset is taken as UTC.
        if (!DateTime.TryParse(
                c.FechaCreacion,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var creado))
        {
            return false;
        }

        return creado.Year == ahora.Year && creado.Month == ahora.Month;
    }

    [RelayCommand]
    private void NuevoCliente()
    {
        // Returns without touching the form when Sesion.Exigir refuses the permission.
        if (!Sesion.Exigir("CREAR_CLIENTES"))
            return;
        LimpiarFormulario();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void EditarCliente(Cliente? cliente)
    {
        if (!Sesion.Exigir("EDITAR_CLIENTES"))
            return;
        if (cliente is null)
        {
            return;
        }

        // The form edits the list's own instance, so the cards may show the new values before the
        // save completes.
        _clienteEnEdicion = cliente;
        NuevoNombre = cliente.Nombre;
        NuevoTelefono = cliente.Telefono;
        NuevoTelefonoAlterno = cliente.TelefonoAlterno;
        NuevoCorreo = cliente.Correo;
        NuevaDireccion = cliente.Direccion;
        NuevasNotas = cliente.Notas;
        NuevoCanalPreferido = cliente.CanalPreferido;
        NuevoTipoCliente = cliente.TipoCliente;
        // With AssumeUniversal but without AdjustToUniversal, the parsed value comes back in local
        // time. GuardarAsync converts it back to UTC with ToUniversalTime. An empty or unparsable
        // date leaves the picker empty.
        NuevaFechaCumpleanos = DateTime.TryParse(
            cliente.FechaCumpleanos,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
                ? parsed
                : null;
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarEdicion()
    {
        // Clearing the form also sets _clienteEnEdicion to null and ModoEdicion to false, so the
        // next save creates a new client.
        LimpiarFormulario();
        MostrandoFormulario = false;
    }

    private void LimpiarFormulario()
    {
        _clienteEnEdicion = null;
        ModoEdicion = false;
        NuevoNombre = string.Empty;
        NuevoTelefono = string.Empty;
        NuevoTelefonoAlterno = string.Empty;
        NuevoCorreo = string.Empty;
        NuevaDireccion = string.Empty;
        NuevasNotas = string.Empty;
        NuevoCanalPreferido = "WHATSAPP";
        NuevoTipoCliente = "NORMAL";
        NuevaFechaCumpleanos = null;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        // A blank name makes the save a silent no-op, with no error message.
        if (IsBusy || string.IsNullOrWhiteSpace(NuevoNombre))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A birthday is stored in round-trip "o" format in UTC, and null when not given.
            string? cumpleanos = NuevaFechaCumpleanos is null
                ? null
                : NuevaFechaCumpleanos.Value.ToUniversalTime().ToString("o");

            if (_clienteEnEdicion is null)
            {
                // Text fields are trimmed. Channel and type come from the option lists and are
                // stored as they are.
                var nuevo = new Cliente
                {
                    Nombre = NuevoNombre.Trim(),
                    Telefono = NuevoTelefono.Trim(),
                    TelefonoAlterno = NuevoTelefonoAlterno.Trim(),
                    Correo = NuevoCorreo.Trim(),
                    Direccion = NuevaDireccion.Trim(),
                    Notas = NuevasNotas.Trim(),
                    CanalPreferido = NuevoCanalPreferido,
                    TipoCliente = NuevoTipoCliente,
                    FechaCumpleanos = cumpleanos
                };

                var creado = await _repo.CrearAsync(nuevo, false);
                // The created client is appended to the cache without a reload, then shown by the
                // filter pass below.
                _todos.Add(creado);
            }
            else
            {
                _clienteEnEdicion.Nombre = NuevoNombre.Trim();
                _clienteEnEdicion.Telefono = NuevoTelefono.Trim();
                _clienteEnEdicion.TelefonoAlterno = NuevoTelefonoAlterno.Trim();
                _clienteEnEdicion.Correo = NuevoCorreo.Trim();
                _clienteEnEdicion.Direccion = NuevaDireccion.Trim();
                _clienteEnEdicion.Notas = NuevasNotas.Trim();
                _clienteEnEdicion.CanalPreferido = NuevoCanalPreferido;
                _clienteEnEdicion.TipoCliente = NuevoTipoCliente;
                _clienteEnEdicion.FechaCumpleanos = cumpleanos;

                var actualizado = await _repo.ActualizarAsync(_clienteEnEdicion);
                // The match is by reference, non-null SyncId or Id, so the entry is still found if
                // a reload replaced the instance. If nothing matches, the cache is left unchanged.
                var idx = _todos.FindIndex(c => ReferenceEquals(c, _clienteEnEdicion)
                    || (c.SyncId is not null && c.SyncId == actualizado.SyncId)
                    || c.Id == actualizado.Id);
                if (idx >= 0)
                {
                    _todos[idx] = actualizado;
                }
            }

            // Reached only on success. On failure _clienteEnEdicion is still set, so the catch
            // block picks the update message and the form stays open with its values.
            LimpiarFormulario();
            MostrandoFormulario = false;
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = _clienteEnEdicion is null
                ? "No se pudo crear el cliente: " + ex.Message
                : "No se pudo actualizar el cliente: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(Cliente? cliente)
    {
        // The permission check runs before the busy and null checks.
        if (!Sesion.Exigir("ELIMINAR_CLIENTES"))
            return;
        if (IsBusy || cliente is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _repo.EliminarAsync(cliente);
            // Removes the client from both the cache and the visible collection directly, without
            // a new filter pass, so the current sort and filters stay as they are.
            _todos.Remove(cliente);
            Clientes.Remove(cliente);
            RecalcularEstadisticas();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar el cliente: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/*
 * Loads audit events from the repository with the date range, user, module and action applied in
 * the query, keeps them in a local list, and shows them through an observable collection narrowed
 * by a local text search. Every filter property change starts RecargarAsync, which fetches the
 * first page of 300. CargarMasAsync appends later pages at a running offset. A generation counter
 * lets only the latest reload apply its results and clear the busy flag. Export builds its own
 * filter from a dialog, pulls up to 20 000 events in batches of 1000 and writes a PDF or a CSV.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Consulta de la auditoría del sistema. Filtra en el servidor, pagina,
/// busca y exporta a CSV o PDF.
/// </summary>
public sealed partial class AuditoriaViewModel : ObservableObject
{
    /// <summary>
    /// Page size for the on-screen list. A page that comes back with exactly this many rows is
    /// taken to mean more may follow.
    /// </summary>
    private const int TamanoPagina = 300;

    private readonly AuditoriaRepository _repo;
    private readonly UsuarioRepository _usuarios;
    /// <summary>
    /// Every event loaded for the current filter. Eventos holds only the subset that matches
    /// Busqueda.
    /// </summary>
    private readonly List<EventoAuditoria> _todos = [];
    /// <summary>
    /// Photos keyed by user id, filled by CargarUsuariosAsync. Only events created after a photo is
    /// cached carry it.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _fotos = [];
    /// <summary>
    /// Offset of the next page, equal to the rows received since the last reload.
    /// </summary>
    private int _siguiente;
    /// <summary>
    /// Makes the user list load only on the first CargarAsync; later calls just reload events.
    /// </summary>
    private bool _cargadoUnaVez;
    /// <summary>
    /// Bumped by each reload. An async result is applied only if the counter still holds the value
    /// it captured.
    /// </summary>
    private int _generacion;

    public AuditoriaViewModel(AuditoriaRepository repo, UsuarioRepository usuarios)
    {
        _repo = repo;
        _usuarios = usuarios;
        Vista = CollectionViewSource.GetDefaultView(Eventos);
    }

    public ObservableCollection<EventoAuditoria> Eventos { get; } = [];
    public ICollectionView Vista { get; }

    /// <summary>
    /// The entry with an empty value means no user filter. CargarUsuariosAsync keeps it and
    /// rebuilds everything after it.
    /// </summary>
    public ObservableCollection<Opcion> Usuarios { get; } = [new Opcion("", "Todos los usuarios")];
    public IReadOnlyList<Opcion> Modulos { get; } = [new Opcion("", "Todos los módulos"),
        .. CatalogoAuditoria.Modulos.Keys.Select(k => new Opcion(k, k))];
    public IReadOnlyList<Opcion> Acciones => CatalogoAuditoria.Acciones;
    /// <summary>
    /// "HOY" and "AYER" are fixed days and "PERSONALIZADO" uses Desde/Hasta. Any other value is
    /// parsed by Intervalo as a day count.
    /// </summary>
    public static IReadOnlyList<Opcion> Rangos { get; } =
    [
        new Opcion("HOY", "Hoy"),
        new Opcion("AYER", "Ayer"),
        new Opcion("7", "Últimos 7 días"),
        new Opcion("30", "Últimos 30 días"),
        new Opcion("90", "Últimos 90 días"),
        new Opcion("PERSONALIZADO", "Personalizado"),
    ];

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _faltaMigracion;

    /// <summary>Permiso pendiente en Supabase (Postgres 42501).</summary>
    [ObservableProperty]
    private bool _sinPermiso;

    /// <summary>
    /// The default "7" matches Desde's default of today minus 6: seven days counting today.
    /// </summary>
    [ObservableProperty]
    private string _rango = "7";

    /// <summary>Las fechas solo importan cuando Rango vale "PERSONALIZADO".</summary>
    [ObservableProperty]
    private DateTime _desde = DateTime.Today.AddDays(-6);

    [ObservableProperty]
    private DateTime _hasta = DateTime.Today;

    [ObservableProperty]
    private string _usuarioId = "";

    [ObservableProperty]
    private string _modulo = "";

    [ObservableProperty]
    private string _accion = "";

    [ObservableProperty]
    private string _busqueda = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayMas))]
    private bool _quedanMas;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private EventoAuditoria? _seleccionado;

    [ObservableProperty]
    private int _totalEventos;

    [ObservableProperty]
    private int _totalSesiones;

    [ObservableProperty]
    private int _totalEliminaciones;

    [ObservableProperty]
    private int _totalCaja;

    [ObservableProperty]
    private int _usuariosActivos;

    // ---- estado calculado -----------------------------------------------------------------

    public bool HayMas => QuedanMas;
    public bool HaySeleccion => Seleccionado is not null;
    public bool EsPersonalizado => Rango == "PERSONALIZADO";
    /// <summary>
    /// Depends on several properties, so it is raised by hand after loads, searches and busy
    /// changes.
    /// </summary>
    public bool SinResultados => !IsBusy && !FaltaMigracion && !SinPermiso && Eventos.Count == 0;
    public bool SinFiltroRapido => string.IsNullOrEmpty(Accion) && string.IsNullOrEmpty(Modulo);

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(SinResultados));

    /// <summary>
    /// Picking "PERSONALIZADO" does not reload by itself. The reload comes when Desde or Hasta
    /// changes while that range is active.
    /// </summary>
    partial void OnRangoChanged(string value)
    {
        OnPropertyChanged(nameof(EsPersonalizado));
        if (value != "PERSONALIZADO")
            _ = RecargarAsync();
    }

    /// <summary>
    /// Date edits are ignored unless the custom range is selected, so they never refetch under a
    /// preset range.
    /// </summary>
    partial void OnDesdeChanged(DateTime value) { if (EsPersonalizado) _ = RecargarAsync(); }
    partial void OnHastaChanged(DateTime value) { if (EsPersonalizado) _ = RecargarAsync(); }
    partial void OnUsuarioIdChanged(string value) => _ = RecargarAsync();
    partial void OnModuloChanged(string value)
    {
        OnPropertyChanged(nameof(SinFiltroRapido));
        _ = RecargarAsync();
    }
    partial void OnAccionChanged(string value)
    {
        OnPropertyChanged(nameof(SinFiltroRapido));
        _ = RecargarAsync();
    }
    /// <summary>
    /// The search only refilters _todos in memory and never queries the repository.
    /// </summary>
    partial void OnBusquedaChanged(string value) => AplicarBusqueda();

    /// <summary>Cada evento desde Core + su foto si la tenemos en caché.</summary>
    private EventoAuditoria Crear(RegistroAuditoria r)
    {
        // A null user id is looked up as an empty key. When nothing is cached, foto stays null.
        _fotos.TryGetValue(r.UsuarioId ?? string.Empty, out var foto);
        return new EventoAuditoria(r, foto);
    }

    /// <summary>
    /// Returns a local half-open interval [Desde, Hasta). With Rango "7", Desde is today + 1 − 7 =
    /// today − 6 and Hasta is tomorrow. For the custom range, reversed dates are swapped and the
    /// end becomes the day after the later date.
    /// </summary>
    private (DateTime Desde, DateTime Hasta) Intervalo() => Rango switch
    {
        "HOY" => (DateTime.Today, DateTime.Today.AddDays(1)),
        "AYER" => (DateTime.Today.AddDays(-1), DateTime.Today),
        "PERSONALIZADO" => ((Desde.Date <= Hasta.Date ? Desde : Hasta).Date,
            (Desde.Date <= Hasta.Date ? Hasta : Desde).Date.AddDays(1)),
        _ => (DateTime.Today.AddDays(1 - int.Parse(Rango, CultureInfo.InvariantCulture)), DateTime.Today.AddDays(1)),
    };

    /// <summary>
    /// Turns the current properties into the repository filter. Empty selections become null so
    /// they impose no condition.
    /// </summary>
    private FiltroAuditoria Filtro()
    {
        var (desde, hasta) = Intervalo();
        // "Sesiones" es una vista que cruza tres acciones; el resto mapea a grupos de tablas.
        string[]? acciones = string.IsNullOrEmpty(Accion) ? null : Accion.Split(',');
        string[]? tablas = null;
        // Under "Sesiones" the three session actions apply only when no action is chosen, and no
        // table filter is set. Other known modules map to their table groups; unknown names add no
        // table filter.
        if (Modulo == "Sesiones")
            acciones ??= ["INICIO_SESION", "CIERRE_SESION", "CAMBIO_USUARIO"];
        else if (!string.IsNullOrEmpty(Modulo) && CatalogoAuditoria.Modulos.TryGetValue(Modulo, out var t))
            tablas = t;

        // The local day bounds are converted to UTC for the query.
        return new FiltroAuditoria
        {
            DesdeUtc = desde.ToUniversalTime(),
            HastaUtc = hasta.ToUniversalTime(),
            UsuarioId = string.IsNullOrEmpty(UsuarioId) ? null : UsuarioId,
            Acciones = acciones,
            Tablas = tablas,
        };
    }

    [RelayCommand]
    private async Task CargarAsync()
    {
        if (!_cargadoUnaVez)
        {
            _cargadoUnaVez = true;
            await CargarUsuariosAsync();
        }
        await RecargarAsync();
    }

    /// <summary>
    /// Rebuilds the user options. It keeps only users with a SupabaseUserId, sorted by Nombre, and
    /// appends the "SISTEMA" option last. Any exception is swallowed, which can leave a partial
    /// list and no "SISTEMA" option.
    /// </summary>
    private async Task CargarUsuariosAsync()
    {
        try
        {
            var lista = await _usuarios.ListarAsync();
            while (Usuarios.Count > 1) Usuarios.RemoveAt(1);
            foreach (var u in lista.Where(u => !string.IsNullOrEmpty(u.SupabaseUserId)).OrderBy(u => u.Nombre))
            {
                Usuarios.Add(new Opcion(u.SupabaseUserId, $"{u.Nombre} {u.Apellido}".Trim()));
                // Each photo is awaited in turn, so the load time grows with the number of users.
                var foto = await UsuariosViewModel.CargarFotoAsync(_usuarios.FotoPerfilUrl(u));
                if (foto is not null) _fotos[u.SupabaseUserId!] = foto;
            }
            Usuarios.Add(new Opcion("SISTEMA", "Sistema / tienda en línea"));
        }
        catch { }
    }

    private async Task RecargarAsync()
    {
        var generacion = ++_generacion;   // el último filtro manda; los anteriores se descartan
        // Flags are reset before the call so an old error or missing-permission banner does not
        // stay next to fresh data.
        IsBusy = true;
        ErrorMessage = null;
        FaltaMigracion = false;
        SinPermiso = false;

        try
        {
            var lote = await _repo.ListarAsync(Filtro(), desde: 0, cantidad: TamanoPagina);
            // A newer reload has started, so this stale page is dropped.
            if (generacion != _generacion) return;
            _todos.Clear();
            _todos.AddRange(lote.Select(Crear));
            _siguiente = lote.Count;
            // 300 rows sets true and 120 sets false. If the last page is exactly full, the next
            // CargarMasAsync gets 0 rows and clears the flag.
            QuedanMas = lote.Count == TamanoPagina;
            AplicarBusqueda();
        }
        catch (Exception ex)
        {
            if (generacion != _generacion) return;
            _todos.Clear();
            AplicarBusqueda();
            // The failure is classified by message text. The missing-table check runs before the
            // permission check, and anything else gets a generic message.
            if (ex.Message.Contains("auditoria", StringComparison.OrdinalIgnoreCase) &&
                (ex.Message.Contains("does not exist") || ex.Message.Contains("PGRST205") ||
                 ex.Message.Contains("schema cache")))
                FaltaMigracion = true;
            else if (ex.Message.Contains("permission denied", StringComparison.OrdinalIgnoreCase) ||
                     ex.Message.Contains("42501"))
                SinPermiso = true;
            else
                ErrorMessage = "No se pudo cargar la auditoría. Revisa tu conexión e intenta de nuevo.";
        }
        finally
        {
            // Only the latest reload clears IsBusy, so an older call finishing late does not hide
            // the busy state of a newer one.
            if (generacion == _generacion)
            {
                IsBusy = false;
                OnPropertyChanged(nameof(SinResultados));
            }
        }
    }

    [RelayCommand]
    private async Task CargarMasAsync()
    {
        // The IsBusy guard stops a page request while a reload or another page is running.
        if (IsBusy || !QuedanMas) return;
        IsBusy = true;
        // A reload started while this page is in flight takes a new generation; the page, its
        // error and its IsBusy reset are then dropped, as in RecargarAsync.
        var generacion = _generacion;
        try
        {
            // Filtro is rebuilt from the current properties. Any filter change in the meantime
            // also bumps the generation, so a mismatched page is discarded below.
            var lote = await _repo.ListarAsync(Filtro(), desde: _siguiente, cantidad: TamanoPagina);
            if (generacion != _generacion) return;
            _todos.AddRange(lote.Select(Crear));
            _siguiente += lote.Count;
            QuedanMas = lote.Count == TamanoPagina;
            AplicarBusqueda();
        }
        catch { if (generacion == _generacion) ErrorMessage = "No se pudieron cargar más eventos."; }
        finally { if (generacion == _generacion) IsBusy = false; }
    }

    /// <summary>
    /// Trims the search text; empty shows all of _todos. Title, summary, module and detail values
    /// compare in the current culture ignoring case, and RegistroId compares ordinally ignoring
    /// case.
    /// </summary>
    private void AplicarBusqueda()
    {
        var texto = Busqueda.Trim();
        var filtrados = string.IsNullOrEmpty(texto)
            ? _todos
            : _todos.Where(e => e.Titulo.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                || e.Resumen.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                || e.Modulo.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                || (e.Registro.RegistroId?.Contains(texto, StringComparison.OrdinalIgnoreCase) ?? false)
                || e.Detalles.Any(d => d.Antes.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                    || d.Despues.Contains(texto, StringComparison.CurrentCultureIgnoreCase))).ToList();

        // The selection is restored by Registro.Id. If the search hides that event, Seleccionado
        // becomes null and the detail closes.
        var seleccionPrevia = Seleccionado?.Registro.Id;
        Eventos.Clear();
        foreach (var e in filtrados) Eventos.Add(e);
        Seleccionado = Eventos.FirstOrDefault(e => e.Registro.Id == seleccionPrevia);

        // The totals describe only the visible, search-filtered events, not the server-side total.
        // Sessions count "INICIO_SESION" only.
        TotalEventos = filtrados.Count;
        TotalSesiones = filtrados.Count(e => e.Registro.Accion == "INICIO_SESION");
        TotalEliminaciones = filtrados.Count(e => e.Registro.Accion is "ELIMINAR" or "BORRAR");
        TotalCaja = filtrados.Count(e => CatalogoAuditoria.TablasCaja.Contains(e.Registro.Tabla));
        // Events with a null user id are not counted as active users.
        UsuariosActivos = filtrados.Select(e => e.Registro.UsuarioId).Where(u => u is not null).Distinct().Count();
        OnPropertyChanged(nameof(SinResultados));
    }

    /// <summary>
    /// A null parameter clears the module filter. The property change then triggers the reload.
    /// </summary>
    [RelayCommand]
    private void FiltrarModulo(string? modulo) => Modulo = modulo ?? string.Empty;

    [RelayCommand]
    private void FiltrarAccion(string? accion) => Accion = accion ?? string.Empty;

    [RelayCommand]
    private void LimpiarFiltros()
    {
        Busqueda = string.Empty;
        UsuarioId = string.Empty;
        Modulo = string.Empty;
        Accion = string.Empty;
        Rango = "7";
    }

    [RelayCommand]
    private void VerUltimos90()
    {
        Busqueda = string.Empty;
        UsuarioId = string.Empty;
        Modulo = string.Empty;
        Accion = string.Empty;
        Rango = "90";
    }

    [RelayCommand]
    private void CerrarDetalle() => Seleccionado = null;

    // ---- exportación ----------------------------------------------------------------------

    [RelayCommand]
    private async Task ExportarReporteAsync()
    {
        // Parte del filtro de fechas ACTUAL y permite otro rango propio.
        var (desde, hasta) = Intervalo();
        // Intervalo's end is exclusive, so the dialog gets the day before as the last inclusive
        // day. The empty "all actions" option is left out of its list.
        var opciones = ExportarAuditoriaDialogo.Mostrar(desde, hasta.AddDays(-1), Usuarios, Modulos,
            CatalogoAuditoria.Acciones.Where(a => a.Valor != "").ToList(),
            UsuarioId, Modulo, Accion);
        // Null means the dialog was cancelled.
        if (opciones is null) return;

        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"auditoria_pelrivik_{opciones.Desde:yyyyMMdd}_{opciones.Hasta:yyyyMMdd}.{(opciones.Pdf ? "pdf" : "csv")}",
            Filter = opciones.Pdf ? "PDF|*.pdf" : "CSV|*.csv",
        };
        if (dialogo.ShowDialog() != true) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Trae TODO el rango del servidor en lotes (hasta 20 000).
            var acciones = opciones.Acciones.Count == 0 ? null
                : opciones.Acciones.SelectMany(a => a.Split(',')).ToList();
            // Repeats Filtro's "Sesiones" rule for the dialog's own choices.
            string[]? tablas = null;
            if (opciones.Modulo == "Sesiones")
                acciones ??= "INICIO_SESION,CIERRE_SESION,CAMBIO_USUARIO".Split(',').ToList();
            else if (!string.IsNullOrEmpty(opciones.Modulo) && CatalogoAuditoria.Modulos.TryGetValue(opciones.Modulo, out var t))
                tablas = t;

            // The dialog's Hasta is inclusive, so one day is added for the exclusive upper bound.
            var filtro = new FiltroAuditoria
            {
                DesdeUtc = opciones.Desde.Date.ToUniversalTime(),
                HastaUtc = opciones.Hasta.Date.AddDays(1).ToUniversalTime(),
                UsuarioId = string.IsNullOrEmpty(opciones.UsuarioId) ? null : opciones.UsuarioId,
                Acciones = acciones,
                Tablas = tablas,
            };
            var eventos = new List<EventoAuditoria>();
            // Pages of 1000 are fetched at offsets equal to the count so far. For 2 500 matches it
            // reads 1000, 1000 and 500, then stops on the short batch. After 20 batches the count
            // reaches 20 000 and the loop ends.
            while (eventos.Count < 20_000)
            {
                var lote = await _repo.ListarAsync(filtro, desde: eventos.Count, cantidad: 1000);
                eventos.AddRange(lote.Select(Crear));
                if (lote.Count < 1000) break;
            }

            // Returning here still runs finally, which clears IsBusy.
            if (eventos.Count == 0)
            {
                Toast.Mostrar("No hay eventos con esos filtros.", TipoToast.Info);
                return;
            }

            // PDF generation runs on a worker thread. The CSV branch writes UTF-8 with a
            // byte-order mark.
            if (opciones.Pdf)
            {
                var resumen = ExportarAuditoriaDialogo.ResumenFiltros(
                    opciones, Usuarios, CatalogoAuditoria.Acciones);
                // QuestPDF va fuera del hilo de la interfaz: si no, esto agarra hasta 20 000 eventos.
                await Task.Run(() => AuditoriaPdf.Generar(dialogo.FileName, eventos,
                    opciones.Desde, opciones.Hasta, resumen, opciones.IncluirCambios));
            }
            else
                await File.WriteAllTextAsync(dialogo.FileName, Csv(eventos), new System.Text.UTF8Encoding(true));

            // The export is logged without awaiting, so a logging failure neither blocks nor
            // surfaces in this method.
            _ = _repo.RegistrarAsync("EXPORTAR",
                $"Exportó {eventos.Count} eventos de auditoría a {(opciones.Pdf ? "PDF" : "CSV")} ({opciones.Desde:dd/MM/yyyy}–{opciones.Hasta:dd/MM/yyyy})");
            Toast.Mostrar($"Se exportaron {eventos.Count} eventos.", TipoToast.Success);
            // Recién exportado: ábrelo. Lo dejas en la carpeta y ni te enteras de dónde quedó.
            if (opciones.Pdf) Compartir.Abrir(dialogo.FileName);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo exportar el reporte: {Errores.Amigable(ex)}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The header has ten columns in the same order as each row's values. Every value is quoted
    /// through C.
    /// </summary>
    private static string Csv(IEnumerable<EventoAuditoria> eventos)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Fecha,Usuario,Rol,Acción,Módulo,Evento,Detalle,Origen,IP,Registro");
        foreach (var e in eventos)
        {
            // Sin los antes ni los después, la exportación dice que algo se cambió pero no qué.
            var detalle = string.Join(" | ", e.Detalles.Select(d =>
                d.EsCambio ? $"{d.Campo}: {d.Antes} → {d.Despues}" : $"{d.Campo}: {d.Despues}"));
            // Detail entries are joined with " | "; changed fields show "before → after" and
            // others just the new value.
            sb.AppendLine(string.Join(",", new[]
            {
                C(e.Fecha.ToString("yyyy-MM-dd HH:mm:ss")), C(e.Usuario), C(e.Rol), C(e.AccionEtiqueta),
                C(e.Modulo), C(e.Titulo), C(detalle), C(e.Origen), C(e.Ip), C(e.RegistroId),
            }));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so commas and quotes stay in
    /// one field. For example, a"b becomes "a""b". Null becomes "".
    /// </summary>
    internal static string C(string? v) => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"";
}

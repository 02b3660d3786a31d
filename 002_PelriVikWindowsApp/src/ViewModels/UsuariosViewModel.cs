/*
 * Backs a user-administration screen. It loads the company's users from UsuarioRepository and
 * gives each row a cached profile thumbnail, its last login time from the audit log, and a flag
 * for active users beyond the license seat count. It then filters that full list into the bound
 * Usuarios collection. A side form creates or edits a collaborator, and a permissions panel lists
 * the catalog for one role, writing the whole set of checked keys back whenever a checkbox
 * changes. License state from the local server gates adding users. CargarAsync is the central
 * refresh: data-changing commands call it afterwards, and IsBusy doubles as a reentrancy guard for
 * load, save and license refresh.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class UsuariosViewModel : ObservableObject, IFormularioDialogo
{
    private readonly UsuarioRepository _repo;
    /// <summary>
    /// User being edited, or null when the form creates a new collaborator. GuardarAsync writes the
    /// form values straight into this same instance before sending it, so the list row that holds
    /// it changes too.
    /// </summary>
    private Usuario? _enEdicion;
    /// <summary>
    /// True while CargarPermisosAsync builds rows, so the Activo values set during construction
    /// don't trigger a save; every row's change handler checks this flag.
    /// </summary>
    private bool _cargandoPermisos;

    /// <summary>
    /// Counts the unfiltered list, so it stays the same when filters hide rows.
    /// </summary>
    [ObservableProperty] private int _totalUsuarios;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _mensajeOk;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _mostrandoPermisos;
    [ObservableProperty] private bool _mostrandoFormulario;
    [ObservableProperty] private bool _modoEdicion;

    // Licencia / límite de usuarios PelriVik LC
    [ObservableProperty] private bool _hayLicenciaInfo;
    /// <summary>
    /// True once seats in use reach the permitted count; HayLugarAsync then blocks opening the
    /// new-user form.
    /// </summary>
    [ObservableProperty] private bool _limiteAlcanzado;
    [ObservableProperty] private bool _licenciaSoloLectura;
    [ObservableProperty] private bool _esPrueba;
    /// <summary>
    /// Each change also raises PorcentajeLugares, which reads both seat fields.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PorcentajeLugares))] private int _lugaresUsados;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PorcentajeLugares))] private int _lugaresTotales;

    /// <summary>
    /// Last license state that had a non-empty mode. A later failed query clears HayLicenciaInfo
    /// but leaves this value in place.
    /// </summary>
    private Services.EstadoLicenciaApp? _licencia;

    /// <summary>
    /// Used both by MensajeError for the matching code and by GuardarAsync when the code only
    /// appears inside a generic exception message.
    /// </summary>
    private const string LimiteLicencia = "Llegaste al límite de usuarios de tu licencia. Desactiva a alguien o agrega un usuario extra ($200) con Pelteno.";
    private const string SoloLectura = "PelriVik LC está en solo lectura por la licencia. Revísala en Configuración → Cuenta y sesión.";

    /// <summary>Fuente completa (sin filtro) de la lista de usuarios.</summary>
    private readonly List<UsuarioFila> _todosUsuarios = [];

    /// <summary>
    /// Filtered view of _todosUsuarios, cleared and refilled by AplicarFiltroUsuarios on every
    /// filter change or reload.
    /// </summary>
    public ObservableCollection<UsuarioFila> Usuarios { get; } = [];

    public IReadOnlyList<Opcion> RolesAsignables { get; } =
        [.. Permisos.RolesAsignables.Select(r => new Opcion(r, EtiquetaRol(r)))];

    /// <summary>Roles cuyos permisos se pueden configurar en esta empresa (el propietario tiene todos siempre).</summary>
    public IReadOnlyList<Opcion> RolesPermisos { get; } =
    [
        new("TECNICO", "Técnico"),
        new("RECEPCIONISTA", "Recepcionista"),
        new("VENTAS", "Ventas"),
        new("ADMIN", "Administrador")
    ];

    /// <summary>
    /// The empty value means no role filter, because AplicarFiltroUsuarios skips the role test for
    /// an empty string. The owner role is added explicitly ahead of the assignable ones.
    /// </summary>
    public IReadOnlyList<Opcion> FiltrosRol { get; } =
    [
        new("", "Todos los roles"),
        new("PROPIETARIO", EtiquetaRol("PROPIETARIO")),
        .. Permisos.RolesAsignables.Select(r => new Opcion(r, EtiquetaRol(r)))
    ];

    /// <summary>
    /// Each of these three filters re-runs AplicarFiltroUsuarios through its generated change hook.
    /// </summary>
    [ObservableProperty] private string _busqueda = string.Empty;
    [ObservableProperty] private string _filtroEstado = "TODOS";
    [ObservableProperty] private string _filtroRol = string.Empty;

    /// <summary>
    /// One row per Catalogo entry, in catalog order, rebuilt by CargarPermisosAsync.
    /// </summary>
    public ObservableCollection<PermisoFila> PermisosRol { get; } = [];

    // ── Formulario ──
    [ObservableProperty] private bool _puedeGestionar = true;
    [ObservableProperty] private string _nombre = string.Empty;
    [ObservableProperty] private string _apellido = string.Empty;
    [ObservableProperty] private string _correo = string.Empty;
    [ObservableProperty] private string _telefono = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    /// <summary>
    /// Same default that LimpiarFormulario restores.
    /// </summary>
    [ObservableProperty] private string _rol = "TECNICO";
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private string _licenciaTitulo = string.Empty;
    [ObservableProperty] private string _licenciaDetalle = string.Empty;
    /// <summary>
    /// Changing the role reloads the permissions panel through OnRolPermisosChanged.
    /// </summary>
    [ObservableProperty] private string _rolPermisos = "TECNICO";
    [ObservableProperty] private bool _rolEsAccesoTotal;

    /// <summary>Catálogo de permisos: (grupo, clave, título, descripción).</summary>
    private static readonly (string Grupo, string Clave, string Titulo, string Desc)[] Catalogo =
    [
        ("Clientes", "VER_CLIENTES", "Ver clientes", "Lista y detalle de clientes"),
        ("Clientes", "CREAR_CLIENTES", "Agregar clientes", "Registrar nuevos clientes"),
        ("Clientes", "EDITAR_CLIENTES", "Editar clientes", "Modificar datos de clientes"),
        ("Clientes", "ELIMINAR_CLIENTES", "Eliminar clientes", "Borrar registros de clientes"),

        ("Órdenes", "VER_ORDENES", "Ver órdenes", "Consultar órdenes de trabajo"),
        ("Órdenes", "CREAR_ORDENES", "Crear órdenes", "Abrir nuevas órdenes"),
        ("Órdenes", "EDITAR_ORDENES", "Editar órdenes", "Modificar órdenes existentes"),
        ("Órdenes", "ELIMINAR_ORDENES", "Eliminar órdenes", "Cancelar o borrar órdenes"),

        ("Ventas", "VER_VENTAS", "Ver ventas", "Consultar historial de ventas"),
        ("Ventas", "CREAR_VENTAS", "Realizar ventas", "Registrar nuevas ventas"),

        ("Compras", "VER_COMPRAS", "Ver compras", "Consultar órdenes de compra"),
        ("Compras", "CREAR_COMPRAS", "Crear compras", "Registrar compras a proveedores"),

        ("Inventario", "VER_INVENTARIO", "Ver inventario", "Consultar piezas y accesorios"),
        ("Inventario", "EDITAR_INVENTARIO", "Editar inventario", "Ajustar stock y precios"),

        ("Caja", "VER_CAJA", "Ver caja", "Consultar movimientos de caja"),
        ("Caja", "CORTE_CAJA", "Corte de caja", "Realizar cierres de turno"),

        ("Sistema", "VER_REPORTES", "Ver reportes", "Acceder a reportes y estadísticas"),
        ("Sistema", "VER_CONFIGURACION", "Ver configuración", "Acceder al menú de configuración"),
        ("Sistema", "EDITAR_CONFIGURACION", "Editar configuración", "Cambiar datos del negocio"),
        ("Sistema", "GESTIONAR_USUARIOS", "Gestionar usuarios", "Administrar usuarios y permisos")
    ];

    public UsuariosViewModel(UsuarioRepository repo)
    {
        _repo = repo;
    }

    /// <summary>Auditoría (para mostrar el último acceso de cada usuario).</summary>
    public AuditoriaRepository? Auditoria { get; set; }

    /// <summary>
    /// Computed on read. AplicarFiltroUsuarios raises its change notification after each rebuild.
    /// </summary>
    public bool SinUsuariosVisibles => !IsBusy && Usuarios.Count == 0;

    partial void OnBusquedaChanged(string value) => AplicarFiltroUsuarios();
    partial void OnFiltroEstadoChanged(string value) => AplicarFiltroUsuarios();
    partial void OnFiltroRolChanged(string value) => AplicarFiltroUsuarios();
    /// <summary>
    /// The task is discarded, but CargarPermisosAsync catches its own exceptions into ErrorMessage.
    /// </summary>
    partial void OnRolPermisosChanged(string value) => _ = CargarPermisosAsync();

    /// <summary>Último inicio de sesión (hora local) por usuario, según la auditoría.</summary>
    private async Task<Dictionary<string, DateTime>> UltimosAccesosAsync()
    {
        var apariciones = new Dictionary<string, DateTime>();
        // Without an audit repository the dictionary comes back empty, so every row gets a null
        // last access.
        if (Auditoria is null) return apariciones;
        try
        {
            // Se consultan los INICIO_SESION de los últimos 90 días y se
            // conserva el más reciente de cada usuario.
            var hasta = DateTime.UtcNow.AddMinutes(5);
            var f = new FiltroAuditoria
            {
                DesdeUtc = DateTime.UtcNow.AddDays(-90),
                HastaUtc = hasta,
                Acciones = ["INICIO_SESION"]
            };
            const int lote = 1000;
            // Pages of 1000 rows are read from offset 0 through 100000, at most 101 pages.
            // Example: 2350 matching rows give pages of 1000, 1000 and 350, and the short third
            // page ends the loop.
            for (var offset = 0; offset <= lote * 100; offset += lote)
            {
                var pagina = await Auditoria.ListarAsync(f, offset, lote);
                foreach (var r in pagina)
                {
                    // Entries without a user id can't be matched to a row, so they are skipped.
                    if (r.UsuarioId is null) continue;
                    // UTC timestamps are converted to local time. Local or Unspecified values are
                    // kept as they are.
                    var hora = r.CreatedAt.Kind == DateTimeKind.Utc
                        ? r.CreatedAt.ToLocalTime()
                        : r.CreatedAt;
                    // Keeps the latest time per user id. CargarAsync looks these keys up by the
                    // user's SupabaseUserId field, not by Id.
                    if (!apariciones.TryGetValue(r.UsuarioId, out var previo) || hora > previo)
                        apariciones[r.UsuarioId] = hora;
                }
                if (pagina.Count < lote) break;
            }
        }
        catch
        {
            // Sin auditoría disponible, el indicador simplemente no aparece.
        }
        // If any page fails, the catch falls through to here, so the dictionary may hold only the
        // pages read before the error.
        return apariciones;
    }


    /// <summary>
    /// Filters combine with AND: text, then state, then role. Example: Busqueda " ana " with
    /// ACTIVOS keeps active users whose full name or email contains "ana". Names are compared with
    /// culture-aware case folding and emails with ordinal case folding.
    /// </summary>
    private void AplicarFiltroUsuarios()
    {
        IEnumerable<UsuarioFila> qry = _todosUsuarios;

        var bq = Busqueda.Trim();
        if (bq.Length > 0)
        {
            qry = qry.Where(u => u.NombreCompleto.Contains(bq, StringComparison.CurrentCultureIgnoreCase)
                            || u.Usuario.Correo.Contains(bq, StringComparison.OrdinalIgnoreCase));
        }

        qry = FiltroEstado switch
        {
            "ACTIVOS" => qry.Where(u => u.Usuario.Activo),
            "INACTIVOS" => qry.Where(u => !u.Usuario.Activo),
            _ => qry
        };

        if (!string.IsNullOrEmpty(FiltroRol))
            qry = qry.Where(u => u.Usuario.Rol == FiltroRol);

        // Clearing and re-adding replaces the whole visible list, so removed rows never linger
        // after a filter change.
        Usuarios.Clear();
        foreach (var u in qry) Usuarios.Add(u);
        TotalUsuarios = _todosUsuarios.Count;
        OnPropertyChanged(nameof(SinUsuariosVisibles));
    }

    /// <summary>
    /// Unknown role codes come back unchanged as their own label.
    /// </summary>
    public static string EtiquetaRol(string rol) => rol switch
    {
        "PROPIETARIO" => "Propietario",
        "ADMIN" => "Administrador",
        "TECNICO" => "Técnico",
        "RECEPCIONISTA" => "Recepcionista",
        "VENTAS" => "Ventas",
        _ => rol
    };

    public string TituloFormulario => ModoEdicion ? "Editar usuario" : "Nuevo colaborador";

    /// <summary>Cierra el formulario lateral (p. ej. tras guardar) y limpia los campos.</summary>
    public void CerrarFormulario() => LimpiarFormulario();

    /// <summary>El VM pide a la vista que abra Configuración → Cuenta y sesión.</summary>
    public event EventHandler? VerLicenciaSolicitado;

    /// <summary>Porcentaje de lugares ocupados de la licencia (0–100).</summary>
    public double PorcentajeLugares =>
        LugaresTotales <= 0 ? 100 : Math.Min(100.0, 100.0 * LugaresUsados / LugaresTotales);

    /// <summary>
    /// With no current connection it returns without touching any license state. A null state or
    /// empty mode only clears HayLicenciaInfo, and the remaining fields keep their previous values.
    /// </summary>
    private async Task CargarLicenciaAsync()
    {
        var conn = Services.ArranqueLC.ConexionActual;
        if (conn is null) return;
        var estado = await Services.LicenciaCliente.ConsultarAsync(conn.Url);
        if (estado is null || string.IsNullOrEmpty(estado.Modo))
        {
            HayLicenciaInfo = false;
            return;
        }

        _licencia = estado;
        HayLicenciaInfo = true;
        // Both the running and the expired trial count as trial.
        EsPrueba = estado.Modo is "Prueba" or "PruebaVencida";
        LicenciaSoloLectura = !estado.PermiteEscribir;
        LugaresTotales = estado.UsuariosPermitidos;
        LugaresUsados = estado.UsuariosEnUso;
        // Example: 3 permitted and 3 in use gives true; 3 permitted and 2 in use gives false with
        // one seat left.
        LimiteAlcanzado = estado.UsuariosEnUso >= estado.UsuariosPermitidos;
        LicenciaTitulo = EsPrueba
            ? "Prueba gratis: solo el propietario"
            : $"{estado.UsuariosEnUso} de {estado.UsuariosPermitidos} usuario(s) ocupados + propietario";
        // Precedence is read-only first (server message), then trial, then limit reached, then
        // remaining seats. Example: 3 permitted and 1 in use yields "Te quedan 2 lugar(es)".
        LicenciaDetalle = LicenciaSoloLectura
            ? estado.Mensaje
            : EsPrueba
                ? "Activa tu licencia (pago único $1,200: propietario + 3 usuarios) para agregar colaboradores."
                : LimiteAlcanzado
                    ? "Ya usaste todos los lugares. Desactiva a alguien para liberar uno, o compra un usuario extra ($200) con Pelteno. Si ya pagaste, presiona «Actualizar licencia»."
                    : $"Te quedan {estado.UsuariosPermitidos - estado.UsuariosEnUso} lugar(es). ¿Necesitas más? Usuario extra: $200 c/u con Pelteno.";
    }

    /// <summary>
    /// Asks the server to re-check the license with the current token, reloads license state, and
    /// compares LugaresTotales before and after to pick the message.
    /// </summary>
    [RelayCommand]
    private async Task ActualizarLicenciaAsync()
    {
        var conn = Services.ArranqueLC.ConexionActual;
        if (conn is null || IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        MensajeOk = null;
        try
        {
            var antes = LugaresTotales;
            var nuevo = await Services.LicenciaCliente.RevisarAsync(
                conn.Url, Services.LicenciaCliente.Token?.Invoke());
            // Only an explicit Ok of true counts as success, so a null Ok is treated as a failure.
            if (nuevo is null || nuevo.Ok != true)
            {
                ErrorMessage = nuevo?.Resultado ?? "No hubo respuesta del servidor del negocio.";
                return;
            }
            await CargarLicenciaAsync();
            MensajeOk = LugaresTotales > antes
                ? $"Licencia actualizada: ahora tienes {LugaresTotales} lugar(es) para colaboradores."
                : "Licencia revisada. No hay usuarios extra nuevos.";
        }
        finally
        {
            IsBusy = false;
        }
        // Reached only on success, because the failure path returns from inside the try. It must
        // come after the finally, since CargarAsync exits at once while IsBusy is true.
        await CargarAsync();
    }

    /// <summary>
    /// Raises the event so the view can open the license settings.
    /// </summary>
    [RelayCommand]
    private void VerLicencia() => VerLicenciaSolicitado?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task CargarAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var me = await _repo.ObtenerActualAsync();
            // For roles without full access, the right to manage users comes from the role's own
            // permission list. With full access or no current user, PuedeGestionar keeps its
            // previous value, which starts as true.
            if (me is not null && !Permisos.EsAccesoTotal(me.Rol))
            {
                var propios = await _repo.PermisosDeRolAsync(me.Rol);
                PuedeGestionar = propios.Contains("GESTIONAR_USUARIOS");
            }

            var items = await _repo.ListarAsync();
            // License state is loaded before seats are assigned below, because the cut-off count
            // comes from it.
            await CargarLicenciaAsync();

            // La licencia permite N usuarios activos además del propietario:
            // los activos que exceden ese límite (por antigüedad) quedan
            // marcados como fuera de la licencia.
            const string rolPropietario = "PROPIETARIO";
            // Without license data the limit is int.MaxValue, so every active user fits and none
            // is flagged.
            var permitidos = _licencia?.UsuariosPermitidos ?? int.MaxValue;
            // Seats go to active non-owner users in ascending Id order, and null ids sort last.
            // Example: limit 2 with active ids 5, 9 and 12 keeps 5 and 9 inside, so 12 is flagged.
            var dentroDeLicencia = items
                .Where(u => u.Rol != rolPropietario && u.Activo)
                .OrderBy(u => u.Id ?? long.MaxValue)
                .Take(permitidos)
                .Select(u => u.Id)
                .ToHashSet();
            var ultimos = await UltimosAccesosAsync();

            _todosUsuarios.Clear();
            // The owner sorts first, then everyone else by name, ignoring case.
            var orden = items
                .OrderBy(u => u.Rol == rolPropietario ? 0 : 1)
                .ThenBy(u => u.Nombre, StringComparer.OrdinalIgnoreCase);
            var ordenados = orden.ToList();
            // Photos load concurrently. Task.WhenAll keeps input order, so fotos[i] belongs to
            // ordenados[i].
            var fotos = await Task.WhenAll(ordenados.Select(u => CargarFotoAsync(_repo.FotoPerfilUrl(u))));
            for (var i = 0; i < ordenados.Count; i++)
            {
                var u = ordenados[i];
                _todosUsuarios.Add(new UsuarioFila
                {
                    Usuario = u, Foto = fotos[i],
                    FueraDeLicencia = HayLicenciaInfo && u.Rol != rolPropietario && u.Activo
                                      && !dentroDeLicencia.Contains(u.Id),
                    UltimoAcceso = u.SupabaseUserId is { } uid && ultimos.TryGetValue(uid, out var t) ? t : null
                });
            }
            // Rebuilds the visible list from the new full list under the current filters.
            AplicarFiltroUsuarios();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar la lista de usuarios: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally even when loading failed, so the permissions panel picks up the
        // PuedeGestionar value just read.
        await CargarPermisosAsync();
    }

    /// <summary>
    /// One static client shared by every download, with a 15-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Static cache keyed by URL and shared across instances. Only successful decodes are stored,
    /// so a failed URL is retried on the next load.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> FotosCache = new();

    /// <summary>Descarga y decodifica una foto (miniatura 96 px) con caché por URL.</summary>
    public static async Task<ImageSource?> CargarFotoAsync(string? url)
    {
        // Users with no photo URL get a null image without a request.
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (FotosCache.TryGetValue(url, out var cached)) return cached;
        try
        {
            var data = await Http.GetByteArrayAsync(url);
            // Decoding runs on the thread pool so the UI thread isn't blocked.
            var imagen = await Task.Run(() => Services.ImagenHelper.APng(data, 96, false));
            var bmp = Services.ImagenHelper.ABitmapImage(imagen);
            if (bmp is null) return null;
            FotosCache[url] = bmp;
            return bmp;
        }
        catch
        {
            // Any download or decode error yields null and nothing is cached.
            return null;
        }
    }

    /// <summary>
    /// Fetches the active keys for RolPermisos and builds one checkbox row per catalog entry. Each
    /// row saves the full set when its Activo value changes after loading.
    /// </summary>
    private async Task CargarPermisosAsync()
    {
        _cargandoPermisos = true;
        try
        {
            // Set before the rows are built so Editable and GuardarPermisosAsync both see the
            // role's full-access status.
            RolEsAccesoTotal = Permisos.EsAccesoTotal(RolPermisos);
            var activos = await _repo.PermisosDeRolAsync(RolPermisos);
            PermisosRol.Clear();
            string? grupoAnterior = null;
            // EsInicioDeGrupo is true when the group differs from the previous entry. Example:
            // VER_CLIENTES true, CREAR_CLIENTES false, VER_ORDENES true.
            foreach (var (grupo, clave, titulo, desc) in Catalogo)
            {
                var fila = new PermisoFila
                {
                    Clave = clave,
                    Titulo = titulo,
                    Descripcion = desc,
                    Grupo = grupo,
                    EsInicioDeGrupo = grupo != grupoAnterior,
                    Activo = activos.Contains(clave),
                    Editable = !RolEsAccesoTotal && PuedeGestionar
                };
                // Any later toggle of a row saves the whole checked set, not just that one key.
                fila.PropertyChanged += async (_, e) =>
                {
                    if (e.PropertyName == nameof(PermisoFila.Activo) && !_cargandoPermisos)
                        await GuardarPermisosAsync();
                };
                PermisosRol.Add(fila);
                grupoAnterior = grupo;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudieron cargar los permisos: " + ex.Message;
        }
        finally
        {
            // Reset in finally so saving starts working again even after a load error.
            _cargandoPermisos = false;
        }
    }

    /// <summary>
    /// Replaces the role's stored permissions with every currently checked key in PermisosRol.
    /// </summary>
    private async Task GuardarPermisosAsync()
    {
        if (RolEsAccesoTotal) return; // propietario/admin siempre tienen todo
        try
        {
            await _repo.ReemplazarPermisosRolAsync(RolPermisos,
                PermisosRol.Where(p => p.Activo).Select(p => p.Clave));
            MensajeOk = $"Permisos de {EtiquetaRol(RolPermisos)} guardados.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudieron guardar los permisos (solo el propietario o un administrador puede cambiarlos): " + ex.Message;
        }
    }

    [RelayCommand]
    private void AlternarPermisos() => MostrandoPermisos = !MostrandoPermisos;

    [RelayCommand]
    private async Task NuevoRegistroAsync()
    {
        // Seats are checked only when license data exists; without it, the form opens directly.
        if (HayLicenciaInfo && !await HayLugarAsync()) return;
        LimpiarFormulario();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void Editar(UsuarioFila? fila)
    {
        // Rows that are null or not Editable are ignored.
        if (fila is null || !fila.Editable) return;
        _enEdicion = fila.Usuario;
        Nombre = fila.Usuario.Nombre;
        Apellido = fila.Usuario.Apellido;
        Correo = fila.Usuario.Correo;
        Telefono = fila.Usuario.Telefono;
        Rol = fila.Usuario.Rol;
        Activo = fila.Usuario.Activo;
        // In edit mode GuardarAsync neither validates nor sends the password, so the field starts
        // empty.
        Password = string.Empty;
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    /// <summary>
    /// Checked in order: read-only returns false; trial returns false after offering the license
    /// view; below the limit returns true; at the limit the user may refresh the license, and the
    /// result is true only if the refresh frees a seat.
    /// </summary>
    private async Task<bool> HayLugarAsync()
    {
        if (LicenciaSoloLectura)
        {
            System.Windows.MessageBox.Show(
                _licencia?.Mensaje ?? "PelriVik LC está en solo lectura.",
                "Licencia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
        if (EsPrueba)
        {
            if (System.Windows.MessageBox.Show(
                    "Durante la prueba gratis solo puede usar PelriVik LC el propietario.\n\n" +
                    "Activa tu licencia (pago único $1,200: propietario + 3 usuarios) para agregar colaboradores.\n\n" +
                    "¿Ver la licencia ahora?",
                    "Licencia", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes)
                VerLicencia();
            return false;
        }
        if (!LimiteAlcanzado) return true;
        if (System.Windows.MessageBox.Show(
                $"Tu licencia permite {LugaresTotales} usuario(s) además del propietario y ya están ocupados.\n\n" +
                "• Desactiva o elimina a un colaborador para liberar un lugar, o\n" +
                "• Compra un usuario extra ($200 c/u) con Pelteno.\n\n" +
                "Si ya pagaste, ¿actualizo la licencia ahora?",
                "Límite de usuarios", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.Yes)
            return false;
        // ActualizarLicenciaAsync does nothing while IsBusy is set, in which case LimiteAlcanzado
        // keeps its old value.
        await ActualizarLicenciaAsync();
        return !LimiteAlcanzado;
    }

    [RelayCommand]
    private void Cancelar() => LimpiarFormulario();

    /// <summary>
    /// Hiding the form here is what GuardarAsync checks to decide whether to reload.
    /// </summary>
    private void LimpiarFormulario()
    {
        _enEdicion = null;
        ModoEdicion = false;
        MostrandoFormulario = false;
        Nombre = Apellido = Correo = Telefono = Password = string.Empty;
        Rol = "TECNICO";
        Activo = true;
    }

    /// <summary>Mensajes para los errores conocidos del RPC, sin detalles técnicos.</summary>
    private static string MensajeError(string? codigo) => codigo switch
    {
        "correo_existente" => "Ese usuario o correo ya tiene una cuenta.",
        "sin_permiso" => "No tienes permiso para hacer esto.",
        "sin_empresa" => "Tu cuenta no tiene una empresa vinculada.",
        "datos_invalidos" => "Revisa los datos: usuario o correo y contraseña de al menos 6 caracteres.",
        "usuario_no_encontrado" => "No se encontró ese usuario.",
        "no_permitido" => "Esta acción no está permitida para ese usuario.",
        "licencia_limite_usuarios" => LimiteLicencia,
        "licencia_solo_lectura" => SoloLectura,
        _ => "No se pudo completar la operación. Revisa tu conexión e inténtalo de nuevo."
    };

    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (IsBusy) return;
        // The trimmed value must have at least 3 characters and no inner spaces. Example: "ab "
        // trims to "ab" and is rejected.
        if (Correo.Trim().Length < 3 || Correo.Trim().Contains(' '))
        {
            ErrorMessage = "Escribe un usuario o correo (mínimo 3 caracteres, sin espacios).";
            return;
        }
        if (!ModoEdicion && Password.Length < 6)
        {
            ErrorMessage = "La contraseña debe tener al menos 6 caracteres.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (_enEdicion is null)
            {
                // A non-null _enEdicion decides edit versus create; the email is only sent on
                // creation.
                await _repo.CrearColaboradorAsync(Correo, Password, Nombre, Apellido, Rol);
                MensajeOk = "Colaborador creado. Ya puede iniciar sesión con su correo y contraseña.";
            }
            else
            {
                _enEdicion.Nombre = Nombre.Trim();
                _enEdicion.Apellido = Apellido.Trim();
                _enEdicion.Telefono = Telefono.Trim();
                _enEdicion.Rol = Rol;
                _enEdicion.Activo = Activo;
                await _repo.ActualizarAsync(_enEdicion);
                MensajeOk = "Usuario actualizado.";
            }
            LimpiarFormulario();
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is treated as an error code and mapped to friendly text;
            // unknown codes get the generic connection message.
            ErrorMessage = MensajeError(ex.Message);
        }
        catch (Exception ex)
        {
            // Other exceptions are searched for the two license codes before the raw message is
            // shown.
            ErrorMessage = ex.Message.Contains("licencia_limite_usuarios") ? LimiteLicencia :
                           ex.Message.Contains("licencia_solo_lectura") ? SoloLectura :
                           "No se pudo guardar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
        // Tras guardar con éxito la vista vuelve a la lista: recarga para reflejar los cambios.
        if (!MostrandoFormulario) await CargarAsync();
    }

    [RelayCommand]
    private void CambiarPassword(UsuarioFila? fila)
    {
        if (fila is null || !fila.Editable) return;
        ErrorMessage = null;
        if (Views.CambiarPasswordWindow.Mostrar(fila, async nueva =>
        {
            IsBusy = true;
            try
            {
                await _repo.CambiarPasswordColaboradorAsync(fila.Usuario.Correo, nueva);
                return null;
            }
            catch (InvalidOperationException ex)
            {
                return MensajeError(ex.Message);
            }
            catch (Exception)
            {
                return "No se pudo cambiar la contraseña. Revisa la conexión con el servidor e inténtalo de nuevo.";
            }
            finally
            {
                IsBusy = false;
            }
        }))
        {
            MensajeOk = $"Contraseña de {fila.NombreCompleto} actualizada.";
            Services.Toast.Mostrar("Contraseña actualizada", Services.TipoToast.Success, 4);
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(UsuarioFila? fila)
    {
        // Rows that are null or not Editable are ignored, and nothing is deleted without an
        // explicit Yes.
        if (fila is null || !fila.Editable) return;
        var confirm = System.Windows.MessageBox.Show(
            $"¿Eliminar a {fila.NombreCompleto}? Esta acción no se puede deshacer.",
            "Eliminar usuario", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _repo.EliminarAsync(fila.Usuario);
            // The row is removed from both lists locally instead of reloading, so the license seat
            // counters aren't refreshed here.
            Usuarios.Remove(fila);
            _todosUsuarios.Remove(fila);
            TotalUsuarios = _todosUsuarios.Count;
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

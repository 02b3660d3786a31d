using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Windows.App.Helpers;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly ClientesViewModel _clientes;
    private readonly DispositivosViewModel _dispositivos;
    private readonly ProveedoresViewModel _proveedores;
    private readonly PiezasViewModel _piezas;
    private readonly AccesoriosViewModel _accesorios;
    private readonly ComprasViewModel _compras;
    private readonly ClienteDetalleViewModel _clienteDetalle;

    // Abre un cliente desde cualquier sección (búsqueda global).
    private Func<Core.Models.Cliente, Task>? _abrirCliente;
    /// <summary>
    /// The async lambda's Task is dropped, so exceptions from CargarAsync are not seen here.
    /// </summary>
    public void AbrirCliente(Core.Models.Cliente cliente) => _abrirCliente?.Invoke(cliente);   // fire-and-forget

    // Centro de notificaciones y chat interno (opcionales, llegan como secciones extra).
    public NotificacionesViewModel? Notificaciones { get; }
    public ChatViewModel? Chat { get; }

    // Búsqueda global (Ctrl+K) — compartida, visible desde la barra superior.
    public BusquedaGlobalViewModel? Busqueda { get; }
    private readonly PasswordCardsViewModel _passwordCards;
    private readonly FinanzasViewModel _finanzas;
    private readonly DashboardViewModel _dashboard;
    private readonly LoginViewModel _login;

    // Vista que se muestra dentro del área de contenido del Shell principal
    [ObservableProperty] private object _currentView;
    // Mientras esté en falso, el visor se queda en el login (UI intacta).
    [ObservableProperty] private bool _sesionIniciada;

    // Capacidades del usuario actual (RBAC). El menú lateral se ajusta a esto; al cambiar se
    // propagan a la sesión y se notifican las propiedades de visibilidad una por una.
    [ObservableProperty]
    private HashSet<string>? _permisosSesion;

    /// <summary>
    /// Null permissions count as "no permission": Contains on null gives null, and null == true is
    /// false.
    /// </summary>
    public bool Puede(string permiso) => PermisosSesion?.Contains(permiso) == true;

    public bool VerOrdenes => Puede("VER_ORDENES");
    public bool VerVentas => Puede("VER_VENTAS");
    public bool VerInventario => Puede("VER_INVENTARIO");
    public bool VerCaja => Puede("VER_CAJA");
    public bool VerReportes => Puede("VER_REPORTES");
    public bool VerClientes => Puede("VER_CLIENTES");
    public bool VerCompras => Puede("VER_COMPRAS");
    public bool GestionarUsuarios => Puede("GESTIONAR_USUARIOS");
    public bool VerTiendaAdmin => Puede("VER_TIENDA_ADMIN");
    public bool VerConfiguracion => Puede("VER_CONFIGURACION");
    public bool VerAuditoria => Puede("VER_AUDITORIA");
    /// <summary>Puede registrar equipos nuevos (alta de orden).</summary>
    public bool PuedeCrearOrdenes => Puede("CREAR_ORDENES");

    private readonly Func<Task<HashSet<string>?>>? _cargarPermisos;
    private readonly Func<Task<(string Nombre, string Rol, string? Foto)?>>? _cargarPerfil;
    private readonly Func<Task<(string Nombre, byte[]? Logo)?>>? _cargarEmpresa;
    [ObservableProperty] private System.Windows.Media.ImageSource? _fotoUsuario;

    // Logo y nombre del negocio (barra lateral + pantallas de acceso + PDFs).
    [ObservableProperty] private string? _nombreEmpresa;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLogoEmpresa))]
    private System.Windows.Media.ImageSource? _logoEmpresa;
    public bool TieneLogoEmpresa => LogoEmpresa is not null;
    /// <summary>
    /// Takes the first character after Trim, for example " taller" gives "T". With no name, falls
    /// back to "F".
    /// </summary>
    public string InicialEmpresa => !string.IsNullOrWhiteSpace(NombreEmpresa)
        ? NombreEmpresa!.Trim()[..1].ToUpperInvariant() : "F";

    // Panel del chat embebido abierto.
    [ObservableProperty] private bool _chatAbierto;

    /// <summary>Los ajustes del negocio cambiados en Configuración se reflejan aquí.</summary>
    private void AlCambiarEmpresa(string? nombre, byte[]? logoPng, bool cambioLogo)
    {
        // Invoke runs synchronously on the UI thread, since the Configuración event can fire from
        // another thread. If Current is null (app shutting down), nothing is done.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // A blank name keeps the current one. The logo, by contrast, can be removed (null)
            // when cambioLogo is true.
            if (!string.IsNullOrWhiteSpace(nombre)) NombreEmpresa = nombre!.Trim();
            if (cambioLogo)
                LogoEmpresa = logoPng is null ? null : PelriVik.Windows.App.Services.ImagenHelper.ABitmapImage(logoPng);
        });
    }

    /// <summary>
    /// Sections with no entry in NombreSeccion show their key as the title.
    /// </summary>
    public string TituloSeccion => SeccionActiva == "Usuarios"
        ? TituloUsuarios
        : NombreSeccion.TryGetValue(SeccionActiva, out var t) ? t : SeccionActiva;

    /// <summary>Título de la sección "Usuarios".</summary>
    public string TituloUsuarios => "Usuarios";

    /// <summary>La pantalla de inicio (dashboard) — ahí la migaja dice el saludo en vez de "Inicio".</summary>
    public bool EnInicio => SeccionActiva == "Dashboard";

    /// <summary>Detalle dentro de la sección activa (ficha de un cliente, tarjetas de una contraseña):
    /// la migaja queda Inicio › Sección › aquí.</summary>
    public string? MigaExtra => CurrentView switch
    {
        ClienteDetalleViewModel => "Perfil del cliente",
        PasswordCardsViewModel => "Contraseñas",
        _ => null,
    };

    [RelayCommand]
    private void AlternarChat()
    {
        // When open, closing does not need a connection. When closed, it goes through Navegar so
        // the offline check applies.
        if (ChatAbierto) ChatAbierto = false;
        else Navegar("Chat");
    }

    [RelayCommand] private void CerrarChat() => ChatAbierto = false;
    [RelayCommand] private void NuevaOrden()
    {
        if (!Sesion.Exigir("CREAR_ORDENES")) return;   // sin permiso no se registran equipos nuevos
        MostrarDispositivos();
        // MostrarDispositivos can refuse on permission. CurrentView is checked so the registration
        // form does not open on top of another section.
        if (CurrentView == _dispositivos && _dispositivos.NuevoRegistroCommand.CanExecute(null))
            _dispositivos.NuevoRegistroCommand.Execute(null);
    }

    /// <summary>Iniciales del usuario para el avatar del sidebar.</summary>
    public string InicialesUsuario =>
        Helpers.AvatarHelper.Initials(NombreUsuario);

    [RelayCommand]
    private void AlternarSidebar()
    {
        SidebarColapsado = !SidebarColapsado;
        // Se recuerda entre sesiones.
        ConfiguracionLocal.MenuCompacto = SidebarColapsado;
    }

    /// <summary>Secciones no vinculadas al menú (Diagnóstico USB, Configuración), alias por sección.</summary>
    private readonly Dictionary<string, object> _seccionesExtra = new();

    /// <summary>
    /// A one-minute tick means the date changes at most a minute after midnight.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _reloj = new()
    {
        Interval = TimeSpan.FromMinutes(1)   // la fecha cambia al día siguiente
    };

    static readonly System.Globalization.CultureInfo Mx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
    [ObservableProperty] private string _fechaHoy = FormatearFecha(DateTime.Now);
    /// <summary>
    /// Only the weekday is title-cased; the month stays lowercase as es-MX writes it. Example:
    /// "Lunes 3 de marzo".
    /// </summary>
    private static string FormatearFecha(DateTime f) => Mx.TextInfo.ToTitleCase(f.ToString("dddd", Mx))
        + f.ToString(" d 'de' MMMM", Mx);

    [ObservableProperty] private bool _sidebarColapsado = ConfiguracionLocal.MenuCompacto;   // recuerda el ajuste
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InicialesUsuario))]
    private string _nombreUsuario = string.Empty;
    [ObservableProperty] private string _rolUsuario = string.Empty;
    [ObservableProperty] private string _seccionActiva = "Dashboard";
    // ── Sincronización ──────────────────────────────────
    public EstadoSyncViewModel? EstadoSync { get; set; }

    private bool _enLinea = true;
    public bool EnLinea
    {
        get => _enLinea;
        set
        {
            // SetProperty returns false when the value did not change, so repeated offline reports
            // do not send the user to Inicio again or repeat the toast.
            if (!SetProperty(ref _enLinea, value)) return;
            OnPropertyChanged(nameof(OpacidadSoloEnLinea));
            // Sin conexión: las secciones que dependen del servidor se atenúan en el menú; si la
            // sección abierta es una de ellas → al Inicio.
            if (!value && SeccionesSoloEnLinea.TryGetValue(SeccionActiva, out var aviso) && SesionIniciada)
            {
                MostrarDashboard();
                Toast.Mostrar($"Se perdió la conexión. {aviso} necesita conexión con el servidor; te regresamos al Inicio.",
                    TipoToast.Info, 6);
            }
        }
    }
    public double OpacidadSoloEnLinea => EnLinea ? 1 : 0.45;

    /// <summary>Sin conexión, una sección del servidor no se abre: se avisa y se devuelve falso.</summary>
    private bool ExigirConexion(string seccion)
    {
        // Sections not in SeccionesSoloEnLinea always pass, even offline. Only the listed keys are
        // blocked.
        if (EnLinea || !SeccionesSoloEnLinea.TryGetValue(seccion, out var aviso)) return true;
        Toast.Mostrar($"{aviso} necesita conexión con el servidor del negocio. Esta sección no funciona sin conexión; vuelve a intentarlo cuando regrese la red.",
            TipoToast.Info, 6);
        return false;
    }

    /// <summary>Secciones que necesitan el servidor: Sección → nombre para el aviso.</summary>
    public static readonly IReadOnlyDictionary<string, string> SeccionesSoloEnLinea = new Dictionary<string, string>
    {
        ["Compras"] = "Compras",
        ["Insumos"] = "Insumos",
        ["Usuarios"] = "Usuarios",
        ["Auditoria"] = "Auditoría",
        ["Remisiones"] = "Remisiones",
        ["Chat"] = "El chat",
    };

    public MainWindowViewModel(
        LoginViewModel login,
        ClientesViewModel clientes,
        DispositivosViewModel dispositivos,
        ProveedoresViewModel proveedores,
        PiezasViewModel piezas,
        AccesoriosViewModel accesorios,
        ComprasViewModel compras,
        ClienteDetalleViewModel clienteDetalle,
        PasswordCardsViewModel passwordCards,
        FinanzasViewModel finanzas,
        DashboardViewModel dashboard,
        IReadOnlyDictionary<string, object>? seccionesExtra = null,
        Func<Task<HashSet<string>?>>? cargarPermisos = null,
        Func<Task<(string Nombre, string Rol, string? Foto)?>>? cargarPerfil = null,
        Func<Task<(string Nombre, byte[]? Logo)?>>? cargarEmpresa = null,
        BusquedaGlobalViewModel? busqueda = null)
    {
        // Logo/nombre del negocio: en vivo aquí, y en las pantallas de login (fijas: arrancan con el login).
        ConfiguracionViewModel.EmpresaCambiada += AlCambiarEmpresa;
        // The lambda cannot be unsubscribed: the static event keeps this view model alive as long
        // as the event does.
        ConfiguracionViewModel.FotoPerfilCambiada += foto =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() => FotoUsuario = foto);   // también en el encabezado del dashboard
        _reloj.Tick += (_, _) => FechaHoy = FormatearFecha(DateTime.Now);
        _reloj.Start();
        Busqueda = busqueda;
        if (busqueda is not null)
            busqueda.ResultadoElegido += async (_, r) =>
            {
                // The client takes priority: if a result has both a client and a device, only the
                // client opens.
                if (r.Cliente is { } c)
                {
                    if (!Sesion.Exigir("VER_CLIENTES")) return;   // respeta los permisos
                    // CurrentView and SeccionActiva are set before CargarAsync, so the profile
                    // appears at once and fills in when loading ends.
                    CurrentView = clienteDetalle;
                    SeccionActiva = "Clientes";
                    await clienteDetalle.CargarAsync(c);
                }
                else if (r.Dispositivo is { } d)
                    AbrirOrden(d);
            };
        _cargarPermisos = cargarPermisos;
        _cargarPerfil = cargarPerfil;
        _cargarEmpresa = cargarEmpresa;
        // A later key overwrites an earlier one. A null dictionary leaves only the fixed sections.
        foreach (var (clave, vm) in seccionesExtra ?? new Dictionary<string, object>())
            _seccionesExtra[clave] = vm;   // pantallas adicionales (p. ej. la tienda)

        // La tienda pide registrar un producto nuevo → abre Accesorios con el código ya llenado.
        if (_seccionesExtra.GetValueOrDefault("Tienda") is TiendaViewModel tienda)
            tienda.RegistrarProductoSolicitado += (_, codigo) =>
            {
                MostrarAccesoriosCommand.Execute(null);
                // Same guard: if VER_INVENTARIO is refused, the view did not change and the code
                // is not passed on.
                if (CurrentView == _accesorios)
                    _accesorios.NuevoConCodigo(codigo);
            };

        // Chat interno — el sidebar lo usa para decidir si mostrarlo.
        Chat = _seccionesExtra.GetValueOrDefault("Chat") as ChatViewModel;
        if (Chat != null)
        {
            // El chat pide mostrarse → abrir el módulo.
            Chat.MostrarSolicitado += (_, _) => { if (SesionIniciada) Navegar("Chat"); };
        }

        // Centro de notificaciones — el sidebar decide si muestra el botón.
        Notificaciones = _seccionesExtra.GetValueOrDefault("Notificaciones") as NotificacionesViewModel;
        if (Notificaciones != null)
        {
            Notificaciones.NavegarSolicitado += (_, destino) =>
            {
                // Unknown destinations are ignored; each Mostrar* still checks its own permission.
                switch (destino)
                {
                    case "Piezas": MostrarPiezasCommand.Execute(null); break;
                    case "Dispositivos": MostrarDispositivosCommand.Execute(null); break;
                    case "Clientes": MostrarClientesCommand.Execute(null); break;
                    case "Notificaciones": Navegar("Notificaciones"); break;
                }
            };
        }

        _clientes = clientes;
        _dispositivos = dispositivos;
        _proveedores = proveedores;
        _piezas = piezas;
        _accesorios = accesorios;
        _compras = compras;
        _clienteDetalle = clienteDetalle;
        _passwordCards = passwordCards;
        _finanzas = finanzas;
        _dashboard = dashboard;
        _currentView = login;
        _login = login;

        login.LoginSucceeded += (_, _) => AlIniciarSesion();
        dashboard.IrAClientesSolicitado += (_, _) => MostrarClientesCommand.Execute(null);
        dashboard.IrADispositivosSolicitado += (_, _) => MostrarDispositivosCommand.Execute(null);
        dashboard.IrAFinanzasSolicitado += (_, _) => MostrarFinanzasCommand.Execute(null);
        dashboard.IrAComprasSolicitado += (_, _) => MostrarComprasCommand.Execute(null);
        dashboard.IrAAccesoriosSolicitado += (_, _) => MostrarAccesoriosCommand.Execute(null);
        dashboard.IrADispositivosFiltradoSolicitado += (_, estado) =>
        {
            // If VER_ORDENES is refused, the filter is still set on the list in the background and
            // shows the next time it is opened.
            MostrarDispositivosCommand.Execute(null);
            dispositivos.FiltroEstado = estado;
        };
        dashboard.NuevoClienteSolicitado += (_, _) =>
        {
            if (!Sesion.Exigir("VER_CLIENTES")) return;
            MostrarClientesCommand.Execute(null);
            if (clientes.NuevoClienteCommand.CanExecute(null))
                clientes.NuevoClienteCommand.Execute(null);
        };

        // The view is set before the await, so the section changes at once while the filter loads.
        clientes.VerDispositivosSolicitado += async (_, cliente) =>
        {
            if (!Sesion.Exigir("VER_ORDENES")) return;   // abrir órdenes del cliente desde Clientes
            CurrentView = dispositivos;
            SeccionActiva = "Dispositivos";
            await dispositivos.FiltrarPorClienteAsync(cliente);
        };

        // No permission check: this event comes from inside Clientes, which already needed
        // VER_CLIENTES to open. SeccionActiva is not changed, so it stays "Clientes".
        clientes.VerDetalleSolicitado += async (_, cliente) =>
        {
            CurrentView = clienteDetalle;
            await clienteDetalle.CargarAsync(cliente);
        };

        clienteDetalle.VolverSolicitado += (_, _) => CurrentView = clientes;

        // Abrir el perfil de un cliente también desde fuera de Clientes (la búsqueda global).
        _abrirCliente = async cliente =>
        {
            if (!Sesion.Exigir("VER_CLIENTES")) return;
            CurrentView = clienteDetalle;
            SeccionActiva = "Clientes";
            await clienteDetalle.CargarAsync(cliente);
        };
        clienteDetalle.VerContrasenasSolicitado += async (_, cliente) =>
        {
            CurrentView = passwordCards;
            await passwordCards.CargarAsync(cliente);
        };
        passwordCards.VolverSolicitado += (_, _) => CurrentView = clienteDetalle;
    }

    /// <summary>Avisos de licencia por vencer/vencida (mostrados en la barra).</summary>
    [ObservableProperty] private string? _avisoLicencia;
    [ObservableProperty] private bool _avisoLicenciaGrave;

    /// <summary>Pide mostrar el detalle de la licencia (lo pone la app principal sobre esta ventana).</summary>
    public event EventHandler? VerLicenciaSolicitado;

    [RelayCommand]
    private void VerLicencia() => VerLicenciaSolicitado?.Invoke(this, EventArgs.Empty);

    /// <summary>Pide cerrar la sesión; la app principal muestra el login.</summary>
    public event EventHandler? CerrarSesionSolicitado;

    [RelayCommand]
    private void CerrarSesion()
    {
        // Se confirma antes: un clic accidental no debe sacar al usuario.
        if (MessageBox.Show("¿Cerrar la sesión en esta computadora?", "Cerrar sesión",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            CerrarSesionSolicitado?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Inicio needs no permission and works offline; it is where the offline redirect sends the
    /// user.
    /// </summary>
    [RelayCommand] private void MostrarDashboard()   { CurrentView = _dashboard;   SeccionActiva = "Dashboard"; }
    [RelayCommand]
    private void MostrarClientes()
    {
        if (!Sesion.Exigir("VER_CLIENTES")) return;
        CurrentView = _clientes;   SeccionActiva = "Clientes";
    }
    [RelayCommand]
    private void MostrarDispositivos()
    {
        if (!Sesion.Exigir("VER_ORDENES")) return;   // entrar a la sección Dispositivos (órdenes/reparaciones)
        CurrentView = _dispositivos; SeccionActiva = "Dispositivos";
    }
    [RelayCommand]
    private void MostrarProveedores()
    {
        if (!Sesion.Exigir("VER_COMPRAS")) return;   // Proveedores: del ámbito Comercial
        CurrentView = _proveedores; SeccionActiva = "Proveedores";
    }
    [RelayCommand]
    private void MostrarPiezas()
    {
        if (!Sesion.Exigir("VER_INVENTARIO")) return;
        CurrentView = _piezas;     SeccionActiva = "Piezas";
    }
    [RelayCommand]
    private void MostrarAccesorios()
    {
        if (!Sesion.Exigir("VER_INVENTARIO")) return;
        CurrentView = _accesorios; SeccionActiva = "Accesorios";
    }
    [RelayCommand]
    private void MostrarCompras()
    {
        // Permission is checked before connection, as in Navegar.
        if (!Sesion.Exigir("VER_COMPRAS") || !ExigirConexion("Compras")) return;   // ámbito Comercial
        CurrentView = _compras;    SeccionActiva = "Compras";
    }
    [RelayCommand]
    private void MostrarFinanzas()
    {
        if (!Sesion.Exigir("VER_CAJA")) return;   // entrar a la sección Caja
        CurrentView = _finanzas;   SeccionActiva = "Finanzas";
    }

    /// <summary>"Mi perfil" del menú de usuario — abre Configuración en el apartado de la cuenta.</summary>
    [RelayCommand]
    private void AbrirPerfil()
    {
        // Does nothing if Configuración was not registered as an extra section.
        if (_seccionesExtra.GetValueOrDefault("Configuracion") is not ConfiguracionViewModel cfg) return;
        // SeccionAlAbrir only takes effect when Configuración opens again. If it is already shown,
        // Navegar changes nothing visible, so SeccionActual is set directly.
        cfg.SeccionAlAbrir = "Cuenta";          // se aplica al abrir la sección desde el menú
        if (CurrentView == cfg) cfg.SeccionActual = "Cuenta";   // si ya estaba abierta, directo
        Navegar("Configuracion");
    }

    [RelayCommand]
    private void Navegar(string seccion)
    {
        // El chat no es una vista del CurrentView — se abre como panel embebido.
        if (seccion == "Chat")
        {
            if (Chat != null && ExigirConexion(seccion)) ChatAbierto = true;
            return;
        }

        // Unknown names and null are ignored. The menu can only reach sections registered in
        // _seccionesExtra or in the fixed Mostrar* commands.
        if (seccion != null && _seccionesExtra.TryGetValue(seccion, out var vm))
        {
            // Respeta el RBAC: no mostrar una sección que el perfil no tiene.
            if (PermisoDeSeccion.TryGetValue(seccion, out var permiso) && !Sesion.Exigir(permiso)) return;
            if (!ExigirConexion(seccion)) return;   // sección del servidor sin conexión: aviso claro
            CurrentView = vm;
            SeccionActiva = seccion;
        }
    }

    /// <summary>Navega a una sección por su nombre.</summary>
    public void NavegarA(string seccion) => Navegar(seccion);

    /// <summary>Abre el detalle de una orden/reparación de un equipo.</summary>
    public void AbrirOrden(Core.Models.Dispositivo orden)
    {
        if (!Sesion.Exigir("VER_ORDENES")) return;
        // When PrepararDetalle returns null, no tab is requested.
        var det = _dispositivos.PrepararDetalle(orden, false);
        if (det != null) AbrirOrdenSolicitada?.Invoke(this, det);
    }

    /// <summary>Pide a la ventana que abra la pestaña de la orden indicada.</summary>
    public event EventHandler<DispositivoDetalleViewModel>? AbrirOrdenSolicitada;

    private void AlIniciarSesion()
    {
        SesionIniciada = true;
        CurrentView = _dashboard;
        SeccionActiva = "Dashboard";
        // Not awaited, so the dashboard appears at once. Until permissions arrive, PermisosSesion
        // is still null from the last logout, so every Ver* flag is false.
        CargarPermisosAsync();   // no bloquea el arranque
        Notificaciones?.IniciarSesion();
        Chat?.IniciarSesion();
    }

    /// <summary>La app arranca con una sesión ya restaurada (refresh token): entrar directo al dashboard.</summary>
    public void EntrarConSesionRestaurada() => AlIniciarSesion();

    /// <summary>Vuelve al login (logout o cambio de negocio).</summary>
    public void VolverALogin()
    {
        // The order matters: services close before SesionIniciada goes false, which also ends the
        // permissions retry loop.
        Notificaciones?.CerrarSesion();
        ChatAbierto = false;
        Chat?.CerrarSesion();
        Busqueda?.Limpiar();   // sin datos del negocio detrás del modal si vuelve a entrar otro negocio
        NotificacionesWindows.Limpiar();
        SesionIniciada = false;
        // Clearing this also empties Sesion through OnPermisosSesionChanged and hides the gated
        // menu entries.
        PermisosSesion = null;   // el próximo login puede ser de otra empresa
        NombreUsuario = string.Empty;    // el próximo login carga los datos de su propia cuenta
        RolUsuario = string.Empty;
        FotoUsuario = null;
        NombreEmpresa = null;
        LogoEmpresa = null;
        SeccionActiva = "Dashboard";
        // CurrentView goes back to the same LoginViewModel instance as at startup, so the
        // LoginSucceeded handler stays connected.
        CurrentView = _login;
    }

    private async Task CargarPermisosAsync()
    {
        // Primero nombre + rol: el sidebar muestra al usuario al instante.
        if (_cargarPerfil is not null)
        {
            try
            {
                // The positional pattern matches only a non-null tuple; with null, the previous
                // profile (emptied at logout) stays.
                if (await _cargarPerfil() is (var nombre, var rol, var foto))
                {
                    NombreUsuario = nombre;
                    Sesion.NombreUsuario = nombre;
                    RolUsuario = rol;
                    // Waits for the photo before calling EstablecerNombre, so the dashboard
                    // greeting comes after the photo download.
                    FotoUsuario = await UsuariosViewModel.CargarFotoAsync(foto);
                    _dashboard.EstablecerNombre(nombre);
                }
            }
            catch
            {
                // Sin red por unos segundos no debe tumbar la app.
            }
        }

        // Logo y nombre del negocio (sin esto el login de otro negocio mostraba el logo de la sesión anterior).
        if (_cargarEmpresa is not null)
        {
            try
            {
                // The "is var" pattern on a nullable tuple also matches only non-null values.
                if (await _cargarEmpresa() is var (nombreEmpresa, logo))
                {
                    NombreEmpresa = nombreEmpresa;
                    LogoEmpresa = logo is null ? null : PelriVik.Windows.App.Services.ImagenHelper.ABitmapImage(logo);
                }
            }
            catch { }
        }

        if (_cargarPermisos is null) return;

        // Se reintenta cada 10 s hasta tener los permisos; una cuenta sin negocio recibe un aviso.
        // Los reintentos se detienen al cerrar sesión.
        while (SesionIniciada)
        {
            try
            {
                var perms = await _cargarPermisos();
                // An empty set, not null, so Puede returns false for everything and the failure is
                // kept apart from the network-error case below.
                PermisosSesion = perms ?? [];
                if (perms is null)
                    Toast.Mostrar("Esta cuenta no está vinculada a ningún negocio en PelriVik. Inicia sesión con la cuenta del negocio o pide al administrador que te agregue como colaborador.",
                        TipoToast.Error, 12);
                return;
            }
            catch
            {
                // Null hides every gated menu entry until a retry succeeds; Sesion.Establecer also
                // receives null through OnPermisosSesionChanged.
                PermisosSesion = null;   // falla de red: reintenta
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
    }

    partial void OnCurrentViewChanged(object value) => OnPropertyChanged(nameof(MigaExtra));

    partial void OnPermisosSesionChanged(HashSet<string>? value)
    {
        Sesion.Establecer(value);
        foreach (var propiedad in new[]
                 {
                     nameof(VerOrdenes), nameof(VerVentas), nameof(VerInventario), nameof(VerCaja),
                     nameof(VerReportes), nameof(VerClientes), nameof(VerCompras), nameof(GestionarUsuarios),
                     nameof(VerTiendaAdmin), nameof(VerConfiguracion), nameof(VerAuditoria), nameof(PuedeCrearOrdenes),
                 })
            OnPropertyChanged(propiedad);
    }

    partial void OnRolUsuarioChanged(string value)
    {
        OnPropertyChanged(nameof(TituloUsuarios));
        OnPropertyChanged(nameof(TituloSeccion));
    }

    partial void OnNombreEmpresaChanged(string? value) => OnPropertyChanged(nameof(InicialEmpresa));

    partial void OnChatAbiertoChanged(bool value)
    {
        if (Chat is null) return;
        Chat.VistaActiva = value;
        if (value) Chat.AlMostrarse();
    }

    partial void OnSeccionActivaChanged(string value)
    {
        OnPropertyChanged(nameof(TituloSeccion));
        OnPropertyChanged(nameof(EnInicio));
    }

    /// <summary>
    /// Keys must match the section names given to Navegar and SeccionActiva.
    /// </summary>
    private static readonly Dictionary<string, string> NombreSeccion = new()           // nombre en barra superior/migajas
    {
        ["Dashboard"] = "Inicio", ["Dispositivos"] = "Dispositivos", ["Tienda"] = "Tienda (POS)", ["Piezas"] = "Refacciones",
        ["Finanzas"] = "Finanzas", ["Reportes"] = "Reportes", ["Clientes"] = "Clientes", ["Proveedores"] = "Proveedores",
        ["Compras"] = "Compras", ["Accesorios"] = "Accesorios", ["Insumos"] = "Insumos", ["Usuarios"] = "Usuarios",
        ["DiagnosticoUsb"] = "Diagnóstico USB", ["Panel"] = "Panel", ["Auditoria"] = "Auditoría",
        ["Remisiones"] = "Remisiones", ["CuentasPorCobrar"] = "Cuentas por cobrar", ["Configuracion"] = "Configuración", ["Notificaciones"] = "Notificaciones",
        ["Chat"] = "Chat",
    };

    // Permiso exigido para ENTRAR a cada sección extra (ausente = libre para todo usuario activo de la
    // empresa).
    private static readonly Dictionary<string, string> PermisoDeSeccion = new()
    {
        ["Tienda"] = "VER_VENTAS",
        ["Reportes"] = "VER_REPORTES",               ["Panel"] = "VER_REPORTES",
        ["Insumos"] = "VER_INVENTARIO",
        ["Usuarios"] = "GESTIONAR_USUARIOS",
        ["DiagnosticoUsb"] = "VER_ORDENES",
        ["Configuracion"] = "VER_CONFIGURACION",
        ["Auditoria"] = "VER_AUDITORIA",
        ["Remisiones"] = "VER_VENTAS",               ["CuentasPorCobrar"] = "VER_CLIENTES",
    };
}

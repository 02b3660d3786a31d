/*
 * Starts the desktop client and connects its parts. Startup claims the process instance, prepares
 * a local server connection and restores any saved session. It then builds one shared Supabase
 * client provider, connection monitor, session manager and sync engine, and passes them to every
 * repository and view model. Login, logout, session expiry, license checks, update checks, chat
 * alerts and tray behaviour are wired through events, static hooks and two dispatcher timers that
 * share a few captured local variables. The main window is shown last; a restored session goes
 * straight in and starts syncing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using PelriVik.Core;
using PelriVik.Core.Auth;
using PelriVik.Core.Config;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using PelriVik.Core.Realtime;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.ViewModels;
using PelriVik.Windows.App.Services;
using PelriVik.Windows.App.Views;
using Supabase.Gotrue;

namespace PelriVik.Windows.App;

public partial class App : Application
{
    /// <summary>
    /// Runs once on the UI thread. Because it is async void, each await resumes on the dispatcher,
    /// so every view model below is created and touched on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // If the instance claim fails, the app shuts down before any rendering, theme or server
        // work is done.
        if (!BandejaSistema.ReclamarInstancia())
        {
            Shutdown();
            return;
        }

        // Forces software rendering for every WPF window in this process; it must be set before
        // the first window is created.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;

        ThemeManager.AplicarGuardado();

        // While there is no main window, no window opened or closed during connection preparation
        // can end the app; only the explicit Shutdown calls below can.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A null result means no usable connection, so the app exits without building anything
        // else.
        var conn = await ArranqueLC.PrepararAsync();
        if (conn is null)
        {
            Shutdown();
            return;
        }

        // From here on, closing the main window ends the application, and OnExit then runs.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var supabaseConfig = new SupabaseConfig
        {
            Url = conn.Url,
            AnonKey = "pelrivik-lc"
        };
        var persistenciaSesion = new PersistenciaSesion();
        var clientProvider = new SupabaseClientProvider(supabaseConfig, persistenciaSesion);
        // Startup carries on even if the client fails to initialize; the connection monitor and
        // session logic below deal with an offline state.
        try { await clientProvider.InitializeAsync(); }
        catch { }
        var monitorConexion = new MonitorConexion(supabaseConfig.Url, supabaseConfig.AnonKey);
        var gestorSesion = new GestorSesion(clientProvider, monitorConexion);
        var authService = new AuthService(clientProvider);
        // The sync engine is shared by the repositories, the access layer and the cached loaders
        // below. It is only started after a successful login or a restored session.
        var motorSync = new MotorSync(clientProvider, authService, monitorConexion, gestorSesion, new BaseLocal());
        // Each registered handler is a static sync routine of a repository, so the engine can
        // process those tables before any repository instance exists.
        motorSync.Registrar(ClienteRepository.Sync);
        motorSync.Registrar(ProveedorRepository.Sync);
        motorSync.Registrar(DispositivoRepository.Sync);
        motorSync.Registrar(PiezaRepository.Sync);
        motorSync.Registrar(PiezaRepository.SyncMovimientos);
        motorSync.Registrar(PiezaOrdenRepository.Sync);
        motorSync.Registrar(EstadoHistorialRepository.Sync);
        motorSync.Registrar(FotoDispositivoRepository.Sync);
        motorSync.Registrar(AccesorioRepository.Sync);
        motorSync.Registrar(AccesorioVarianteRepository.Sync);
        motorSync.Registrar(VentaRepository.Sync);
        motorSync.Registrar(VentaRepository.SyncItems);
        motorSync.Registrar(CajaRepository.SyncSesiones);
        motorSync.Registrar(CajaRepository.SyncMovimientos);
        motorSync.Registrar(GastoRepository.Sync);
        motorSync.Registrar(IngresoManualRepository.Sync);
        motorSync.Registrar(CompraRepository.Sync);
        var accesoLocal = new AccesoLocal(motorSync, authService);
        var vigilante = new VigilanteLC(clientProvider, monitorConexion);
        // The first connectivity check is awaited before periodic monitoring starts and before the
        // session is restored, so EnLinea already holds a real value when the session is
        // validated.
        await monitorConexion.VerificarAsync();
        monitorConexion.Iniciar();
        gestorSesion.CargarGuardada();

        // Short-circuit: AsegurarVigenteAsync runs only when a saved session was loaded. The
        // result decides at the end whether the login screen is skipped.
        var sesionRestaurada = gestorSesion.HaySesion
            && await gestorSesion.AsegurarVigenteAsync();
        gestorSesion.Iniciar();

        var clienteRepository = new ClienteRepository(clientProvider, authService, motorSync);
        // Static hook that gives invoice data access to the same client repository instance used
        // by the rest of the UI.
        DatosFactura.Clientes = clienteRepository;

        var ordenGenerator = new OrdenGenerator();
        var dispositivoRepository = new DispositivoRepository(clientProvider, authService, ordenGenerator, accesoLocal);
        var estadoHistorialRepository = new EstadoHistorialRepository(clientProvider, authService, accesoLocal);
        var proveedorRepository = new ProveedorRepository(clientProvider, authService, accesoLocal);
        var codigoGenerator = new CodigoPelrivikGenerator();
        var piezaRepository = new PiezaRepository(clientProvider, authService, codigoGenerator, accesoLocal);
        var accesorioRepository = new AccesorioRepository(clientProvider, authService, codigoGenerator, accesoLocal);
        var compraRepository = new CompraRepository(clientProvider, authService);
        var passwordCardRepository = new PasswordCardRepository(clientProvider, authService);
        var secretoRpcRepository = new SecretoRpcRepository(clientProvider);
        var cajaRepository = new CajaRepository(clientProvider, authService, accesoLocal);
        var gastoRepository = new GastoRepository(clientProvider, authService, accesoLocal, cajaRepository);
        var ingresoManualRepository = new IngresoManualRepository(clientProvider, authService, accesoLocal, cajaRepository);
        var corteCajaRepository = new CorteCajaRepository(clientProvider, authService);
        var finanzasRepository = new FinanzasRepository(clientProvider, authService, accesoLocal);

        var usuarioRepository = new UsuarioRepository(clientProvider, authService, motorSync);

        var loginViewModel = new LoginViewModel(authService, usuarioRepository, monitorConexion);
        // First of several LoginSucceeded handlers. Sync starts here; the audit, license and
        // update handlers further down run after it, in the order they subscribed.
        loginViewModel.LoginSucceeded += (_, _) => motorSync.Iniciar();

        var clientesViewModel = new ClientesViewModel(clienteRepository);
        var credencialRepository = new CredencialRpcRepository(clientProvider, accesoLocal);
        var fotoDispositivoRepository = new FotoDispositivoRepository(clientProvider, authService, accesoLocal);
        var piezaOrdenRepository = new PiezaOrdenRepository(clientProvider, authService, piezaRepository, accesoLocal);
        var empresaRepository = new EmpresaRepository(clientProvider, authService, motorSync);
        var diagnosticoRepository = new DiagnosticoRepository(clientProvider, authService);

        var diagnosticoUsbViewModel = new DiagnosticoUsbViewModel(diagnosticoRepository, dispositivoRepository, clienteRepository, empresaRepository);

        // The factory builds a new detail view model each time it is called, so each opened device
        // gets its own state over the shared repositories.
        var dispositivosViewModel = new DispositivosViewModel(
            dispositivoRepository, clienteRepository, credencialRepository, usuarioRepository,
            () => new DispositivoDetalleViewModel(dispositivoRepository, clienteRepository, estadoHistorialRepository, piezaOrdenRepository, piezaRepository, fotoDispositivoRepository, credencialRepository, empresaRepository, cajaRepository));
        var proveedoresViewModel = new ProveedoresViewModel(proveedorRepository, compraRepository);
        var piezasViewModel = new PiezasViewModel(piezaRepository, proveedorRepository, cajaRepository);
        var accesoriosViewModel = new AccesoriosViewModel(accesorioRepository, cajaRepository, proveedorRepository);
        var insumoRepository = new InsumoRepository(clientProvider, authService);
        var comprasViewModel = new ComprasViewModel(compraRepository, proveedorRepository, piezaRepository, accesorioRepository, cajaRepository, insumoRepository);
        var clienteDetalleViewModel = new ClienteDetalleViewModel(dispositivoRepository, clienteRepository, cajaRepository, piezaOrdenRepository, empresaRepository);
        var passwordCardsViewModel = new PasswordCardsViewModel(passwordCardRepository, secretoRpcRepository, empresaRepository);
        var finanzasViewModel = new FinanzasViewModel(finanzasRepository, cajaRepository, gastoRepository, ingresoManualRepository, corteCajaRepository);
        var dashboardViewModel = new DashboardViewModel(dispositivoRepository, clienteRepository, finanzasRepository, cajaRepository, piezaRepository, authService);
        var insumosViewModel = new InsumosViewModel(insumoRepository, cajaRepository);
        RespaldoUi.Servicio = new ServicioRespaldo(authService, empresaRepository, clienteRepository,
            dispositivoRepository, proveedorRepository, piezaRepository, accesorioRepository, insumoRepository, compraRepository);
        var ventaRepository = new VentaRepository(clientProvider, authService, cajaRepository, accesoLocal);
        var accesorioVarianteRepository = new AccesorioVarianteRepository(clientProvider, authService, accesoLocal);
        var tiendaViewModel = new TiendaViewModel(accesorioRepository, accesorioVarianteRepository, piezaRepository, ventaRepository, clienteRepository, empresaRepository);
        var reportesViewModel = new ReportesViewModel(dispositivoRepository, finanzasRepository, clienteRepository, accesorioRepository, corteCajaRepository, empresaRepository);
        var usuariosViewModel = new UsuariosViewModel(usuarioRepository);
        var panelViewModel = new PanelViewModel(dispositivoRepository, finanzasRepository, clienteRepository, accesorioRepository, cajaRepository, empresaRepository);
        // Undo, device and remission dependencies are assigned as properties after construction
        // rather than through the constructor.
        tiendaViewModel.Deshacer = new DeshacerVentaRepository(ventaRepository, piezaRepository, clienteRepository, empresaRepository);
        var configuracionViewModel = new ConfiguracionViewModel(empresaRepository, usuarioRepository, authService);

        var auditoriaRepository = new AuditoriaRepository(clientProvider, authService);
        var auditoriaViewModel = new AuditoriaViewModel(auditoriaRepository, usuarioRepository);
        usuariosViewModel.Auditoria = auditoriaRepository;

        var notificacionesRepository = new NotificacionesRepository(clientProvider, authService);
        var escuchaDispositivos = new EscuchaDispositivos(clientProvider, gestorSesion, monitorConexion);
        var notificacionesViewModel = new NotificacionesViewModel(dispositivoRepository, piezaRepository, clienteRepository, notificacionesRepository, usuarioRepository, escuchaDispositivos);
        var busquedaGlobalViewModel = new BusquedaGlobalViewModel(clienteRepository, dispositivoRepository);

        var chatRepository = new ChatRepository(clientProvider, authService, usuarioRepository);
        var escuchaChat = new EscuchaChat(clientProvider, gestorSesion, monitorConexion);
        var chatViewModel = new ChatViewModel(chatRepository, escuchaChat);

        var remisionRepository = new RemisionRepository(
          clientProvider, authService, ventaRepository, accesorioRepository,
          accesorioVarianteRepository, piezaRepository);
        var remisionesViewModel = new RemisionesViewModel(
            remisionRepository, clienteRepository, accesorioRepository,
            accesorioVarianteRepository, piezaRepository, empresaRepository);
        var cuentasPorCobrarViewModel = new CuentasPorCobrarViewModel(clienteRepository, dispositivoRepository, ventaRepository, empresaRepository, remisionRepository);

        tiendaViewModel.Dispositivos = dispositivoRepository;
        tiendaViewModel.Remisiones = remisionRepository;

        // The keys are the section names used for navigation. NavegarA("DiagnosticoUsb") below
        // depends on the key spelled exactly the same.
        var secciones = new Dictionary<string, object>
        {
            ["CuentasPorCobrar"] = cuentasPorCobrarViewModel,
            ["Notificaciones"] = notificacionesViewModel,
            ["Chat"] = chatViewModel,
            ["Auditoria"] = auditoriaViewModel,
            ["Remisiones"] = remisionesViewModel,
            ["Configuracion"] = configuracionViewModel,
            ["Panel"] = panelViewModel,
            ["Usuarios"] = usuariosViewModel,
            ["DiagnosticoUsb"] = diagnosticoUsbViewModel,
            ["Reportes"] = reportesViewModel,
            ["Tienda"] = tiendaViewModel,
            ["Insumos"] = insumosViewModel
        };
        // Global USB scanner hook. A code that matches a client card opens that client in the main
        // window's view model and returns true. An unknown code returns false and nothing opens.
        EscanerUsb.Global = codigo =>
        {
            var cliente = clienteRepository.ObtenerPorTarjeta(codigo);
            if (cliente is null) return false;
            (System.Windows.Application.Current.MainWindow?.DataContext as MainWindowViewModel)?.AbrirCliente(cliente);
            return true;
        };

        // The three lambdas are loaders wrapped by the sync engine's cache under the keys
        // "permisos", "perfil" and "empresa". Each delegates to its inner async function and
        // caches the result under that key.
        var mainViewModel = new MainWindowViewModel(
            loginViewModel, clientesViewModel, dispositivosViewModel, proveedoresViewModel, piezasViewModel, accesoriosViewModel, comprasViewModel, clienteDetalleViewModel, passwordCardsViewModel, finanzasViewModel, dashboardViewModel, secciones,
            () => motorSync.ConCacheAsync("permisos", async () =>
            {
                var actual = await usuarioRepository.ObtenerActualAsync();
                // With no current user the permission set is null rather than empty.
                if (actual is null) return null;

                var permisos = await usuarioRepository.PermisosDeRolAsync(actual.Rol);
                // Full-access roles also get VER_AUDITORIA added on top of their role permissions.
                if (Permisos.EsAccesoTotal(actual.Rol))
                    permisos.Add("VER_AUDITORIA");

                return permisos;
            }),
            () => motorSync.ConCacheAsync<(string, string, string?)?>("perfil", async () =>
            {
                var usuario = await usuarioRepository.ObtenerActualAsync();
                var nombre = ((usuario?.Nombre + " " + usuario?.Apellido).Trim());
                if (nombre.Length == 0) nombre = (authService.CurrentEmail ?? "Usuario").Split('@')[0];
                // Without a user, the role label is an empty string and the photo URL is null.
                return (nombre, usuario is null ? string.Empty : UsuariosViewModel.EtiquetaRol(usuario.Rol), usuario is null ? null : usuarioRepository.FotoPerfilUrl(usuario));
            }),
            () => motorSync.ConCacheAsync("empresa", async () =>
            {
                var config = await empresaRepository.ObtenerConfigAsync();
                // A missing config or a blank company name yields null, so no logo download is
                // attempted.
                if (config is null || string.IsNullOrWhiteSpace(config.Nombre)) return ((string, byte[]?)?)null;
                var logo = ImagenHelper.APng(await empresaRepository.DescargarLogoAsync(config.LogoPath), 128, false);
                return ((string)config.Nombre, logo);
            }),
            busquedaGlobalViewModel);

        // The panel asks to go to finance by running the same command the main window uses.
        panelViewModel.IrAFinanzasSolicitado += (_, _) => mainViewModel.MostrarFinanzasCommand.Execute(null);
        AvisosAsignacion.AbrirOrden = orden => mainViewModel.AbrirOrden(orden);
        // Opening a diagnosis from a device detail loads the order into the shared USB diagnosis
        // view model, switches to that section, and restores and activates a minimized main
        // window.
        DispositivoDetalleViewModel.AbrirDiagnostico = orden =>
        {
            diagnosticoUsbViewModel.PrepararOrden(orden);
            mainViewModel.NavegarA("DiagnosticoUsb");
            var main = Current.MainWindow;
            if (main is not null)
            {
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Activate();
            }
        };

        // The audit write is fire-and-forget so login handling does not wait for it.
        loginViewModel.LoginSucceeded += (_, _) => _ =
            auditoriaRepository.RegistrarAsync("INICIO_SESION", "Inicio de sesión en PelriVik LC");

        // One logout handler is shared by the configuration screen and the main window. If changes
        // are still pending and the user does not answer Yes, nothing happens.
        EventHandler cerrarSesion = async (_, _) =>
        {
            if (motorSync.Pendientes > 0 &&
                System.Windows.MessageBox.Show(
                    $"Hay {motorSync.Pendientes} cambio(s) que aún no se suben al servidor del negocio.\n\n" +
                    "Se guardan en esta PC y se subirán la próxima vez que inicies sesión con esta misma cuenta " +
                    "y haya conexión con el servidor. ¿Cerrar sesión de todos modos?",
                    "PelriVik LC", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                return;

            // Offline, the server-side audit and sign-out are skipped. The local session is still
            // destroyed, so logout always works.
            if (monitorConexion.EnLinea)
            {
                // The audit record is written before SignOutAsync is called.
                await auditoriaRepository.RegistrarAsync("CIERRE_SESION", "Cierre de sesión en PelriVik LC");
                try { await authService.SignOutAsync(); } catch { }
            }
            persistenciaSesion.DestroySession();
            // Sync stops after the session is destroyed. Pending changes stay on this PC, as the
            // prompt tells the user.
            motorSync.Detener();
            loginViewModel.Password = string.Empty;
            mainViewModel.VolverALogin();
        };
        configuracionViewModel.CerrarSesionSolicitado += cerrarSesion;

        // Captured by RevisarLicenciaAsync. modoAvisado remembers the read-only mode already
        // announced, so the one-minute timer does not repeat the same popup.
        string? modoAvisado = null;
        // Guards re-entry. A modal MessageBox keeps pumping dispatcher messages, so timer ticks
        // can reach RevisarLicenciaAsync while the popup is open.
        bool mostrandoAvisoLicencia = false;

        void MostrarLicencia()
        {
            // The token delegate is read each time it is called, so the license window always gets
            // the current session's access token.
            LicenciaWindow.Mostrar(Current.MainWindow, supabaseConfig.Url,
                () => clientProvider.Client.Auth.CurrentSession?.AccessToken, null, false);
            // The license is re-checked after Mostrar returns, so the banner and write lock
            // reflect any change made there.
            _ = RevisarLicenciaAsync();
        }

        // Same lazy token delegate, used by the license client for its requests.
        Services.LicenciaCliente.Token = () => clientProvider.Client.Auth.CurrentSession?.AccessToken;
        usuariosViewModel.VerLicenciaSolicitado += (_, _) => MostrarLicencia();
        mainViewModel.VerLicenciaSolicitado += (_, _) => MostrarLicencia();
        configuracionViewModel.LicenciaSolicitada += (_, _) => MostrarLicencia();

        async Task RevisarLicenciaAsync()
        {
            var estado = await LicenciaCliente.ConsultarAsync(supabaseConfig.Url);
            // A missing response or an empty mode leaves the banner, the write lock and the
            // announced mode as they were.
            if (estado is null || string.IsNullOrEmpty(estado.Modo)) return;

            // The banner is cleared only for a writable, non-trial license; trial and read-only
            // states keep showing the message.
            mainViewModel.AvisoLicencia =
                estado.PermiteEscribir && !estado.EsPrueba ? null : estado.Mensaje;
            mainViewModel.AvisoLicenciaGrave = !estado.PermiteEscribir;
            // The local database refuses writes while this text is set; null lifts the lock.
            BaseLocal.BloqueoEscritura = estado.PermiteEscribir
                ? null : "Licencia en solo lectura: no se pueden guardar cambios. " + estado.Mensaje;
            Controls.Licencia.Estado.PuedeEscribir = estado.PermiteEscribir;

            if (estado.PermiteEscribir)
            {
                // Back in a writable mode, the memory is reset so a later switch to read-only is
                // announced again.
                modoAvisado = null;
                return;
            }
            // No popup when this mode was already announced, a popup is already open, or nobody is
            // logged in.
            if (modoAvisado == estado.Modo || mostrandoAvisoLicencia || !mainViewModel.SesionIniciada) return;

            modoAvisado = estado.Modo;
            mostrandoAvisoLicencia = true;
            try
            {
                var owner = Current.MainWindow;
                // The popup gets the main window as owner only when it is visible; otherwise it is
                // shown without an owner.
                var ver = (owner is not null && owner.IsVisible
                    ? System.Windows.MessageBox.Show(owner, estado.Mensaje + "\n\n¿Quieres ver la licencia ahora?", estado.Titulo,
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                    : System.Windows.MessageBox.Show(estado.Mensaje + "\n\n¿Quieres ver la licencia ahora?", estado.Titulo,
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning))
                    == System.Windows.MessageBoxResult.Yes;
                if (ver) MostrarLicencia();
            }
            finally { mostrandoAvisoLicencia = false; }
        }

        // Each new login clears the announced mode, so a read-only license is announced once per
        // login.
        loginViewModel.LoginSucceeded += async (_, _) =>
        {
            modoAvisado = null;
            await RevisarLicenciaAsync();
        };

        // Checks the license every minute, but only while a session is open.
        var timerLicencia = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timerLicencia.Tick += async (_, _) =>
        {
            if (mainViewModel.SesionIniciada) await RevisarLicenciaAsync();
        };
        timerLicencia.Start();

        mainViewModel.CerrarSesionSolicitado += cerrarSesion;
        // Session expiry is posted to the UI dispatcher. If the user is already on the login
        // screen it does nothing; otherwise it stops sync and returns to login with a 10-second
        // error toast.
        gestorSesion.SesionVencida += (_, _) =>
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!mainViewModel.SesionIniciada) return;
                motorSync.Detener();
                mainViewModel.VolverALogin();
                Toast.Mostrar("Tu sesión expiró. Inicia sesión de nuevo; los cambios guardados en esta PC se subirán después.", TipoToast.Error, 10);
            }));

        // The sync status view model reads the same engine that the repositories feed.
        mainViewModel.EstadoSync = new EstadoSyncViewModel(motorSync);
        mainViewModel.EnLinea = monitorConexion.EnLinea;
        // Connectivity changes are posted to the UI dispatcher before the bound EnLinea property
        // is updated.
        monitorConexion.CambioEstado += enLinea =>
            Current.Dispatcher.BeginInvoke(() => mainViewModel.EnLinea = enLinea);

        var ventana = new MainWindow { DataContext = mainViewModel };
        BandejaSistema.Iniciar(ventana);
        // The tray may hide the window only while a session is open, so the login screen cannot be
        // hidden.
        BandejaSistema.PuedeOcultar = () => mainViewModel.SesionIniciada;
        chatViewModel.VentanaActiva = () => BandejaSistema.VentanaAlFrente;
        chatViewModel.NombrePropio = () => mainViewModel.NombreUsuario;
        chatViewModel.MostrarSolicitado += (_, _) => BandejaSistema.MostrarVentana();
        // Alert rules for incoming chat messages. With the window in front and the chat view open,
        // nothing is shown. In front with another view open, a sound and a 6-second toast are
        // shown. Not in front, a sound, a tray notification that opens that sender's conversation,
        // and a flash are shown.
        chatViewModel.MensajeRecibido += (_, m) =>
        {
            if (BandejaSistema.VentanaAlFrente)
            {
                if (!chatViewModel.VistaActiva)
                {
                    SonidoAviso.Reproducir();
                    Toast.Mostrar($"{m.Nombre}: {m.Texto}", TipoToast.Info, 6.0);
                }
            }
            else
            {
                SonidoAviso.Reproducir();
                BandejaSistema.Avisar(m.Nombre, m.Texto, () => chatViewModel.AbrirConversacion(m.Correo));
                AvisosAsignacion.Parpadear();
            }
        };
        // Returning to the window while the chat view is active lets the chat view model run its
        // on-show logic.
        ventana.Activated += (_, _) =>
        {
            if (chatViewModel.VistaActiva) chatViewModel.AlMostrarse();
        };

        // versionAvisada keeps automatic checks from reopening the window for a version already
        // shown. revisandoActualizacion drops overlapping checks instead of queueing them.
        string? versionAvisada = null;
        bool revisandoActualizacion = false;

        async Task RevisarActualizacionAsync(bool manual)
        {
            if (revisandoActualizacion) return;
            revisandoActualizacion = true;
            try
            {
                var (estado, info) = await Actualizador.BuscarAsync();

                if (estado == EstadoActualizacion.Disponible && info is not null)
                {
                    var version = Actualizador.VersionNueva(info);
                    // Automatic checks skip a version already shown; a manual check always opens
                    // the window.
                    if (!manual && versionAvisada == version) return;
                    versionAvisada = version;
                    Views.ActualizacionWindow.Mostrar(Current.MainWindow, info);
                    return;
                }

                // When no update is available, automatic checks stay silent; only a manual check
                // reports the state.
                if (!manual) return;

                // Every state not listed, including any future one, gets the message about a copy
                // not installed with the installer.
                var mensaje = estado switch
                {
                    Services.EstadoActualizacion.AlDia =>
                        "Ya tienes la versión más reciente (" + Actualizador.VersionActual + ").",
                    Services.EstadoActualizacion.SinConexion =>
                        "No se pudo revisar si hay actualizaciones. Revisa tu conexión a internet.",
                    Services.EstadoActualizacion.SinPublicar =>
                        "Ya tienes la versión más reciente (" + Actualizador.VersionActual + "). Todavía no hay versiones nuevas publicadas.",
                    _ => "Esta copia no se instaló con el instalador de PelriVik LC, así que no puede actualizarse sola."
                };
                System.Windows.MessageBox.Show(Current.MainWindow, mensaje, "Actualizaciones",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { revisandoActualizacion = false; }
        }

        // After login and on the 6-hour timer the check is automatic; the configuration button
        // runs a manual check.
        loginViewModel.LoginSucceeded += async (_, _) => await RevisarActualizacionAsync(false);
        configuracionViewModel.BuscarActualizacionesSolicitado += async (_, _) => await RevisarActualizacionAsync(true);
        var timerActualizacion = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        timerActualizacion.Tick += async (_, _) =>
        {
            if (mainViewModel.SesionIniciada) await RevisarActualizacionAsync(false);
        };
        timerActualizacion.Start();

        // The window is shown before a restored session enters, so the checks below have a visible
        // owner window.
        ventana.Show();

        // With a still-valid saved session, sync starts and the login screen is skipped. Update
        // and license checks run without being awaited, as they would after a login.
        if (sesionRestaurada)
        {
            motorSync.Iniciar();
            mainViewModel.EntrarConSesionRestaurada();
            _ = RevisarActualizacionAsync(false);
            _ = RevisarLicenciaAsync();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Server shutdown runs on the thread pool so its continuations do not need the UI thread
        // blocked in Wait. After 5 seconds exit goes on whether or not it has finished.
        Task.Run(ArranqueLC.ApagarServidorAsync).Wait(TimeSpan.FromSeconds(5));
        base.OnExit(e);
    }
}

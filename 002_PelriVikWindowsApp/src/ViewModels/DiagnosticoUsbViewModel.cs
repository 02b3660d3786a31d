/*
 * Runs a software-only USB diagnosis of a phone over ADB and Fastboot and saves the result under a
 * chosen work order. The flow is: find the platform-tools, scan the connected devices, run the
 * selected tests on a background task, analyse the session, show it as rows, then store it as JSON
 * under an order and open a PDF report. IniciarAsync must run first: it finds the tools once,
 * starts USB change detection, scans, and loads the orders. _registroActual holds the last shown
 * result, and _guardado says whether it is already stored under the current order. A one-slot
 * semaphore keeps scans from overlapping, and the loads started by selection changes drop their
 * results if the selection moved while they were awaited.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Analisis;
using PelriVik.Diagnostico.Fastboot;
using PelriVik.Diagnostico.Herramientas;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Proveedores;
using PelriVik.Diagnostico.Procesos;
using PelriVik.Diagnostico.Registro;
using PelriVik.Diagnostico.Servicios;
using PelriVik.Diagnostico.Seguridad;
using PelriVik.Diagnostico.Usb;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Diagnóstico USB v2.</summary>
public sealed partial class DiagnosticoUsbViewModel : ObservableObject, IDisposable
{
    private readonly DiagnosticoRepository _repo;
    /// <summary>
    /// Work orders are Dispositivo records, so this repository lists the orders offered in Ordenes
    /// and gives the Id that a saved diagnosis points to.
    /// </summary>
    private readonly DispositivoRepository _ordenesRepo;
    private readonly ClienteRepository _clientesRepo;
    private readonly EmpresaRepository _empresa;
    /// <summary>
    /// Built on the first report and then reused for the life of the view model; later changes to
    /// the business settings are not reloaded.
    /// </summary>
    private DatosEmpresaDocumento? _datosEmpresaCache;
    /// <summary>
    /// Makes the tool lookup run only on the first IniciarAsync; after that, a new path is applied
    /// through GuardarRutaAsync.
    /// </summary>
    private bool _herramientasBuscadas;
    /// <summary>
    /// True between IniciarAsync and Detener; the USB change handler only rescans while this is
    /// set.
    /// </summary>
    private bool _activo;
    /// <summary>
    /// An order id asked for by PrepararOrden before Ordenes may have loaded; CargarOrdenesAsync
    /// selects it and then clears it.
    /// </summary>
    private long? _ordenPendiente;

    /// <summary>Órdenes recientes del negocio, para elegir a cuál equipo corresponde este diagnóstico.</summary>
    public ObservableCollection<OpcionOrden> Ordenes { get; } = new();

    [ObservableProperty] private OpcionOrden? _ordenSeleccionada;

    /// <summary>Si ya se eligió una orden. En ese caso el diagnóstico y su reporte PDF se guardan solos.</summary>
    public bool HayOrden => OrdenSeleccionada is not null;

    /// <summary>La orden elegida, o un aviso claro de que todavía no hay una.</summary>
    public string EquipoOrden => OrdenSeleccionada is not null
        ? "Orden " + OrdenSeleccionada.Etiqueta
        : "Sin orden elegida: puedes diagnosticar y después elegir la orden para guardar.";

    /// <summary>
    /// Switching orders marks the current result as unsaved so it can be stored again under the new
    /// order. It also empties the history and reloads it without awaiting; with a null order
    /// CargarHistorialAsync returns at once, so the list stays empty.
    /// </summary>
    partial void OnOrdenSeleccionadaChanged(OpcionOrden? value)
    {
        OnPropertyChanged(nameof(HayOrden));
        OnPropertyChanged(nameof(EquipoOrden));
        _guardado = false;
        Historial.Clear();
        _ = CargarHistorialAsync();
    }

    /// <summary>
    /// Goes through the change handler like any other selection, so the history empties and the
    /// result can no longer be saved until an order is chosen again.
    /// </summary>
    [RelayCommand]
    private void QuitarOrden()
    {
        OrdenSeleccionada = null;
    }

    public string Limitacion =>
        "Este diagnóstico usa solo comunicación ADB/Fastboot por software. No mide continuidad de pines, VBUS, CC1/CC2, D+/D-, resistencia ni cortos: para eso se necesita multímetro, medidor USB o equipo de laboratorio. Ningún resultado de este reporte es una medición eléctrica.";

    // ------------------------------------------------------------------
    // Comunicación (servicios del paquete compartido)
    // ------------------------------------------------------------------
    private readonly IRegistroTecnico _registro;
    /// <summary>
    /// The process runner is created by a field initializer, so it already exists when the
    /// constructor hands it to the ADB and Fastboot clients.
    /// </summary>
    private readonly IEjecutorProcesos _ejecutor = new EjecutorProcesos();
    private readonly ClienteAdb _adb;
    private readonly ClienteFastboot _fastboot;
    private readonly DetectorUsbWindows _usb = new DetectorUsbWindows();
    private readonly ServicioDispositivos _dispositivos;
    private readonly ProveedorDiagnosticoUsb _proveedor;
    /// <summary>
    /// One slot, taken with a zero wait in RefrescarAsync, so a refresh asked for while another
    /// runs is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _escaneando = new(1, 1);
    /// <summary>
    /// Exists only while EjecutarAsync runs; Cancelar and Dispose cancel it, and EjecutarAsync's
    /// finally disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    private SesionDiagnostico? _sesion;
    /// <summary>
    /// The record built from the last shown result; saving and report generation both work from it.
    /// </summary>
    private RegistroDiagnostico? _registroActual;
    /// <summary>
    /// USB entries from the latest scan, kept so AnalizarSinPruebas can build a session without
    /// scanning again.
    /// </summary>
    private IReadOnlyList<DispositivoUsb> _ultimoUsb = [];
    private bool _guardado;

    // --- Herramientas ---
    [ObservableProperty] private string _rutaPlatformTools = string.Empty;
    [ObservableProperty] private string _estadoHerramientas = "Buscando ADB…";
    [ObservableProperty] private bool _herramientasListas;
    [ObservableProperty] private string? _problemaHerramientas;

    /// <summary>
    /// PuedeEjecutar is computed, so each of its inputs has to raise its change by hand; Ejecutando
    /// and Seleccionado do the same in their handlers.
    /// </summary>
    partial void OnHerramientasListasChanged(bool value)
    {
        OnPropertyChanged(nameof(PuedeEjecutar));
    }

    // --- Dispositivo y acciones ---
    public ObservableCollection<DispositivoConectado> Dispositivos { get; } = new();
    [ObservableProperty] private DispositivoConectado? _seleccionado;
    [ObservableProperty] private string _modoTexto = "Sin comunicación";
    [ObservableProperty] private string _modoTipo = "Neutral";
    [ObservableProperty] private string _modoGlifo = "\uE7BA";
    [ObservableProperty] private string _estadoDispositivo = "Conecta el teléfono con un cable de datos.";
    [ObservableProperty] private string? _indicacion;
    public ObservableCollection<Dato> Informacion { get; } = new();
    public ObservableCollection<Dato> VariablesFastboot { get; } = new();
    public ObservableCollection<FilaDriver> Drivers { get; } = new();
    public ObservableCollection<string> Eventos { get; } = new();
    [ObservableProperty] private bool _ejecutando;
    [ObservableProperty] private double _progreso;
    [ObservableProperty] private bool _probarComunicacion = true;
    [ObservableProperty] private bool _probarTransferencia = true;
    [ObservableProperty] private bool _probarEstabilidad = true;
    /// <summary>
    /// Either a number of seconds as text or the word "Personalizada"; DuracionElegida turns it
    /// into a TimeSpan.
    /// </summary>
    [ObservableProperty] private string _duracion = "30";
    /// <summary>
    /// Only read when Duracion is "Personalizada".
    /// </summary>
    [ObservableProperty] private string _duracionPersonalizada = "120";
    [ObservableProperty] private string _mensajeProgreso = string.Empty;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _mensaje;

    /// <summary>
    /// EsPersonalizada is derived from Duracion and needs this notice to update.
    /// </summary>
    partial void OnDuracionChanged(string value)
    {
        OnPropertyChanged(nameof(EsPersonalizada));
    }

    partial void OnEjecutandoChanged(bool value)
    {
        OnPropertyChanged(nameof(PuedeEjecutar));
    }

    // --- Resultado ---
    [ObservableProperty] private bool _hayResultado;
    [ObservableProperty] private EtiquetaNivel _nivelGeneralFila = new("Informativo", string.Empty);
    [ObservableProperty] private string _resumen = string.Empty;
    [ObservableProperty] private string _textoComunicacion = "No realizada";
    [ObservableProperty] private string _textoTransferencia = "No realizada";
    [ObservableProperty] private string _textoEstabilidad = "No realizada";
    public ObservableCollection<FilaHallazgo> Hallazgos { get; } = new();

    // --- Historial ---
    public ObservableCollection<FilaHistorial> Historial { get; } = new();

    /// <summary>
    /// Builds the whole communication stack from scratch; only the repositories come from outside.
    /// </summary>
    public DiagnosticoUsbViewModel(
        DiagnosticoRepository repo,
        DispositivoRepository ordenes,
        ClienteRepository clientes,
        EmpresaRepository empresa)
    {
        _repo = repo;
        _ordenesRepo = ordenes;
        _clientesRepo = clientes;
        _empresa = empresa;

        // The technical log is written under the user's local application data folder.
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvaNix", "diagnostico");
        _registro = new RegistroTecnico(carpeta);
        _adb = new ClienteAdb(_ejecutor, _registro);
        _fastboot = new ClienteFastboot(_ejecutor, _registro);
        // The device service merges the Windows USB list with the ADB and Fastboot clients for
        // scans; the provider uses the same clients to run the tests, so both share one tool path
        // and one log.
        _dispositivos = new ServicioDispositivos(_usb, _adb, _fastboot);
        _proveedor = new ProveedorDiagnosticoUsb(_adb, _fastboot, _usb);

        // Cambio may be raised off the UI thread, so the work is posted to the WPF dispatcher; if
        // there is no Application, the event is dropped. The event is always logged, but a rescan
        // only happens while active and not running a test, because EjecutarAsync rescans itself
        // when it ends.
        _usb.Cambio += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            AgregarEvento("Cambio en las conexiones USB");
            if (_activo && !Ejecutando) await RefrescarAsync();
        });

        // Only the saved path is loaded here; the tools are not looked up until IniciarAsync.
        RutaPlatformTools = ConfiguracionLocal.RutaPlatformTools;
    }

    // ------------------------------------------------------------------
    // Ciclo de vida
    // ------------------------------------------------------------------
    public async Task IniciarAsync()
    {
        // Repeated calls do nothing until Detener clears the flag.
        if (_activo) return;
        _activo = true;
        if (!_herramientasBuscadas)
        {
            _herramientasBuscadas = true;
            await LocalizarHerramientasAsync();
        }
        // Detection starts before the first scan so no change is missed between the two.
        _usb.Iniciar();
        await RefrescarAsync();

        // Las últimas órdenes del negocio, para guardar el diagnóstico en una de ellas.
        // Y el historial de la orden que ya está elegida, que fue la del equipo desde donde se abrió.
        await CargarOrdenesAsync();
    }

    /// <summary>
    /// Stops the USB-driven rescans only; a running diagnosis is not cancelled here.
    /// </summary>
    public void Detener()
    {
        _activo = false;
        _usb.Detener();
    }

    /// <summary>Llamado por la ventana cuando el diagnóstico se abrió desde un equipo de la cola.</summary>
    public void PrepararOrden(Dispositivo orden)
    {
        // The id is kept in case the orders are not loaded yet; if they are, the match is selected
        // right away.
        _ordenPendiente = orden.Id;
        var encontrada = Ordenes.FirstOrDefault(o => o.Orden.Id == orden.Id);
        if (encontrada is not null) OrdenSeleccionada = encontrada;
    }

    /// <summary>
    /// Lists every order and client, skips clients without an Id, and offers the 300 most recent
    /// non-deleted orders, sorted by FechaIngreso compared as ordinal text. A duplicate client Id
    /// makes ToDictionary throw; that, like any other failure, is only logged by exception type.
    /// </summary>
    private async Task CargarOrdenesAsync()
    {
        try
        {
            var ordenes = await _ordenesRepo.ListarAsync();
            var clientes = (await _clientesRepo.ListarAsync())
                .Where(c => c.Id is not null)
                .ToDictionary(c => c.Id!.Value);

            // Se recuerda a cuál equipo corresponde, antes de reemplazar la lista.
            var idActual = _ordenPendiente ?? OrdenSeleccionada?.Orden.Id;
            Ordenes.Clear();

            foreach (var orden in ordenes.Where(o => o.DeletedAt is null)
                .OrderByDescending(o => o.FechaIngreso, StringComparer.Ordinal).Take(300))
            {
                Ordenes.Add(new OpcionOrden(orden, clientes.GetValueOrDefault(orden.ClienteId)));
            }

            if (idActual is not null)
            {
                // The list holds new OpcionOrden objects, so the selection is matched again by id.
                // If the order is not among the 300 shown, the previous object stays selected.
                OrdenSeleccionada = Ordenes.FirstOrDefault(o => o.Orden.Id == idActual.Value) ?? OrdenSeleccionada;
            }
            // Cleared even when no match was found, so a pending request is tried only once.
            _ordenPendiente = null;
        }
        catch (Exception ex)
        {
            _registro.Registrar("error_ordenes", new Dictionary<string, object?> { ["tipo"] = ex.GetType().Name });
        }
    }

    /// <summary>
    /// Cancels a running diagnosis and releases the USB detector; the token source itself is
    /// disposed by EjecutarAsync.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _usb.Dispose();
    }

    // ------------------------------------------------------------------
    // Herramientas
    // ------------------------------------------------------------------
    private async Task LocalizarHerramientasAsync()
    {
        var localizador = new LocalizadorPlatformTools(_ejecutor);
        var resultado = await localizador.LocalizarAsync(RutaPlatformTools);

        // ADB gets a path only when the locator reports it ready. Fastboot takes whatever was
        // found, which may be nothing, and the provider keeps the full result for later sessions.
        _adb.Ruta = resultado.AdbListo ? resultado.Adb : null;
        _fastboot.Ruta = resultado.Fastboot;
        _proveedor.Herramientas = resultado;

        // Readiness depends on ADB alone: with Fastboot missing, the tests can still run and the
        // status says "no encontrado".
        HerramientasListas = resultado.AdbListo;
        ProblemaHerramientas = resultado.Problema;
        EstadoHerramientas = resultado.AdbListo
            ? $"ADB {resultado.VersionAdb} · Fastboot {resultado.VersionFastboot ?? "no encontrado"} · {resultado.Origen}"
            : "ADB no disponible";
    }

    [RelayCommand]
    private async Task ElegirCarpetaAsync()
    {
        var dialogo = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Carpeta platform-tools (con adb.exe)",
        };
        // Cancelling the dialog leaves both the path and the tools untouched.
        if (dialogo.ShowDialog() != true) return;
        RutaPlatformTools = dialogo.FolderName;
        await GuardarRutaAsync();
    }

    [RelayCommand]
    private async Task GuardarRutaAsync()
    {
        // The path is saved before the lookup and rescan because the scan has to use the clients
        // configured by the new lookup.
        ConfiguracionLocal.RutaPlatformTools = RutaPlatformTools;
        await LocalizarHerramientasAsync();
        await RefrescarAsync();
    }

    [RelayCommand]
    private void DescargarPlatformTools()
    {
        // The page only opens after the user confirms.
        if (System.Windows.MessageBox.Show(
                "Se abrirá la página oficial de Google para descargar «SDK Platform-Tools for Windows». " +
                "Descomprímelo y elige la carpeta platform-tools aquí. ¿Abrir la página?",
                "Platform-Tools", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information)
            == System.Windows.MessageBoxResult.Yes)
        {
            Compartir.Abrir("https://developer.android.com/tools/releases/platform-tools");
        }
    }

    [RelayCommand]
    private void AbrirDrivers()
    {
        if (System.Windows.MessageBox.Show(
                "Se abrirá la página oficial con los drivers USB de los fabricantes (Samsung, Motorola, etc.) " +
                "y el Google USB Driver. PelriVik no instala drivers por su cuenta. ¿Abrir la página?",
                "Drivers USB", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information)
            == System.Windows.MessageBoxResult.Yes)
        {
            Compartir.Abrir("https://developer.android.com/studio/run/oem-usb");
        }
    }

    [RelayCommand]
    private void AbrirAdministradorDispositivos()
    {
        try
        {
            // Opened through the shell; any failure becomes a message in Error instead of an
            // exception.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("devmgmt.msc") { UseShellExecute = true });
        }
        catch
        {
            Error = "No se pudo abrir el Administrador de dispositivos.";
        }
    }

    // ------------------------------------------------------------------
    // Escaneo
    // ------------------------------------------------------------------
    [RelayCommand]
    private async Task RefrescarAsync()
    {
        // Returns false at once when a scan holds the slot, so this call ends silently.
        if (!await _escaneando.WaitAsync(0)) return;
        try
        {
            // Remembers the selected key, because the list is rebuilt with new objects.
            string? anterior = Seleccionado?.Clave;
            ServicioDispositivos.Escaneo esc;
            try
            {
                esc = await _dispositivos.EscanearAsync();
                _ultimoUsb = esc.Usb;

                Dispositivos.Clear();
                foreach (var d in esc.Dispositivos) Dispositivos.Add(d);
                OnPropertyChanged(nameof(VariosDispositivos));

                // Restores the earlier device by Clave, or else takes the first one. A changed
                // value runs OnSeleccionadoChanged, which shows the mode and reads the device
                // details.
                Seleccionado = Dispositivos.FirstOrDefault(d => d.Clave == anterior) ?? Dispositivos.FirstOrDefault();

                // With no device the change handler may not run, for example when it was already
                // null, so the empty state is shown here.
                if (Seleccionado is null) MostrarModo(null);
                ActualizarDrivers(esc);
            }
            catch (Exception ex)
            {
                Error = "No se pudo revisar las conexiones USB: " + ex.Message;
                // The finally still releases the semaphore after this return.
                return;
            }
        }
        finally
        {
            _escaneando.Release();
        }
    }

    /// <summary>
    /// Maps the device mode to a text, a style key and a glyph. ADB counts as full access only in
    /// the Dispositivo state; any other ADB state shows "ADB (sin acceso)" as a warning. A null
    /// device falls to the last arm.
    /// </summary>
    private void MostrarModo(DispositivoConectado? d)
    {
        (ModoTexto, ModoTipo, ModoGlifo) = d?.Modo switch
        {
            ModoConexion.Adb => d.EstadoAdb == EstadoAdb.Dispositivo
                ? ("ADB", "Success", "\uE73E")
                : ("ADB (sin acceso)", "Warning", "\uE7BA"),
            ModoConexion.Fastboot => ("Fastboot", "Purple", "\uE72E"),
            ModoConexion.SoloUsb => ("Solo USB", "Warning", "\uE7BA"),
            _ => ("Sin comunicación", "Error", "\uE711"),
        };

        // Without a device, the hint depends on whether ADB is configured; with one, VID and PID
        // are added only when the VID is known.
        EstadoDispositivo = d is null
            ? (HerramientasListas ? "Conecta el teléfono con un cable de datos y desbloquéalo." : "Primero configura ADB (Herramientas).")
            : d.Etiqueta + " · " + d.EstadoTexto + (d.Vid is null ? string.Empty : " · VID " + d.Vid + " / PID " + d.Pid);

        Indicacion = d is null ? null : ServicioDispositivos.Indicacion(d);
    }

    /// <summary>Al elegir un dispositivo, leer su fabricante, modelo y versión de Android.</summary>
    partial void OnSeleccionadoChanged(DispositivoConectado? value)
    {
        OnPropertyChanged(nameof(PuedeEjecutar));
        MostrarModo(value);
        Informacion.Clear();
        VariablesFastboot.Clear();
        // Started without awaiting; the lists were emptied just before, so they stay empty if
        // nothing can be read.
        _ = LeerInformacionAsync(value);
    }

    private async Task LeerInformacionAsync(DispositivoConectado? d)
    {
        // A device without a serial cannot be queried, so nothing is read.
        if (d?.Serial is not { } serial) return;
        try
        {
            // Only authorized ADB devices and Fastboot devices are read; Solo USB and unauthorized
            // ADB devices show no details.
            if (d.Modo == ModoConexion.Adb && d.EstadoAdb == EstadoAdb.Dispositivo)
            {
                var info = await new ServicioInfo(_adb).LeerAsync(serial);
                // If the user picked another device during the await, the data is dropped so it
                // does not land under the wrong device.
                if (Seleccionado?.Clave != d.Clave) return;
                foreach (var dato in info.ComoLista()) Informacion.Add(dato);
            }
            else if (d.Modo == ModoConexion.Fastboot)
            {
                var info = await _fastboot.LeerVariablesAsync(serial);
                if (Seleccionado?.Clave != d.Clave) return;
                foreach (var dato in info.ComoLista()) VariablesFastboot.Add(dato);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the details lists stay empty.
            _registro.Registrar("error_info", new Dictionary<string, object?>
            {
                ["tipo"] = ex.GetType().Name,
                ["mensaje"] = ex.Message,
            });
        }
    }

    /// <summary>
    /// Not an observable property, so RefrescarAsync raises its change after rebuilding the list.
    /// </summary>
    public bool VariosDispositivos => Dispositivos.Count > 1;

    /// <summary>Lo que Windows ve conectado por USB, con la interfaz y el driver de cada dispositivo.</summary>
    private void ActualizarDrivers(ServicioDispositivos.Escaneo esc)
    {
        Drivers.Clear();
        foreach (var u in esc.Usb)
        {
            // vacio is true when a scanned device in ADB mode has this entry's serial, compared
            // without case; the row then says "ADB (confirmado)" whatever interface Windows
            // reports.
            bool vacio = esc.Dispositivos.Any(d => d.Modo == ModoConexion.Adb && string.Equals(d.Serial, u.Serial, StringComparison.OrdinalIgnoreCase));
            string estado = vacio ? "ADB (confirmado)" : u.Interfaz switch
            {
                TipoInterfaz.Adb => "ADB",
                TipoInterfaz.Fastboot => "Fastboot (bootloader)",
                TipoInterfaz.Mtp => "MTP (archivos)",
                _ => "Sin interfaz ADB/Fastboot",
            };

            Drivers.Add(new FilaDriver(
                u.Nombre,
                "VID " + u.Vid + " · PID " + u.Pid,
                estado,
                string.IsNullOrWhiteSpace(u.Driver) ? "No disponible" : u.Driver,
                u.TieneProblemaDriver ? u.Estado ?? "Error de driver" : "Funcionando",
                u.TieneProblemaDriver));
        }
    }

    private void AgregarEvento(string texto)
    {
        // Newest first, capped at 30 lines: the 31st entry drops the oldest one.
        Eventos.Insert(0, $"{DateTime.Now:HH:mm:ss}  {texto}");
        while (Eventos.Count > 30) Eventos.RemoveAt(Eventos.Count - 1);
    }

    // ------------------------------------------------------------------
    // Diagnóstico
    // ------------------------------------------------------------------
    public bool EsPersonalizada => Duracion == "Personalizada";

    /// <summary>
    /// All three conditions must hold: not running, a device selected, and ADB ready.
    /// </summary>
    public bool PuedeEjecutar => !Ejecutando && Seleccionado is not null && HerramientasListas;

    /// <summary>
    /// Custom durations are clamped to 5–1800 seconds, and text that does not parse falls back to
    /// 30. For example, "Personalizada" with "3000" gives 1800 s, "2" gives 5 s, and "abc" gives 30
    /// s.
    /// </summary>
    private TimeSpan DuracionElegida()
    {
        string? texto = Duracion == "Personalizada" ? DuracionPersonalizada : Duracion;
        return int.TryParse(texto, out int s) ? TimeSpan.FromSeconds(Math.Clamp(s, 5, 1800)) : TimeSpan.FromSeconds(30);
    }

    [RelayCommand]
    private async Task EjecutarAsync()
    {
        // The device is captured once, so a rescan during the run cannot change which device is
        // tested.
        var d = Seleccionado;
        if (d is null || Ejecutando) return;

        Error = null;
        Mensaje = null;
        Ejecutando = true;
        Progreso = 0;
        // A fresh token source for each run, so an earlier Cancelar cannot affect this one.
        _cts = new CancellationTokenSource();

        var opciones = new OpcionesDiagnostico(
            ProbarComunicacion, ProbarTransferencia, ProbarEstabilidad,
            DuracionElegida(), 10, 4_194_304);

        // Created on the UI thread, Progress<T> posts each report back to that thread, so the
        // bound properties are set there.
        var avance = new Progress<PelriVik.Diagnostico.Modelos.Progreso>(p =>
        {
            Progreso = p.Porcentaje;
            MensajeProgreso = p.Mensaje;
        });

        try
        {
            // Task.Run keeps any synchronous work of the provider off the UI thread; after the
            // await, the analysis and the display run back on the UI thread.
            _sesion = await Task.Run(() => _proveedor.EjecutarAsync(d, opciones, avance, _cts.Token));
            MostrarResultado(_sesion, _proveedor.Analizar(_sesion));
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves the previous result and its saved state as they were.
            MensajeProgreso = "Diagnóstico cancelado.";
        }
        catch (ComandoNoPermitidoException ex)
        {
            // This message is shown as it stands and is not logged.
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            _registro.Registrar("error_diagnostico", new Dictionary<string, object?>
            {
                ["tipo"] = ex.GetType().Name,
                ["mensaje"] = ex.Message,
            });
            Error = "El diagnóstico se interrumpió: " + ex.Message;
        }
        finally
        {
            // Rescans after every outcome, because the USB change handler skips rescans while
            // Ejecutando is true.
            Ejecutando = false;
            _cts.Dispose();
            _cts = null;
            await RefrescarAsync();
        }
    }

    [RelayCommand]
    private void Cancelar() => _cts?.Cancel();

    [RelayCommand]
    private void AnalizarSinPruebas()
    {
        // Builds a session with all test results null from the current selection and the last
        // scan, so the analysis works only from tools, device and USB data; the selection may be
        // null.
        _sesion = new SesionDiagnostico(_proveedor.Herramientas, Seleccionado, _ultimoUsb,
            null, null, null, null, null);
        MostrarResultado(_sesion, _proveedor.Analizar(_sesion));
    }

    private void MostrarResultado(SesionDiagnostico s, ResultadoDiagnostico r)
    {
        // Replaces the earlier record and marks it unsaved, so the new result can be stored even
        // if the earlier one was.
        _registroActual = RegistroDiagnostico.Crear(s, r);
        _guardado = false;

        // The level's enum name is the style key, and NivelTexto gives the text shown.
        NivelGeneralFila = new EtiquetaNivel(r.NivelGeneral.ToString(), ReporteDiagnostico.NivelTexto(r.NivelGeneral));
        Resumen = r.Resumen;

        Hallazgos.Clear();
        foreach (var h in r.Hallazgos)
        {
            Hallazgos.Add(new FilaHallazgo(
                h.Nivel.ToString(), ReporteDiagnostico.NivelTexto(h.Nivel),
                h.Titulo, h.Detalle,
                string.Join(Environment.NewLine, h.PosiblesCausas.Select(c => "•  " + c))));
        }

        TextoComunicacion = s.Comunicacion is null ? "No realizada"
            : $"{s.Comunicacion.Exitosos} de {s.Comunicacion.Intentos} respuestas · latencia {s.Comunicacion.LatenciaPromedioMs:0} ms (máx. {s.Comunicacion.LatenciaMaximaMs:0} ms)";
        // Bytes are shown in MiB with at most one decimal; for example, 1572864 bytes shows "1.5
        // MB". An incomplete transfer shows its error instead of figures.
        TextoTransferencia = s.Transferencia is null ? "No realizada"
            : s.Transferencia.Completada
                ? $"{s.Transferencia.Bytes / 1048576d:0.#} MB · {(s.Transferencia.HashCoincide ? "íntegra (SHA-256)" : "con diferencias")} · ↑ {s.Transferencia.VelocidadSubidaMBs:0.0} MB/s · ↓ {s.Transferencia.VelocidadBajadaMBs:0.0} MB/s"
                : "No completada: " + s.Transferencia.Error;
        TextoEstabilidad = s.Estabilidad is null ? "No realizada"
            : $"{s.Estabilidad.Duracion.TotalSeconds:0} s · {s.Estabilidad.Muestras} consultas · {s.Estabilidad.Desconexiones} desconexiones · {s.Estabilidad.Reconexiones} reconexiones · {s.Estabilidad.Errores} errores{(s.Estabilidad.Cancelada ? " (cancelada)" : string.Empty)}";

        HayResultado = true;
        MensajeProgreso = "Diagnóstico terminado. Guárdalo en la orden o genera el reporte.";
    }

    [RelayCommand]
    private async Task GuardarAsync() => await GuardarInternoAsync(avisar: true);

    private async Task<bool> GuardarInternoAsync(bool avisar)
    {
        // Returns true only when the record is already stored or gets stored now. The _guardado
        // check keeps repeated saves of one result from adding duplicate rows.
        if (_registroActual is null) return false;
        if (_guardado) return true;

        var orden = OrdenSeleccionada?.Orden;
        if (orden is null)
        {
            if (avisar) Error = "Elige la orden del equipo (arriba a la izquierda) para guardar el diagnóstico en ella.";
            return false;
        }

        // An order without a positive Id is refused, and this error is shown even when avisar is
        // false.
        if (orden.Id is not { } ordenId || ordenId <= 0)
        {
            Error = "La orden aún no se sube al servidor. Espera a que se sincronice e intenta de nuevo.";
            return false;
        }

        try
        {
            // Stores the level and summary as separate columns next to the full record as JSON,
            // with the name of the current user.
            await _repo.GuardarAsync(new DiagnosticoDispositivo
            {
                DispositivoId = ordenId,
                Tipo = _registroActual.Tipo,
                Nivel = _registroActual.Resultado.NivelGeneral.ToString(),
                Resumen = _registroActual.Resultado.Resumen,
                Datos = _registroActual.ToJson(),
                UsuarioNombre = Sesion.NombreUsuario,
            });
            _guardado = true;
            if (avisar) Mensaje = "Diagnóstico guardado en la orden.";
            // Reloads the history so the new row shows up under the order.
            await CargarHistorialAsync();
            return true;
        }
        catch (Exception ex)
        {
            // FaltaTabla decides which of the two messages is shown.
            Error = DiagnosticoRepository.FaltaTabla(ex)
                ? "El servidor del negocio no pudo guardar el diagnóstico."
                : "No se pudo guardar el diagnóstico: " + Errores.Amigable(ex);
            return false;
        }
    }

    [RelayCommand]
    private async Task GenerarReporteAsync()
    {
        if (_registroActual is null) return;
        // The save result is ignored: the report opens even without an order or when saving fails.
        await GuardarInternoAsync(avisar: false);
        await AbrirReporteAsync(_registroActual, Sesion.NombreUsuario);
    }

    [RelayCommand]
    private async Task VerReporteGuardadoAsync(FilaHistorial? fila)
    {
        if (fila is null) return;
        // Rebuilds the record from the JSON stored with the row; unreadable data stops here with a
        // message.
        var r = RegistroDiagnostico.DesdeJson(fila.Diagnostico.Datos);
        if (r is null) { Error = "No se pudo leer ese diagnóstico."; return; }
        await AbrirReporteAsync(r, fila.Diagnostico.UsuarioNombre);
    }

    /// <summary>
    /// The report takes its order and client from the current selection, and builds the file on a
    /// background thread before opening it.
    /// </summary>
    private async Task AbrirReporteAsync(RegistroDiagnostico r, string? tecnico)
    {
        try
        {
            var empresa = await DatosEmpresaAsync();
            var orden = OrdenSeleccionada;
            var ruta = await Task.Run(() => ReporteDiagnostico.Generar(r, orden?.Orden, orden?.Cliente, empresa, tecnico));
            Compartir.Abrir(ruta);
        }
        catch (Exception ex) { Error = "No se pudo generar el reporte: " + ex.Message; }
    }

    private async Task<DatosEmpresaDocumento> DatosEmpresaAsync()
    {
        // Served from the cache after the first call.
        if (_datosEmpresaCache is not null) return _datosEmpresaCache;
        var config = await _empresa.ObtenerConfigAsync();
        byte[]? logo = null;
        try
        {
            // Any failure while fetching or converting the logo leaves the report without a logo.
            var png = await _empresa.DescargarLogoAsync(config?.LogoPath);
            logo = ImagenHelper.APng(png, 300, false);
        }
        catch { /* sin logo */ }

        // Missing settings fall back to fixed defaults; the later arguments are passed as they
        // stand.
        _datosEmpresaCache = new DatosEmpresaDocumento(
            config?.Nombre ?? "PelriVik", config?.Moneda ?? "MXN",
            config?.ImpuestoNombre ?? string.Empty, config?.ImpuestoPorcentaje ?? string.Empty,
            config?.PreciosIncluyenImpuesto ?? false, config?.PoliticaGarantia ?? string.Empty, logo,
            Array.Empty<RedSocialNegocio>(), true, "", "80mm", true, true, "");
        return _datosEmpresaCache;
    }

    private async Task CargarHistorialAsync()
    {
        // Only orders with a positive Id have a history to load.
        if (OrdenSeleccionada?.Orden.Id is not { } id || id <= 0) return;
        try
        {
            var diagnosticos = await _repo.ListarPorDispositivoAsync(id);
            // Dropped if the order changed during the await, so one order's rows never show under
            // another.
            if (OrdenSeleccionada?.Orden.Id != id) return;
            Historial.Clear();
            foreach (var d in diagnosticos)
            {
                // Dates are read with the invariant culture as UTC and shown in local time; a date
                // that does not parse shows empty.
                string fecha = DateTime.TryParse(d.CreatedAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt) ? dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : string.Empty;
                // An unknown level name is shown as Informativo.
                var nivel = Enum.TryParse<NivelHallazgo>(d.Nivel, out var n) ? n : NivelHallazgo.Informativo;
                Historial.Add(new FilaHistorial(d, fecha, nivel.ToString(), ReporteDiagnostico.NivelTexto(nivel), d.Resumen, d.UsuarioNombre ?? string.Empty));
            }
        }
        catch { /* sin historial */ }
    }
}

using System.Text.Json.Nodes;
using PelriVik.Core;
using PelriVik.Core.Auth;
using PelriVik.Core.Config;
using PelriVik.Core.Offline;
using PelriVik.Core.Realtime;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;
using Xunit;

namespace PelriVik.Tests;

/// <summary>
/// Core armado como lo arma App.OnStartup, contra un servidor LC en proceso (127.0.0.1, puerto
/// libre, carpeta nueva: la prueba gratis) ya configurado y con la sesión del propietario
/// abierta y el motor de sincronización andando, como tras el inicio de sesión.
/// </summary>
public sealed class NucleoEnProceso : IAsyncLifetime
{
    /// <summary>
    /// Core guarda su base local y sus cachés en LocalApplicationData, y los contadores de
    /// códigos en ApplicationData, sin ofrecer otra carpeta; en Linux .NET las toma de
    /// XDG_DATA_HOME y XDG_CONFIG_HOME (si existen), que aquí apuntan a una carpeta temporal.
    /// </summary>
    private static readonly string Raiz = Path.Combine(Path.GetTempPath(), "pelrivik_core_" + Guid.NewGuid().ToString("N"));

    static NucleoEnProceso()
    {
        Directory.CreateDirectory(Raiz);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Raiz);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Raiz);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Raiz, true); } catch (IOException) { }
        };
    }

    /// <summary>El servidor LC, que las pruebas apagan y vuelven a encender.</summary>
    public ServidorEnProceso Servidor { get; } = new();

    public SupabaseClientProvider Proveedor { get; private set; } = null!;
    public AuthService Auth { get; private set; } = null!;
    public MonitorConexion Monitor { get; private set; } = null!;
    public GestorSesion Sesion { get; private set; } = null!;
    public MotorSync Motor { get; private set; } = null!;
    public AccesoLocal Local { get; private set; } = null!;
    public VigilanteLC Vigilante { get; private set; } = null!;
    public ClienteRepository Clientes { get; private set; } = null!;
    public DispositivoRepository Dispositivos { get; private set; } = null!;
    public EstadoHistorialRepository Historial { get; private set; } = null!;
    public ProveedorRepository Proveedores { get; private set; } = null!;
    public PiezaRepository Piezas { get; private set; } = null!;
    public PiezaOrdenRepository PiezasOrden { get; private set; } = null!;
    public AccesorioRepository Accesorios { get; private set; } = null!;
    public AccesorioVarianteRepository Variantes { get; private set; } = null!;
    public CompraRepository Compras { get; private set; } = null!;
    public PasswordCardRepository Tarjetas { get; private set; } = null!;
    public SecretoRpcRepository Secretos { get; private set; } = null!;
    public CajaRepository Caja { get; private set; } = null!;
    public GastoRepository Gastos { get; private set; } = null!;
    public FinanzasRepository Finanzas { get; private set; } = null!;
    public UsuarioRepository Usuarios { get; private set; } = null!;
    public EmpresaRepository Empresa { get; private set; } = null!;
    public FotoDispositivoRepository Fotos { get; private set; } = null!;
    public InsumoRepository Insumos { get; private set; } = null!;
    public VentaRepository Ventas { get; private set; } = null!;
    public DeshacerVentaRepository Deshacer { get; private set; } = null!;
    public AuditoriaRepository Auditoria { get; private set; } = null!;
    public ChatRepository Chat { get; private set; } = null!;
    public EscuchaChat EscuchaChat { get; private set; } = null!;
    public RemisionRepository Remisiones { get; private set; } = null!;
    public ServicioRespaldo Respaldo { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Servidor.InitializeAsync();
        (await Servidor.Configurar()).EnsureSuccessStatusCode();

        var config = new SupabaseConfig { Url = Servidor.Url, AnonKey = "pelrivik-lc" };
        Proveedor = new SupabaseClientProvider(config, new PersistenciaSesion());
        await Proveedor.InitializeAsync();
        Monitor = new MonitorConexion(config.Url, config.AnonKey);
        Sesion = new GestorSesion(Proveedor, Monitor);
        Auth = new AuthService(Proveedor);
        Motor = new MotorSync(Proveedor, Auth, Monitor, Sesion, new BaseLocal());
        foreach (var tabla in new ITablaSync[]
                 {
                     ClienteRepository.Sync, ProveedorRepository.Sync, DispositivoRepository.Sync, PiezaRepository.Sync,
                     PiezaRepository.SyncMovimientos, PiezaOrdenRepository.Sync, EstadoHistorialRepository.Sync,
                     FotoDispositivoRepository.Sync, AccesorioRepository.Sync, AccesorioVarianteRepository.Sync,
                     VentaRepository.Sync, VentaRepository.SyncItems, CajaRepository.SyncSesiones,
                     CajaRepository.SyncMovimientos, GastoRepository.Sync, IngresoManualRepository.Sync, CompraRepository.Sync
                 })
        {
            Motor.Registrar(tabla);
        }
        Local = new AccesoLocal(Motor, Auth);
        Vigilante = new VigilanteLC(Proveedor, Monitor);
        await Monitor.VerificarAsync();
        Monitor.Iniciar();
        Sesion.CargarGuardada();
        Sesion.Iniciar();

        Clientes = new ClienteRepository(Proveedor, Auth, Motor);
        Dispositivos = new DispositivoRepository(Proveedor, Auth, new OrdenGenerator(), Local);
        Historial = new EstadoHistorialRepository(Proveedor, Auth, Local);
        Proveedores = new ProveedorRepository(Proveedor, Auth, Local);
        var codigos = new CodigoPelrivikGenerator();
        Piezas = new PiezaRepository(Proveedor, Auth, codigos, Local);
        Accesorios = new AccesorioRepository(Proveedor, Auth, codigos, Local);
        Compras = new CompraRepository(Proveedor, Auth);
        Tarjetas = new PasswordCardRepository(Proveedor, Auth);
        Secretos = new SecretoRpcRepository(Proveedor);
        Caja = new CajaRepository(Proveedor, Auth, Local);
        Gastos = new GastoRepository(Proveedor, Auth, Local, Caja);
        Finanzas = new FinanzasRepository(Proveedor, Auth, Local);
        Usuarios = new UsuarioRepository(Proveedor, Auth, Motor);
        Fotos = new FotoDispositivoRepository(Proveedor, Auth, Local);
        PiezasOrden = new PiezaOrdenRepository(Proveedor, Auth, Piezas, Local);
        Empresa = new EmpresaRepository(Proveedor, Auth, Motor);
        Insumos = new InsumoRepository(Proveedor, Auth);
        Respaldo = new ServicioRespaldo(Auth, Empresa, Clientes, Dispositivos, Proveedores, Piezas, Accesorios, Insumos, Compras);
        Ventas = new VentaRepository(Proveedor, Auth, Caja, Local);
        Variantes = new AccesorioVarianteRepository(Proveedor, Auth, Local);
        Deshacer = new DeshacerVentaRepository(Ventas, Piezas, Clientes, Empresa);
        Auditoria = new AuditoriaRepository(Proveedor, Auth);
        Chat = new ChatRepository(Proveedor, Auth, Usuarios);
        EscuchaChat = new EscuchaChat(Proveedor, Sesion, Monitor);
        Remisiones = new RemisionRepository(Proveedor, Auth, Ventas, Accesorios, Variantes, Piezas);

        await Auth.SignInWithEmailAsync(ServidorEnProceso.Correo, ServidorEnProceso.Contrasena);
        Motor.Iniciar();
    }

    public async Task DisposeAsync()
    {
        // La vuelta en curso termina antes de cerrar la base, y sin sesión no se vuelve a abrir.
        await Motor.SincronizarAsync();
        if (Auth.CurrentUid is not null)
        {
            try { await Auth.SignOutAsync(); } catch { }
        }
        Motor.Detener();
        Sesion.Dispose();
        Monitor.Dispose();
        Vigilante.Dispose();
        await Servidor.DisposeAsync();
    }

    /// <summary>
    /// Una petición directa al servidor, con la sesión abierta si la hay: lo que escribe otra PC
    /// del negocio, o lo que se lee para ver lo que quedó guardado sin pasar por Core.
    /// </summary>
    public async Task<string> PedirAsync(HttpMethod metodo, string ruta, JsonNode? cuerpo = null)
    {
        var r = await Servidor.Enviar(metodo, ruta, Proveedor.Client.Auth.CurrentSession?.AccessToken, cuerpo);
        return await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    public async Task<JsonArray> FilasAsync(string tabla, string consulta) =>
        (JsonArray)JsonNode.Parse(await PedirAsync(HttpMethod.Get, $"/rest/v1/{tabla}?{consulta}"))!;

    public async Task<JsonObject> FilaAsync(string tabla, string consulta) =>
        (JsonObject)Assert.Single(await FilasAsync(tabla, consulta))!;
}

[CollectionDefinition(Nombre)]
public sealed class ColeccionNucleo : ICollectionFixture<NucleoEnProceso>
{
    /// <summary>
    /// Las pruebas de Core corren una tras otra: VigilanteLC.Actual y el bloqueo de escritura de
    /// BaseLocal son de todo el proceso.
    /// </summary>
    public const string Nombre = "Nucleo";
}

using System.Globalization;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Supabase;
using Supabase.Gotrue;
using Supabase.Postgrest;
using PelriVik.Core.Auth;
using PelriVik.Core.Realtime;

namespace PelriVik.Core.Offline;

/// Sincronización offline-first. Los repositorios escriben primero en SQLite y registran
/// la operación en la cola; este motor empuja la cola al servidor y descarga los datos de
/// forma incremental, así toda la app sigue funcionando sin conexión.
public sealed partial class MotorSync : IDisposable
{
    private static readonly TimeSpan IntervaloCiclo = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan PrimeraDescargaMaxima = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan Fresco = TimeSpan.FromSeconds(20);

    /// Consultas de descarga en paralelo por vuelta.
    private const int DescargasSimultaneas = 6;

    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly MonitorConexion _monitor;
    private readonly GestorSesion _sesion;
    private readonly Dictionary<string, ITablaSync> _tablas = new();
    private readonly List<Func<Task>> _tareasEnLinea = new();

    /// Protege `_cicloEnCurso`, `_otraVuelta` y `_completoPedido`.
    private readonly object _lockCiclo = new();
    private Task? _cicloEnCurso;
    private bool _otraVuelta;
    private bool _completoPedido;

    private CancellationTokenSource? _cts;

    /// Indica si la empresa de la sesión ya se confirmó con el servidor.
    private bool _empresaConfirmada;

    public MotorSync(SupabaseClientProvider provider, AuthService auth, MonitorConexion monitor,
        GestorSesion sesion, BaseLocal db)
    {
        _client = provider.Client;
        _auth = auth;
        _monitor = monitor;
        _sesion = sesion;
        Base = db;
    }

    /// Base local del usuario en curso; los repositorios trabajan contra ella.
    public BaseLocal Base { get; }

    public bool EnLinea => _monitor.EnLinea;
    public int Pendientes { get; private set; }
    public int ConError { get; private set; }
    public bool Sincronizando { get; private set; }
    public DateTime? UltimaSincronizacion { get; private set; }
    public string? UltimoError { get; private set; }

    /// Notifica el avance del motor a la interfaz (conexión, cola, ciclos).
    public event EventHandler? EstadoCambiado;

    /// Una tabla acaba de descargar datos nuevos: las pantallas la recargan si están
    /// abiertas y no tienen trabajo propio pendiente.
    public event EventHandler<string>? DatosDescargados;

    /// Registra una tabla para el ciclo periódico de descarga offline-first.
    public void Registrar(ITablaSync tabla) => _tablas[tabla.Tabla] = tabla;

    /// Registra una tarea que solo se ejecuta con conexión en cada vuelta.
    public void RegistrarTareaEnLinea(Func<Task> tarea) => _tareasEnLinea.Add(tarea);

    /// Abre la base local del usuario actual si no es la que está abierta.
    public bool AsegurarBase()
    {
        var uid = _auth.CurrentUid;
        if (string.IsNullOrEmpty(uid)) return false;
        if (Base.UsuarioAbierto != uid)
        {
            Base.Abrir(uid);
            ActualizarContadores();
        }
        return true;
    }

    public void Iniciar()
    {
        // This is reset on each start, so the company is confirmed again with the server after a
        // new login.
        _empresaConfirmada = false;
        AsegurarBase();
        Notificar();
        // The base is opened and the UI notified even if the motor was already running. Only the
        // subscriptions and the loop are guarded.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _monitor.CambioEstado += AlCambiarConexion;

        // Los cambios avisados por el servidor disparan una sincronización.
        if (VigilanteLC.Actual is { } vigilante)
        {
            vigilante.Cambios += AlCambiarServidor;
            vigilante.Iniciar();
        }

        _ = BucleAsync(_cts.Token);
    }

    private void AlCambiarServidor(IReadOnlyCollection<string> tablas)
    {
        if (tablas.Any(_tablas.ContainsKey)) _ = SincronizarAsync();
    }

    public void Detener()
    {
        if (_cts != null && VigilanteLC.Actual is { } vigilante)
        {
            vigilante.Cambios -= AlCambiarServidor;
            vigilante.Detener();
        }
        _monitor.CambioEstado -= AlCambiarConexion;
        _cts?.Cancel();
        _cts = null;
        Base.Cerrar();
        Pendientes = 0;
        ConError = 0;
        Notificar();
    }

    public void Dispose() => Detener();

    private void AlCambiarConexion(bool enLinea)
    {
        Notificar();
        if (enLinea) _ = SincronizarAsync();
    }

    private async Task BucleAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await SincronizarAsync().ConfigureAwait(false);
            try { await Task.Delay(IntervaloCiclo, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// Lanza una vuelta de sincronización o, si ya hay una en curso, pide otra al terminar,
    /// para que nunca corran dos ciclos a la vez.
    public Task SincronizarAsync(bool completo = false)
    {
        lock (_lockCiclo)
        {
            // Only one cycle runs at a time. A call during a running cycle marks one more pass and
            // returns the same task.
            if (_cicloEnCurso is { IsCompleted: false })
            {
                _otraVuelta = true;

                // Un pedido de descarga completa se acumula para la próxima vuelta.
                _completoPedido |= completo;
                return _cicloEnCurso;
            }
            _completoPedido = completo;
            // Task.Run keeps the caller's thread (for example the UI) from running the first part
            // of the pass.
            _cicloEnCurso = Task.Run(EjecutarVueltasAsync);
            return _cicloEnCurso;
        }
    }

    private async Task EjecutarVueltasAsync()
    {
        while (true)
        {
            bool forzarCompleto;
            lock (_lockCiclo)
            {
                // The flags are read and cleared under the lock. A request that arrives after this
                // point sets _otraVuelta again and gets its own pass.
                forzarCompleto = _completoPedido;
                _completoPedido = false;
                _otraVuelta = false;
            }
            await UnaVueltaAsync(forzarCompleto).ConfigureAwait(false);
            // Si entró otro pedido durante la vuelta, se ejecuta una más.
            lock (_lockCiclo)
            {
                // The exit is decided under the same lock SincronizarAsync uses, so a request
                // cannot be lost between the check and the loop ending.
                if (!_otraVuelta) break;
            }
        }
    }

    private async Task UnaVueltaAsync(bool forzarCompleto)
    {
        // Without a user or a connection the pass only refreshes the UI state. The queue stays
        // untouched.
        if (!AsegurarBase() || !_monitor.EnLinea)
        {
            Notificar();
            return;
        }

        // Con la red recuperada, una sesión vencida falla toda la sincronización con
        // JWT expired y nada baja ni se sube; renovarla antes lo evita.
        if (!await _sesion.AsegurarVigenteAsync().ConfigureAwait(false) || !_monitor.EnLinea)
        {
            Notificar();
            return;
        }

        Sincronizando = true;
        Notificar();
        try
        {
            // La empresa de la sesión se confirma con el servidor una vez por inicio.
            if (!_empresaConfirmada)
            {
                var confirmada = await ObtenerEmpresaIdAsync().ConfigureAwait(false);
                // The confirmation is retried on later passes only while the server returned no
                // company.
                _empresaConfirmada = confirmada != null;
            }

            // Queued changes are uploaded before downloading, so the server already holds them
            // when tables come back down.
            await SubirPendientesAsync().ConfigureAwait(false);
            await CorrerTareasEnLineaAsync().ConfigureAwait(false);

            // Descarga las tablas en paralelo con un límite de consultas simultáneas.
            Exception? errorRed = null;
            string? errorDescarga = null;
            using var limite = new SemaphoreSlim(DescargasSimultaneas);
            // Each download still waits its turn, so at most 6 queries run against the server at
            // once.
            await Task.WhenAll(_tablas.Values.Select(async tabla =>
            {
                await limite.WaitAsync().ConfigureAwait(false);
                try { await DescargarAsync(tabla, forzarCompleto).ConfigureAwait(false); }
                catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex)) { errorRed ??= ex; }
                catch (Exception ex) { errorDescarga ??= DescribirError(ex); }
                finally { limite.Release(); }
            })).ConfigureAwait(false);
            // The network error is rethrown with its original stack, so the catch below marks the
            // connection offline and the pass does not count as successful.
            if (errorRed != null) ExceptionDispatchInfo.Throw(errorRed);

            // Local time is used, matching the DateTime.Now comparison against Fresco in
            // RefrescarAsync.
            UltimaSincronizacion = DateTime.Now;
            UltimoError = errorDescarga;
        }
        catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
        {
            _monitor.ReportarFalloDeRed();
        }
        catch (Exception ex)
        {
            UltimoError = DescribirError(ex);
        }
        finally
        {
            Sincronizando = false;
            ActualizarContadores();
            Notificar();
        }
    }

    private async Task SubirPendientesAsync()
    {
        var subidas = new HashSet<string>();
        try
        {
            await SubirColaAsync(subidas).ConfigureAwait(false);
            await SubirMovimientosStockAsync(subidas).ConfigureAwait(false);
        }
        finally
        {
            ActualizarContadores();
            // Tables that uploaded something are announced even if a later upload step failed,
            // because the finally always runs.
            foreach (var tabla in subidas) DatosDescargados?.Invoke(this, tabla);
        }
    }

    private async Task CorrerTareasEnLineaAsync()
    {
        foreach (var tarea in _tareasEnLinea)
        {
            try { await tarea().ConfigureAwait(false); }
            catch (Exception ex) when (!MonitorConexion.EsErrorDeRed(ex))
            {
                UltimoError = DescribirError(ex);
            }
        }
    }

    private async Task DescargarAsync(ITablaSync tabla, bool forzarCompleto)
    {
        var hito = Base.Leer("completo:" + tabla.Tabla);

        // Descarga completa si se pidió, si no hay cursor o si venció el intervalo completo.
        bool completo = forzarCompleto
            || Base.Leer("cursor:" + tabla.Tabla) == null
            || !DateTime.TryParse(hito, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var cuando)
            || (DateTime.UtcNow - cuando.ToUniversalTime()) > tabla.IntervaloCompleto;

        var n = await tabla.DescargarAsync(_client, Base, completo).ConfigureAwait(false);
        if (n > 0) DatosDescargados?.Invoke(this, tabla.Tabla);
    }

    /// Sincroniza bajo demanda y espera a que termine la vuelta o a que pase el tiempo
    /// indicado; la espera no cancela la sincronización.
    public async Task RefrescarAsync(TimeSpan espera)
    {
        if (!AsegurarBase() || !_monitor.EnLinea) return;

        // Si alguna tabla no tuvo aún su primera descarga completa, se espera más.
        bool falta = _tablas.Keys.Any(t => Base.Leer("completo:" + t) == null);
        // The call is skipped when data is fresh: every table has had its full download, nothing
        // is pending, and the last pass ended less than 20 s ago.
        if (!falta && Pendientes == 0 && UltimaSincronizacion is { } ultima
                   && DateTime.Now - ultima < Fresco)
        {
            return;
        }

        // WhenAny only limits the wait. The sync keeps running in the background after the delay
        // wins.
        await Task.WhenAny(SincronizarAsync(), Task.Delay(falta ? PrimeraDescargaMaxima : espera))
            .ConfigureAwait(false);
    }

    /// Actualiza el estado tras escribir en local y, con conexión, intenta subir el cambio
    /// esperando como mucho el tiempo indicado.
    public async Task NotificarCambioLocalAsync(TimeSpan espera)
    {
        ActualizarContadores();
        Notificar();
        if (!_monitor.EnLinea) return;

        await Task.WhenAny(SincronizarAsync(), Task.Delay(espera)).ConfigureAwait(false);
    }

    /// Empresa de la sesión actual: del servidor si hay conexión, y la guardada en la base
    /// local si no la hay.
    public async Task<string?> ObtenerEmpresaIdAsync()
    {
        AsegurarBase();

        if (_monitor.EnLinea)
        {
            try
            {
                var empresa = await _auth.ObtenerEmpresaIdActualAsync().ConfigureAwait(false);
                if (!string.IsNullOrEmpty(empresa))
                {
                    // The company is stored locally so that offline calls return the last known
                    // value.
                    Base.Escribir("empresa_id", empresa);
                    return empresa;
                }
            }
            catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
            {
                _monitor.ReportarFalloDeRed();
            }
        }

        return Base.Leer("empresa_id");
    }

    /// Ejecuta una consulta remota guardando el resultado, o recuperado de caché sin conexión.
    public async Task<T> ConCacheAsync<T>(string clave, Func<Task<T>> remoto)
    {
        AsegurarBase();

        if (_monitor.EnLinea)
        {
            try
            {
                var resultado = await remoto().ConfigureAwait(false);
                // The cache is written only on success. A failing online call that is not a
                // network error propagates instead of falling back to the cache.
                Base.Escribir("cache:" + clave, JsonConvert.SerializeObject(resultado));
                return resultado;
            }
            catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
            {
                _monitor.ReportarFalloDeRed();
            }
        }

        var guardado = Base.Leer("cache:" + clave);
        if (guardado == null)
        {
            throw new InvalidOperationException("Sin conexión y sin datos guardados en esta PC.");
        }
        // The stored value is deserialized with the same Newtonsoft settings it was serialized
        // with.
        return JsonConvert.DeserializeObject<T>(guardado)!;
    }

    private void ActualizarContadores()
    {
        var cola = Base.ContarCola();
        Pendientes = cola.Pendientes;
        ConError = cola.ConError;
    }

    private void Notificar() => EstadoCambiado?.Invoke(this, EventArgs.Empty);

    /// Mensaje de un error; para Postgrest, el contenido de la respuesta si lo hay.
    private static string DescribirError(Exception ex)
    {
        if (ex is Supabase.Postgrest.Exceptions.PostgrestException pe
            && !string.IsNullOrWhiteSpace(pe.Content))
        {
            return pe.Content;
        }
        return ex.Message;
    }
}

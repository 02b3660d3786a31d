/*
 * Tracks whether the server is reachable by combining the OS's network-availability flag with a
 * GET to the auth health endpoint. Any response counts as reachable, whatever its status code.
 * Checks run one at a time, and CambioEstado fires only when the state actually flips. Iniciar
 * hooks the OS network-change events and starts a polling loop whose delay depends on the current
 * state. Dispose unhooks those events and stops the loop. EsErrorDeRed lets other code decide
 * whether a failure should be reported through ReportarFalloDeRed.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using Supabase.Gotrue.Exceptions;
using Supabase.Postgrest.Exceptions;

namespace PelriVik.Core.Offline;

/// Determina si hay conexión verificando contra el servidor, no solo comprobando si existe
/// una interfaz de red. El endpoint health del GoTrue responde sin sesión de usuario.
public sealed class MonitorConexion : IDisposable
{
    private static readonly TimeSpan IntervaloEnLinea = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan IntervaloSinConexion = TimeSpan.FromSeconds(10);

    private readonly string _urlSalud;
    private readonly string _anonKey;
    /// <summary>
    /// After six seconds an unresponsive server throws, and ResponderSaludAsync turns that into
    /// offline.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private readonly SemaphoreSlim _verificando = new(1, 1);
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Starts as true, so the app is treated as online until the first check. Establecer then
    /// raises an event only if the state changes.
    /// </summary>
    public bool EnLinea { get; private set; } = true;

    public MonitorConexion(string supabaseUrl, string anonKey)
    {
        _urlSalud = supabaseUrl.TrimEnd('/') + "/auth/v1/health";
        _anonKey = anonKey;
    }

    public event Action<bool>? CambioEstado;

    public async Task<bool> VerificarAsync()
    {
        // Event handlers, polling and ReportarFalloDeRed can all call this at once. Callers queue
        // here, and each one runs its own full check.
        await _verificando.WaitAsync().ConfigureAwait(false);
        try
        {
            // When the OS reports no network, the health request is skipped entirely.
            var en = NetworkInterface.GetIsNetworkAvailable() && await ResponderSaludAsync().ConfigureAwait(false);
            Establecer(en);
            return en;
        }
        finally { _verificando.Release(); }
    }

    private async Task<bool> ResponderSaludAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _urlSalud);
            req.Headers.Add("apikey", _anonKey);
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            // The status code is never inspected: a 500 still means online. Only an exception,
            // including the timeout, yields false.
            return true;
        }
        catch { return false; }
    }

    /// Una operación falló por red: marcar offline al instante y volver a comprobar.
    public void ReportarFalloDeRed()
    {
        // Marks the state offline at once, before the background recheck, so the state can flip
        // back moments later.
        Establecer(false);
        _ = VerificarAsync();
    }

    private void Establecer(bool enLinea)
    {
        // Repeated checks with the same result raise nothing.
        if (EnLinea == enLinea) return;
        EnLinea = enLinea;
        CambioEstado?.Invoke(enLinea);
    }

    /// Detecta red caída al instante y sondea para recuperar la conectividad sin esperar
    /// a la próxima sincronización.
    public void Iniciar()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        NetworkChange.NetworkAvailabilityChanged += AlCambiarRed;
        NetworkChange.NetworkAddressChanged += AlCambiarDireccion;
        _ = SondearAsync(_cts.Token);
    }

    private void AlCambiarRed(object? sender, NetworkAvailabilityEventArgs e) => _ = VerificarAsync();
    private void AlCambiarDireccion(object? sender, EventArgs e) => _ = VerificarAsync();

    private async Task SondearAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay is re-read on every pass: 45 s while online and 10 s while offline, so a
            // recovery is noticed within about ten seconds.
            try { await Task.Delay(EnLinea ? IntervaloEnLinea : IntervaloSinConexion, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            await VerificarAsync().ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= AlCambiarRed;
        NetworkChange.NetworkAddressChanged -= AlCambiarDireccion;
        _cts?.Cancel();
        _http.Dispose();
    }

    public static bool EsErrorDeRed(Exception ex)
    {
        // Walks the InnerException chain, so a socket or timeout error wrapped inside another
        // exception still counts as a network error.
        for (var actual = ex; actual != null; actual = actual.InnerException)
        {
            if (actual is HttpRequestException or System.Net.Sockets.SocketException
                or TaskCanceledException or TimeoutException)
            {
                return true;
            }
            if (actual is GotrueException ge && ge.Reason == Supabase.Gotrue.Exceptions.FailureHint.Reason.Offline)
            {
                return true;
            }
            if (actual is PostgrestException pe && pe.StatusCode == 0)
            {
                return true;
            }
        }
        return false;
    }
}

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Realtime;

/// <summary>
/// El servidor LC no tiene canal en vivo: lleva un contador de versión por tabla que sube con
/// cada escritura (<c>GET /lc/v1/versiones</c>). El vigilante lo sondea y avisa qué tablas
/// cambiaron desde la lectura anterior. Lo comparten el motor de sincronización y las escuchas:
/// cada quien llama a Iniciar y a Detener, y el sondeo corre mientras alguien lo use.
/// </summary>
public sealed class VigilanteLC : IDisposable
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(3);

    private readonly SupabaseClientProvider _provider;
    private readonly MonitorConexion _monitor;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private readonly object _lock = new();
    private Dictionary<string, long>? _vistas;
    private CancellationTokenSource? _cts;
    private int _usos;

    public VigilanteLC(SupabaseClientProvider provider, MonitorConexion monitor)
    {
        _provider = provider;
        _monitor = monitor;
        Actual = this;
    }

    /// <summary>El último vigilante creado; el motor lo toma de aquí.</summary>
    public static VigilanteLC? Actual { get; private set; }

    /// <summary>Los nombres de las tablas que cambiaron. Llega fuera del hilo de la interfaz.</summary>
    public event Action<IReadOnlyCollection<string>>? Cambios;

    public void Iniciar()
    {
        lock (_lock)
        {
            if (_usos++ > 0) return;
            _cts = new CancellationTokenSource();
            _ = SondearAsync(_cts.Token);
        }
    }

    public void Detener()
    {
        lock (_lock)
        {
            if (_usos == 0 || --_usos > 0) return;
            _cts?.Cancel();
            _cts = null;
            // Al volver a empezar, la primera lectura solo vuelve a tomar la foto.
            _vistas = null;
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _http.Dispose();
    }

    private async Task SondearAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await RevisarAsync().ConfigureAwait(false);
            try { await Task.Delay(Intervalo, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Lee los contadores y avisa de las tablas cuyo número cambió o que aparecieron. La primera
    /// lectura solo toma la foto. Sin conexión o sin sesión no se pregunta.
    /// </summary>
    private async Task RevisarAsync()
    {
        var token = _provider.Client.Auth.CurrentSession?.AccessToken;
        if (!_monitor.EnLinea || string.IsNullOrEmpty(token)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _provider.Url.TrimEnd('/') + "/lc/v1/versiones");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return;
            var actuales = JsonSerializer.Deserialize<Dictionary<string, long>>(
                await resp.Content.ReadAsStringAsync().ConfigureAwait(false)) ?? new();

            var previas = _vistas;
            _vistas = actuales;
            if (previas is null) return;
            var cambiadas = actuales.Where(t => !previas.TryGetValue(t.Key, out var v) || v != t.Value)
                .Select(t => t.Key).ToList();
            if (cambiadas.Count > 0) Cambios?.Invoke(cambiadas);
        }
        catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
        {
            _monitor.ReportarFalloDeRed();
        }
    }
}

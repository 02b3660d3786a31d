using System.Text.Json;

namespace PelriVik.Core.Offline;

/// Mantiene viva la sesión de Supabase al renovar el token de acceso cuando le queda poco
/// tiempo.
public sealed class GestorSesion : IDisposable
{
    /// <summary>
    /// The token is renewed once it has 5 minutes or less left. A token that expires in 4 minutes
    /// is refreshed; one that expires in 6 minutes is kept.
    /// </summary>
    private static readonly TimeSpan Margen = TimeSpan.FromMinutes(5);

    private readonly Supabase.Client _client;
    private readonly MonitorConexion _monitor;
    private CancellationTokenSource? _cts;

    /// Limita la renovación del token a una a la vez.
    private readonly SemaphoreSlim _renovando = new(1, 1);

    public GestorSesion(SupabaseClientProvider provider, MonitorConexion monitor)
    {
        _client = provider.Client;
        _monitor = monitor;
    }

    public event EventHandler? SesionVencida;

    public bool HaySesion
        => !string.IsNullOrEmpty(_client.Auth.CurrentSession?.User?.Id);

    /// Carga la sesión guardada sin esperar al arranque de red.
    public void CargarGuardada()
    {
        try { _client.Auth.LoadSession(); }
        catch { }
    }

    /// Devuelve true si hay una sesión válida y vigente tras intentar renovarla.
    public async Task<bool> AsegurarVigenteAsync()
    {
        await _renovando.WaitAsync().ConfigureAwait(false);
        try
        {
            var sesion = _client.Auth.CurrentSession;
            // A session with no user counts as no session, so there is nothing to renew.
            if (sesion is null or { User: null }) return false;

            // Sin conexión no se puede renovar: vale mientras no haya vencido.
            if (!_monitor.EnLinea) return VenceEn(sesion) > DateTime.UtcNow;

            // The local clock is compared with the exp claim, so a skewed system clock moves the
            // moment of renewal.
            if (VenceEn(sesion) - DateTime.UtcNow > Margen) return true;
            await _client.Auth.RefreshSession().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
        {
            // A network failure is not treated as a rejected session. The event is not raised, and
            // the connection is marked offline instead.
            _monitor.ReportarFalloDeRed();
            return false;
        }
        catch
        {
            // El servidor rechazó la renovación: la sesión ya no es válida.
            SesionVencida?.Invoke(this, EventArgs.Empty);
            return false;
        }
        finally { _renovando.Release(); }
    }

    /// Sondea cada minuto mientras haya sesión, para casos que no lanzan evento.
    public void Iniciar()
    {
        // Calling this a second time does nothing, so the subscription and the loop are never
        // duplicated.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _monitor.CambioEstado += AlCambiarConexion;
        // The loop is not awaited. It ends only when Detener cancels the token.
        CicloAsync(_cts.Token);
    }

    public void Detener()
    {
        _monitor.CambioEstado -= AlCambiarConexion;
        _cts?.Cancel();
        _cts = null;
    }

    private void AlCambiarConexion(bool enLinea)
    {
        // Coming back online renews the session right away instead of waiting for the next loop
        // pass. The semaphore keeps this from overlapping with the loop.
        if (enLinea) _ = AsegurarVigenteAsync();
    }

    private async Task CicloAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (HaySesion) await AsegurarVigenteAsync().ConfigureAwait(false);
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose() => Detener();

    /// Vencimiento del access token según el claim `exp` del JWT.
    public static DateTime VenceEn(Supabase.Gotrue.Session sesion)
    {
        try
        {
            var partes = sesion.AccessToken?.Split('.');
            if (partes is { Length: 3 })
            {
                // The JWT payload is base64url. It is mapped to standard base64 characters before
                // decoding.
                var payload = partes[1].Replace('-', '+').Replace('_', '/');
                // The padding brings the length up to a multiple of 4. For example, 10 characters
                // get 2 '=' and become 12; 12 characters get none.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
                if (doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var segundos))
                {
                    // exp is in Unix seconds. The value is returned as UTC to match the
                    // DateTime.UtcNow comparisons.
                    return DateTimeOffset.FromUnixTimeSeconds(segundos).UtcDateTime;
                }
            }
        }
        catch { }

        // Desconocido: se considera vencido para forzar la renovación.
        return DateTime.MinValue;
    }
}

using PelriVik.Core.Config;
using Supabase;
using Supabase.Gotrue.Interfaces;

namespace PelriVik.Core;

/// <summary>
/// Fabrica el cliente de Supabase a partir de la configuración resuelta. Windows y
/// Android usan la misma librería, por eso toda la casa comparte este punto.
/// </summary>
/// <remarks>
/// AutoRefreshToken está desactivado porque con él la renovación del token
/// callaba los errores del servidor en estos clientes y una caída parcial del servidor
/// tumbaba la sesión. Con eso desactivado los errores reales del servidor se ven.
/// </remarks>
public sealed class SupabaseClientProvider
{
    public Client Client { get; }

    public string Url { get; }

    /// <param name="persistencia">Dónde se guarda el token entre
    /// reinicios de la app. Es opcional: los llamantes pueden seguir creándolo como antes,
    /// sin nada, y entonces la sesión sigue en memoria y aguanta caídas de red pero no
    /// reinicios.</param>
    public SupabaseClientProvider(SupabaseConfig config, IGotrueSessionPersistence<Supabase.Gotrue.Session>? persistencia = null)
    {
        // Fails at construction, so no client is ever built without a server address.
        if (!config.IsConfigured)
            throw new InvalidOperationException("Falta la dirección del servidor de PelriVik LC.");

        Url = config.Url;
        var opciones = new SupabaseOptions
        {
            AutoRefreshToken = false,
            AutoConnectRealtime = false,
            // Identifica el origen Windows de las peticiones.
            Headers = new Dictionary<string, string> { ["x-pelrivik-origen"] = "windows" },
        };
        // Without a handler the library's default in-memory session handling is kept.
        if (persistencia is not null)
            opciones.SessionHandler = persistencia;

        Client = new Client(config.Url, config.AnonKey, opciones);
    }

    /// <summary>
    /// Must be awaited before using Client so that any persisted session is loaded.
    /// </summary>
    public Task InitializeAsync() => Client.InitializeAsync();
}

// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el cliente que reúne Auth, Postgrest, Storage y Functions, y sus opciones.
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace Supabase;

public sealed class SupabaseOptions
{
    /// <summary>Cabeceras que van en cada petición.</summary>
    public Dictionary<string, string> Headers { get; set; } = new();

    /// <summary>Aquí nunca se renueva el token por cuenta propia: lo renueva quien llama.</summary>
    public bool AutoRefreshToken { get; set; }

    /// <summary>El servidor LC no tiene canal en vivo; se acepta y no hace nada.</summary>
    public bool AutoConnectRealtime { get; set; }

    /// <summary>Dónde se guarda la sesión; sin él la sesión vive solo en memoria.</summary>
    public IGotrueSessionPersistence<Session>? SessionHandler { get; set; }
}

public sealed class Client
{
    public Client(string supabaseUrl, string supabaseKey, SupabaseOptions? options = null)
    {
        options ??= new SupabaseOptions();
        var conexion = new Conexion(supabaseUrl, supabaseKey, options.Headers);
        Auth = new ClienteAuth(conexion, options.SessionHandler);
        conexion.Token = () => Auth.CurrentSession?.AccessToken;
        Postgrest = new Postgrest.ClientePostgrest(conexion);
        Storage = new Storage.ClienteStorage(conexion);
        Functions = new global::Supabase.Functions.Client(conexion);
    }

    public ClienteAuth Auth { get; }

    public Postgrest.ClientePostgrest Postgrest { get; }

    public Storage.ClienteStorage Storage { get; }

    public global::Supabase.Functions.Client Functions { get; }

    /// <summary>Solo carga la sesión guardada: no la renueva ni llama al servidor.</summary>
    public Task InitializeAsync()
    {
        Auth.LoadSession();
        return Task.CompletedTask;
    }
}

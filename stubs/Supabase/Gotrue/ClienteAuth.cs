// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va Auth (dialecto GoTrue): inicio de sesión, renovación, salida y la sesión guardada.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;

namespace Supabase.Gotrue;

public sealed class User
{
    [JsonProperty("id")] public string? Id { get; set; }
    [JsonProperty("email")] public string? Email { get; set; }
    [JsonProperty("email_confirmed_at")] public DateTime? EmailConfirmedAt { get; set; }
}

public sealed class Session
{
    [JsonProperty("access_token")] public string? AccessToken { get; set; }
    [JsonProperty("refresh_token")] public string? RefreshToken { get; set; }
    [JsonProperty("user")] public User? User { get; set; }
}

public sealed class SignInWithPasswordlessEmailOptions(string email)
{
    public string Email { get; } = email;
    public bool ShouldCreateUser { get; init; } = true;
}

/// <summary>Auth del cliente: la sesión en curso y las rutas /auth/v1.</summary>
public sealed class ClienteAuth
{
    private readonly Conexion _conexion;
    private readonly IGotrueSessionPersistence<Session>? _persistencia;

    internal ClienteAuth(Conexion conexion, IGotrueSessionPersistence<Session>? persistencia)
    {
        _conexion = conexion;
        _persistencia = persistencia;
    }

    public Session? CurrentSession { get; private set; }

    public User? CurrentUser => CurrentSession?.User;

    public Task<Session?> SignInWithPassword(string email, string password) =>
        PedirSesionAsync("/auth/v1/token?grant_type=password", new JObject { ["email"] = email, ["password"] = password });

    public Task<Session?> SignUp(string email, string password) =>
        PedirSesionAsync("/auth/v1/signup", new JObject { ["email"] = email, ["password"] = password });

    public Task<Session?> VerifyOTP(string email, string token, EmailOtpType type) =>
        PedirSesionAsync("/auth/v1/verify", new JObject { ["type"] = type.ToString().ToLowerInvariant(), ["email"] = email, ["token"] = token });

    /// <summary>
    /// Renueva con el refresh token. El servidor gasta el anterior, así que la sesión nueva
    /// se guarda en seguida.
    /// </summary>
    public Task<Session?> RefreshSession() =>
        PedirSesionAsync("/auth/v1/token?grant_type=refresh_token",
            new JObject { ["refresh_token"] = CurrentSession?.RefreshToken });

    public async Task SignInWithOtp(SignInWithPasswordlessEmailOptions opciones)
    {
        var r = await _conexion.EnviarAsync(HttpMethod.Post, "/auth/v1/otp", Conexion.Json(new JObject
        {
            ["email"] = opciones.Email,
            ["create_user"] = opciones.ShouldCreateUser
        }.ToString(Formatting.None))).ConfigureAwait(false);
        if (!r.Exito) throw new GotrueException(r.Texto, r.Estado);
    }

    /// <summary>
    /// Cierra la sesión: el servidor revoca el refresh token que va en el cuerpo. La sesión
    /// local se borra aunque el servidor no conteste.
    /// </summary>
    public async Task SignOut(SignOutScope scope = SignOutScope.Global)
    {
        try
        {
            var r = await _conexion.EnviarAsync(HttpMethod.Post,
                "/auth/v1/logout?scope=" + scope.ToString().ToLowerInvariant(),
                Conexion.Json(new JObject { ["refresh_token"] = CurrentSession?.RefreshToken }.ToString(Formatting.None)))
                .ConfigureAwait(false);
            if (!r.Exito) throw new GotrueException(r.Texto, r.Estado);
        }
        finally
        {
            CurrentSession = null;
            _persistencia?.DestroySession();
        }
    }

    /// <summary>Toma la sesión que haya guardado el manejador de sesiones.</summary>
    public void LoadSession()
    {
        if (_persistencia is not null) CurrentSession = _persistencia.LoadSession();
    }

    private async Task<Session?> PedirSesionAsync(string ruta, JObject cuerpo)
    {
        var r = await _conexion.EnviarAsync(HttpMethod.Post, ruta, Conexion.Json(cuerpo.ToString(Formatting.None)))
            .ConfigureAwait(false);
        if (!r.Exito) throw new GotrueException(r.Texto, r.Estado);
        var sesion = JsonConvert.DeserializeObject<Session>(r.Texto);
        CurrentSession = sesion;
        if (sesion is not null) _persistencia?.SaveSession(sesion);
        return sesion;
    }
}

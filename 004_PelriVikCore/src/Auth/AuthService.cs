using Supabase.Gotrue;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;
using Client = Supabase.Client;

namespace PelriVik.Core.Auth;

/// <summary>
/// Sesión de Supabase Auth (email + password).
/// </summary>
public sealed class AuthService
{
    private readonly Client _client;

    public AuthService(SupabaseClientProvider provider)
    {
        _client = provider.Client;
    }

    public User? CurrentUser => _client.Auth.CurrentUser;
    public string? CurrentUid => _client.Auth.CurrentUser?.Id;
    public string? CurrentEmail => _client.Auth.CurrentUser?.Email;

    public Task<Session?> SignInWithEmailAsync(string email, string password)
        => _client.Auth.SignInWithPassword(email, password);

    /// <summary>
    /// Alta con correo y contraseña.
    /// </summary>
    public Task<Session?> SignUpWithEmailAsync(string email, string password)
        => _client.Auth.SignUp(email, password);

    /// <summary>
    /// The Global scope ends the user's sessions everywhere, not only in this program.
    /// </summary>
    public Task SignOutAsync() => _client.Auth.SignOut(SignOutScope.Global);

    /// <summary>
    /// La confirmación de correo vive en Auth, no en dos campos locales.
    /// </summary>
    public bool CorreoNoVerificado =>
        _client.Auth.CurrentUser is { } u && u.EmailConfirmedAt == null;

    /// <summary>
    /// Envía el código por correo. shouldCreateUser=false: no registra
    /// cuentas nuevas.
    /// </summary>
    public Task EnviarOtpCorreoAsync(string email)
        => _client.Auth.SignInWithOtp(new SignInWithPasswordlessEmailOptions(email)
        {
            ShouldCreateUser = false
        });

    public Task<Session?> VerificarOtpCorreoAsync(string email, string codigo)
        => _client.Auth.VerifyOTP(email, codigo, EmailOtpType.Email);

    /// <summary>
    /// ¿La excepción del login es "correo no confirmado"?
    /// </summary>
    public static bool EsCorreoNoConfirmado(Exception ex)
    {
        if (ex is not GotrueException g) return false;
        // Checks the parsed reason first, then falls back to matching text in either known
        // wording. Content is used when present, otherwise Message.
        return g.Reason == FailureHint.Reason.UserEmailNotConfirmed ||
            (g.Content ?? g.Message).Contains("email_not_confirmed", StringComparison.OrdinalIgnoreCase)
            || (g.Content ?? g.Message).Contains("Email not confirmed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Vincula la cuenta de Supabase Auth con la empresa vía RPC.
    /// </summary>
    public Task VincularUsuarioAsync(string nombre, string correo, string empresaId, string rol = "TECNICO")
        => _client.Postgrest.Rpc("pelrivik_vincular_usuario",
            new { _nombre = nombre, _correo = correo, _empresa_id = empresaId, _rol = rol });

    /// <summary>
    /// Lee el empresa_id actual vía RPC (server-side).
    /// </summary>
    public async Task<string?> ObtenerEmpresaIdActualAsync()
    {
        // The RPC result is raw JSON text, so a string comes back quoted and a missing value comes
        // back as the literal null.
        var res = await _client.Postgrest.Rpc("pelrivik_current_empresa_id", new { });
        var raw = res.Content?.Trim();
        // Treats empty content and JSON null the same way, returning null.
        if (string.IsNullOrEmpty(raw) || raw == "null") return null;
        return raw.Trim('"');
    }
}

/*
 * Hashes passwords with salted PBKDF2-SHA256 into a self-describing "pbkdf2$iterations$salt$hash"
 * string, and verifies a password by deriving again with the stored salt and count. Issues HS256
 * JWT-style tokens signed with HMAC-SHA256 over a caller-supplied secret. It validates them by
 * checking the signature and "exp", then returns "sub". The same secret must reach CrearToken and
 * ValidarToken. Llamante carries the account id, email and optional user JSON, and reads role and
 * name fields from it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>Hash de contraseñas (PBKDF2) y firma/validación de tokens (JWT HS256 simplificado).</summary>
public static class Seguridad
{
    /// <summary>
    /// Each hash string stores its own count, so changing this value still lets older hashes
    /// verify.
    /// </summary>
    private const int Iteraciones = 120_000;

    public static string HashContrasena(string contrasena)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(contrasena), sal, Iteraciones, HashAlgorithmName.SHA256, 32);
        // Standard Base64 never contains '$', so VerificarContrasena's Split('$') gets exactly
        // four parts.
        return $"pbkdf2${Iteraciones}${Convert.ToBase64String(sal)}${Convert.ToBase64String(hash)}";
    }

    public static bool VerificarContrasena(string contrasena, string guardado)
    {
        var p = guardado.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var iter)) return false;
        var sal = Convert.FromBase64String(p[2]);
        var hash = Convert.FromBase64String(p[3]);
        // Deriving to the stored hash length keeps both arrays the same size for FixedTimeEquals,
        // whose timing doesn't depend on where bytes first differ.
        var calculado = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(contrasena), sal, iter, HashAlgorithmName.SHA256, hash.Length);
        return CryptographicOperations.FixedTimeEquals(calculado, hash);
    }

    /// <summary>
    /// A 32-byte signature becomes 44 Base64 characters with one '=', which is trimmed to 43.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] DeB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: length 43 gives (4-3)%4 = 1 '='; a length already divisible by 4 gets
        // none, thanks to the outer %4.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public static string CrearToken(byte[] secreto, string cuentaId, string correo, DateTimeOffset vence)
    {
        var cabecera = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = new JsonObject { ["sub"] = cuentaId, ["email"] = correo, ["role"] = "authenticated", ["aud"] = "authenticated", ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["exp"] = vence.ToUnixTimeSeconds() }.ToJsonString();
        var cuerpo = B64Url(Encoding.UTF8.GetBytes(payload));
        // The signature covers the encoded header and body joined by '.', exactly what
        // ValidarToken recomputes from p[0] and p[1].
        var firma = B64Url(HMACSHA256.HashData(secreto, Encoding.UTF8.GetBytes(cabecera + "." + cuerpo)));
        return cabecera + "." + cuerpo + "." + firma;
    }

    /// <summary>Valida firma y vigencia; devuelve el id de cuenta o null.</summary>
    public static string? ValidarToken(byte[] secreto, string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var p = token.Split('.');
        if (p.Length != 3) return null;
        try
        {
            // The header is never parsed, so its "alg" has no effect; HMAC-SHA256 is always used.
            var firmaEsperada = HMACSHA256.HashData(secreto, Encoding.UTF8.GetBytes(p[0] + "." + p[1]));
            if (!CryptographicOperations.FixedTimeEquals(firmaEsperada, DeB64Url(p[2]))) return null;
            using var doc = JsonDocument.Parse(DeB64Url(p[1]));
            var exp = doc.RootElement.GetProperty("exp").GetInt64();
            // Only an expiry strictly in the past rejects the token.
            if (DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow) return null;
            return doc.RootElement.GetProperty("sub").GetString();
        }
        catch { return null; }
    }
}

public sealed record Llamante(string CuentaId, string Correo, JsonObject? Usuario)
{
    /// <summary>
    /// A missing user or "rol" gives "", which makes EsAdministrador false.
    /// </summary>
    public string Rol => Usuario?["rol"]?.GetValue<string>() ?? "";
    /// <summary>
    /// Both names missing give ""; only one present gives that one, trimmed.
    /// </summary>
    public string Nombre => $"{Usuario?["nombre"]?.GetValue<string>()} {Usuario?["apellido"]?.GetValue<string>()}".Trim();
    public bool EsAdministrador => Rol is "PROPIETARIO" or "ADMIN";
}

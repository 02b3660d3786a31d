// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van los errores de Auth: el mensaje y Content son el cuerpo crudo que mandó el servidor.
using Newtonsoft.Json.Linq;

namespace Supabase.Gotrue.Exceptions;

public static class FailureHint
{
    public enum Reason
    {
        Unknown,
        Offline,
        UserEmailNotConfirmed
    }
}

public sealed class GotrueException : Exception
{
    public GotrueException(string contenido, int estado)
        : base(contenido.Length > 0 ? contenido : $"HTTP {estado}")
    {
        Content = contenido;
        StatusCode = estado;
        Reason = CodigoDe(contenido) == "email_not_confirmed"
            ? FailureHint.Reason.UserEmailNotConfirmed
            : FailureHint.Reason.Unknown;
    }

    public string? Content { get; }

    public int StatusCode { get; }

    public FailureHint.Reason Reason { get; }

    private static string? CodigoDe(string contenido)
    {
        try { return JObject.Parse(contenido)["error_code"]?.ToString(); }
        catch { return null; }
    }
}

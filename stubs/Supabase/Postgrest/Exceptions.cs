// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el error de Postgrest: el mensaje y Content son el cuerpo crudo que mandó el servidor.
namespace Supabase.Postgrest.Exceptions;

public sealed class PostgrestException(string contenido, int estado)
    : Exception(contenido.Length > 0 ? contenido : $"HTTP {estado}")
{
    public string? Content { get; } = contenido;

    public int StatusCode { get; } = estado;
}

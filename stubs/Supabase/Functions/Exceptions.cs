// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el error de Functions: el mensaje y Content son el cuerpo crudo que mandó el servidor.
namespace Supabase.Functions.Exceptions;

public sealed class FunctionsException(string contenido, int estado)
    : Exception(contenido.Length > 0 ? contenido : $"HTTP {estado}")
{
    public string? Content { get; } = contenido;
}

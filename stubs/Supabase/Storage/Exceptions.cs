// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el error de Storage: el mensaje es el cuerpo crudo que mandó el servidor.
namespace Supabase.Storage.Exceptions;

public sealed class StorageException(string contenido, int estado)
    : Exception(contenido.Length > 0 ? contenido : $"HTTP {estado}");

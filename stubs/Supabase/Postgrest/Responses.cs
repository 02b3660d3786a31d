// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van las respuestas: el cuerpo crudo y, para las tablas, las filas ya leídas.
using Supabase.Postgrest.Models;

namespace Supabase.Postgrest.Responses;

public class BaseResponse
{
    /// <summary>El cuerpo tal como lo mandó el servidor.</summary>
    public string? Content { get; init; }
}

public sealed class ModeledResponse<T> : BaseResponse where T : BaseModel
{
    public List<T> Models { get; init; } = new();

    public T? Model => Models.FirstOrDefault();
}

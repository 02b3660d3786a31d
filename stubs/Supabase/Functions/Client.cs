// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van las funciones de /functions/v1/{nombre}.
using Newtonsoft.Json;
using Supabase.Functions.Exceptions;

namespace Supabase.Functions;

public sealed class Client
{
    private readonly Conexion _conexion;

    internal Client(Conexion conexion) => _conexion = conexion;

    /// <summary>Devuelve el cuerpo de la respuesta; si no es 2xx lanza con el cuerpo dentro.</summary>
    public async Task<string> Invoke(string nombre, InvokeFunctionOptions? options = null)
    {
        var r = await _conexion.EnviarAsync(HttpMethod.Post, "/functions/v1/" + Uri.EscapeDataString(nombre),
            Conexion.Json(JsonConvert.SerializeObject(options?.Body ?? new Dictionary<string, object?>()))).ConfigureAwait(false);
        if (!r.Exito) throw new FunctionsException(r.Texto, r.Estado);
        return r.Texto;
    }

    public sealed class InvokeFunctionOptions
    {
        public Dictionary<string, object?> Body { get; set; } = new();
    }
}

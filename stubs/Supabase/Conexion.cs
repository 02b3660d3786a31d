// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el transporte: la dirección, las cabeceras apikey/Authorization/extra y el envío.
using System.Net.Http.Headers;
using System.Text;

namespace Supabase;

/// <summary>Respuesta cruda: el estado y el cuerpo tal cual llegaron.</summary>
internal sealed record Respuesta(int Estado, byte[] Bytes)
{
    public bool Exito => Estado is >= 200 and < 300;

    public string Texto => Encoding.UTF8.GetString(Bytes);
}

internal sealed class Conexion
{
    private static readonly HttpClient Http = new();

    private readonly string _clave;
    private readonly Dictionary<string, string> _cabeceras;

    public Conexion(string url, string clave, Dictionary<string, string> cabeceras)
    {
        Url = url.TrimEnd('/');
        _clave = clave;
        _cabeceras = cabeceras;
    }

    public string Url { get; }

    /// <summary>El token de acceso se lee en el momento de cada petición.</summary>
    public Func<string?> Token { get; set; } = () => null;

    public static HttpContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Envía la petición. Un fallo de red sale tal cual (HttpRequestException,
    /// TaskCanceledException…), así quien llama lo reconoce como falta de conexión.
    /// </summary>
    public async Task<Respuesta> EnviarAsync(HttpMethod metodo, string ruta, HttpContent? contenido = null,
        bool conToken = true, params (string Nombre, string Valor)[] cabeceras)
    {
        using var pedido = new HttpRequestMessage(metodo, Url + ruta) { Content = contenido };
        pedido.Headers.TryAddWithoutValidation("apikey", _clave);
        if (conToken && Token() is { Length: > 0 } token)
            pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        foreach (var (nombre, valor) in _cabeceras)
            pedido.Headers.TryAddWithoutValidation(nombre, valor);
        foreach (var (nombre, valor) in cabeceras)
            pedido.Headers.TryAddWithoutValidation(nombre, valor);

        using var respuesta = await Http.SendAsync(pedido).ConfigureAwait(false);
        return new Respuesta((int)respuesta.StatusCode,
            await respuesta.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
    }
}

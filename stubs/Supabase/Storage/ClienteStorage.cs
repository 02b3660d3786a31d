// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van los archivos de /storage/v1/object: subir, bajar, borrar y la dirección pública.
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Supabase.Storage.Exceptions;

namespace Supabase.Storage;

public sealed class FileOptions
{
    public bool Upsert { get; set; }

    public string ContentType { get; set; } = "application/octet-stream";
}

public sealed class ClienteStorage
{
    private readonly Conexion _conexion;

    internal ClienteStorage(Conexion conexion) => _conexion = conexion;

    public ArchivosBucket From(string bucket) => new(_conexion, bucket);
}

public sealed class ArchivosBucket
{
    private readonly Conexion _conexion;
    private readonly string _bucket;

    internal ArchivosBucket(Conexion conexion, string bucket)
    {
        _conexion = conexion;
        _bucket = Uri.EscapeDataString(bucket);
    }

    /// <summary>Cada tramo de la ruta se codifica aparte: las diagonales se quedan.</summary>
    private string Objeto(string ruta, string acceso = "") =>
        "/storage/v1/object/" + acceso + _bucket + "/" + string.Join("/", ruta.Split('/').Select(Uri.EscapeDataString));

    public async Task Upload(byte[] datos, string ruta, FileOptions? opciones = null)
    {
        opciones ??= new FileOptions();
        var contenido = new ByteArrayContent(datos);
        contenido.Headers.ContentType = MediaTypeHeaderValue.Parse(opciones.ContentType);
        var r = await _conexion.EnviarAsync(HttpMethod.Post, Objeto(ruta), contenido,
            cabeceras: ("x-upsert", opciones.Upsert ? "true" : "false")).ConfigureAwait(false);
        if (!r.Exito) throw new StorageException(r.Texto, r.Estado);
    }

    /// <summary>Una respuesta que no es 2xx lanza: el cuerpo del error nunca pasa por archivo.</summary>
    public async Task<byte[]> Download(string ruta, EventHandler<float>? progreso = null)
    {
        var bytes = await BajarAsync(Objeto(ruta), conToken: true).ConfigureAwait(false);
        progreso?.Invoke(this, 100f);
        return bytes;
    }

    public Task<byte[]> DownloadPublicFile(string ruta) =>
        BajarAsync(Objeto(ruta, "public/"), conToken: false);

    public async Task Remove(string ruta)
    {
        var r = await _conexion.EnviarAsync(HttpMethod.Delete, "/storage/v1/object/" + _bucket,
            Conexion.Json(new JObject { ["prefixes"] = new JArray(ruta) }.ToString())).ConfigureAwait(false);
        if (!r.Exito) throw new StorageException(r.Texto, r.Estado);
    }

    public string GetPublicUrl(string ruta) =>
        _conexion.Url + Objeto(ruta, "public/");

    private async Task<byte[]> BajarAsync(string ruta, bool conToken)
    {
        var r = await _conexion.EnviarAsync(HttpMethod.Get, ruta, conToken: conToken).ConfigureAwait(false);
        if (!r.Exito) throw new StorageException(r.Texto, r.Estado);
        return r.Bytes;
    }
}

/*
 * Calls a license service over HTTP and maps its JSON replies to EstadoLicenciaApp. All three
 * public calls go through EnviarAsync, which parses the reply and passes any JSON object to Leer,
 * whose J helpers tolerate missing or oddly typed fields; every failure comes back as null instead
 * of an exception.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PelriVik.Windows.App.Services;

public sealed record EstadoLicenciaApp(
    string Modo, bool PermiteEscribir, int UsuariosPermitidos, int UsuariosEnUso,
    string? Clave, string? Negocio, DateTimeOffset? Vence, DateTimeOffset? UltimaRevision,
    string Mensaje, bool? Ok, string? Resultado)
{
    public bool EsActiva => Modo == "Activa";
    public bool EsPrueba => Modo == "Prueba";
    /// <summary>
    /// Unknown or empty modes fall back to "Licencia".
    /// </summary>
    public string Titulo => Modo switch
    {
        "Activa" => "Licencia activa",
        "Prueba" => "Prueba gratis",
        "PruebaVencida" => "Prueba terminada",
        "Suspendida" => "Licencia suspendida",
        "Revocada" => "Licencia cancelada",
        _ => "Licencia"
    };
}

public static class LicenciaCliente
{
    /// <summary>
    /// Shared by every call; the 40-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(40) };

    public static Func<string?>? Token { get; set; }

    public static Task<EstadoLicenciaApp?> ConsultarAsync(string url)
        => EnviarAsync(HttpMethod.Get, url, "/lc/v1/licencia", null);

    public static Task<EstadoLicenciaApp?> ActivarAsync(string url, string clave, string token)
        => EnviarAsync(HttpMethod.Post, url, "/lc/v1/licencia/activar", new { clave }, token);

    public static Task<EstadoLicenciaApp?> RevisarAsync(string url, string token)
        => EnviarAsync(HttpMethod.Post, url, "/lc/v1/licencia/revisar", new { }, token);

    private static async Task<EstadoLicenciaApp?> EnviarAsync(HttpMethod metodo, string url, string ruta, object? cuerpo, string? token = null)
    {
        try
        {
            using var req = new HttpRequestMessage(metodo, url.TrimEnd('/') + ruta);
            if (cuerpo is not null) req.Content = JsonContent.Create(cuerpo);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The status code is not checked, so the body of an error response still decides the
            // result.
            using var resp = await Http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            // The owner-only error becomes a state with empty Modo, no write permission, Ok false
            // and the user message in Resultado.
            if (o["error"]?.ToString() == "solo_propietario")
                return new EstadoLicenciaApp("", false, 0, 0, null, null, null, null, "",
                    false, "Solo el propietario puede activar o revisar la licencia.");
            return Leer(o);
        }
        catch
        {
            // Network errors, timeouts and unparseable JSON all end here.
            return null;
        }
    }

    /// <summary>
    /// Missing fields give empty Modo and Mensaje, PermiteEscribir false unless literally true,
    /// counts of 0 and null for the rest.
    /// </summary>
    private static EstadoLicenciaApp Leer(JsonObject o) => new(
        JNode(o["modo"]) ?? string.Empty,
        JBool(o["permite_escribir"]) == true,
        JInt(o["usuarios_permitidos"]),
        JInt(o["usuarios_en_uso"]),
        JNode(o["clave"]),
        JNode(o["negocio"]),
        JCuando(o["vence"]),
        JCuando(o["ultima_revision"]),
        JNode(o["mensaje"]) ?? string.Empty,
        JBool(o["ok"]),
        JNode(o["resultado"])
    );

    /// <summary>
    /// Objects, arrays and empty strings give null.
    /// </summary>
    internal static string? JNode(JsonNode? n) => n is JsonValue v ? v.ToString() is { Length: > 0 } s ? s : null : null;
    /// <summary>
    /// Both 5 and "5" parse because the text form is used; anything else gives 0.
    /// </summary>
    internal static int JInt(JsonNode? n) => int.TryParse(JNode(n), out var i) ? i : 0;
    internal static DateTimeOffset? JCuando(JsonNode? n)
        => DateTimeOffset.TryParse(JNode(n), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    /// <summary>
    /// Only a real JSON boolean counts; the string "true" gives null.
    /// </summary>
    internal static bool? JBool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}

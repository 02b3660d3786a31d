/*
 * Defines the PelriVik backup file as a plain JSON document holding business info, the list of
 * included modules and one record list per module, where CompraRespaldo pairs a purchase with its
 * line items. Guardar writes the whole object with the shared Ajustes settings, and Leer reads it
 * back with the same settings. Leer first checks the Formato marker, then rejects versions newer
 * than VersionActual. Cantidad and Nombre map each module to its record count and display name.
 */
using System.IO;
using PelriVik.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace PelriVik.Core.Respaldo;

/// <summary>
/// Una compra con sus partidas.
/// </summary>
public sealed class CompraRespaldo
{
    public Compra Compra { get; set; } = new();
    public List<CompraItem> Items { get; set; } = new();
}

/// <summary>
/// Archivo de respaldo de PelriVik: un JSON en texto claro que lleva la info
/// del negocio y los módulos respaldados.
/// </summary>
public sealed class ArchivoRespaldo
{
    /// <summary>
    /// Shared by writing and reading so both sides agree: enums travel as their names, nulls are
    /// written out, and dates are left as raw strings.
    /// </summary>
    internal static readonly JsonSerializerSettings Ajustes = new()
    {
        Formatting = Formatting.Indented,
        NullValueHandling = NullValueHandling.Include,
        DateParseHandling = DateParseHandling.None,
        Converters = { new StringEnumConverter() },
    };

    public const string FormatoEsperado = "pelrivik-respaldo";
    public const int VersionActual = 1;
    public const string Extension = ".pelrivik";

    public string Formato { get; set; } = FormatoEsperado;
    public int Version { get; set; } = VersionActual;
    /// <summary>
    /// Defaults to the current UTC time as an ISO 8601 round-trip string; it stays a string because
    /// date parsing is turned off.
    /// </summary>
    public string Fecha { get; set; } = DateTime.UtcNow.ToString("o");
    public string App { get; set; } = "PelriVik Windows";
    public string Negocio { get; set; } = string.Empty;

    /// <summary>
    /// Empresa de la que salió el archivo.
    /// </summary>
    public string? EmpresaId { get; set; }

    /// <summary>
    /// Qué contiene el archivo.
    /// </summary>
    public List<ModuloRespaldo> Modulos { get; set; } = new();

    public List<Proveedor> Proveedores { get; set; } = new();
    public List<Cliente> Clientes { get; set; } = new();
    public List<Pieza> Refacciones { get; set; } = new();
    public List<Accesorio> Accesorios { get; set; } = new();
    public List<Insumo> Insumos { get; set; } = new();
    public List<Dispositivo> Dispositivos { get; set; } = new();
    public List<CompraRespaldo> Compras { get; set; } = new();

    /// <summary>
    /// Every value of ModuloRespaldo, in enum declaration order.
    /// </summary>
    public static readonly IReadOnlyList<ModuloRespaldo> Todos = Enum.GetValues<ModuloRespaldo>();

    /// <summary>
    /// Enum values without a matching list report 0 records.
    /// </summary>
    public int Cantidad(ModuloRespaldo modulo) => modulo switch
    {
        ModuloRespaldo.Proveedores => Proveedores.Count,
        ModuloRespaldo.Clientes => Clientes.Count,
        ModuloRespaldo.Refacciones => Refacciones.Count,
        ModuloRespaldo.Accesorios => Accesorios.Count,
        ModuloRespaldo.Insumos => Insumos.Count,
        ModuloRespaldo.Dispositivos => Dispositivos.Count,
        ModuloRespaldo.Compras => Compras.Count,
        _ => 0,
    };

    public void Guardar(string ruta)
    {
        File.WriteAllText(ruta, JsonConvert.SerializeObject(this, Ajustes));
    }

    /// <summary>
    /// Lee un archivo.
    /// </summary>
    public static ArchivoRespaldo Leer(string ruta)
    {
        ArchivoRespaldo? respaldo;
        try
        {
            // Date parsing is off here too, so Fecha keeps its exact text instead of becoming a
            // DateTime.
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(ruta)))
            {
                DateParseHandling = DateParseHandling.None,
            };
            var obj = JObject.Load(reader);

            // The key is looked up by the property's own name, as Guardar writes it. A missing key
            // gives null, which also fails this check.
            if (obj.Value<string>(nameof(Formato)) != FormatoEsperado)
            {
                throw new InvalidDataException("El archivo no es un respaldo de PelriVik.");
            }

            // The InvalidDataException above is not a JsonException, so it passes through the
            // catch unchanged.
            respaldo = obj.ToObject<ArchivoRespaldo>(JsonSerializer.Create(Ajustes));
        }
        catch (JsonException)
        {
            // Bad JSON, or a top-level value that is not an object, ends up here. Errors reading
            // the file itself are not caught.
            throw new InvalidDataException("El archivo no es un respaldo de PelriVik o está dañado.");
        }

        if (respaldo is null)
        {
            throw new InvalidDataException("El archivo no es un respaldo de PelriVik.");
        }

        // Older or equal versions load. With VersionActual = 1, a file with Version 2 is rejected,
        // while 0 or 1 is accepted.
        if (respaldo.Version > VersionActual)
        {
            throw new InvalidDataException(
                "Este respaldo se creó con una versión más nueva de PelriVik. Actualiza la app para importarlo.");
        }

        return respaldo;
    }

    /// <summary>
    /// Values without an entry fall back to the enum member's name.
    /// </summary>
    public static string Nombre(ModuloRespaldo modulo) => modulo switch
    {
        ModuloRespaldo.Proveedores => "Proveedores",
        ModuloRespaldo.Clientes => "Clientes",
        ModuloRespaldo.Refacciones => "Refacciones",
        ModuloRespaldo.Accesorios => "Accesorios",
        ModuloRespaldo.Insumos => "Insumos",
        ModuloRespaldo.Dispositivos => "Dispositivos",
        ModuloRespaldo.Compras => "Compras",
        _ => modulo.ToString(),
    };
}

using System.Globalization;
using System.Text.RegularExpressions;
using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Adb;

/// <summary>
/// Interpreta la salida de adb y fastboot. Funciona sobre texto y no toca el sistema.
/// </summary>
public static class ParserAdb
{
    /// <summary>Extrae la versión de ADB ("Android Debug Bridge version 1.0.41…"); null si no se reconoce.</summary>
    public static Version? VersionAdb(string salida)
    {
        // Only the first three dotted numbers are read; int.Parse can throw on a group too long
        // for an int.
        Match m = Regex.Match(salida, @"Android Debug Bridge version (\d+)\.(\d+)\.(\d+)");
        return m.Success
            ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value))
            : null;
    }

    /// <summary>Interpreta la salida de "adb devices -l". Las líneas de estado del servidor (*…*) se descartan.</summary>
    public static List<DispositivoAdb> Dispositivos(string salida)
    {
        List<DispositivoAdb> lista = new();
        // Lines keep their original spacing here; each is trimmed before being tested, so blank or
        // indented header lines are skipped.
        foreach (string linea in Lineas(salida))
        {
            string t = linea.Trim();
            if (t.Length == 0
                || t.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith('*'))
            {
                continue;
            }
            // Any run of whitespace separates columns, so the fields after the state are read as
            // name:value tokens.
            string[] partes = Regex.Split(t, @"\s+");
            if (partes.Length < 2)
            {
                continue;
            }

            string serial = partes[0];
            // The "no permissions" state is split into two tokens by the column split and is
            // joined back here, otherwise the state would be just "no".
            string estado = partes[1] == "no" && partes.Length > 2 && partes[2].StartsWith("permissions")
                ? "no permissions"
                : partes[1];

            // The first token with the exact prefix wins; the prefix is case sensitive and a
            // missing field gives null.
            string? HallarCampo(string nombre) =>
                partes.FirstOrDefault(p => p.StartsWith(nombre + ":", StringComparison.Ordinal)) is string campo
                    ? campo[(nombre.Length + 1)..]
                    : null;

            lista.Add(new DispositivoAdb(
                serial,
                Estado(estado),
                estado,
                HallarCampo("model")?.Replace('_', ' '),
                HallarCampo("product"),
                HallarCampo("device"),
                HallarCampo("transport_id")));
        }
        return lista;
    }

    /// <summary>
    /// Text is trimmed and lowercased first, so "Device " maps to Dispositivo; any unlisted state
    /// becomes Desconocido.
    /// </summary>
    public static EstadoAdb Estado(string texto) => texto.Trim().ToLowerInvariant() switch
    {
        "device" => EstadoAdb.Dispositivo,
        "unauthorized" => EstadoAdb.NoAutorizado,
        "offline" => EstadoAdb.Desconectado,
        "recovery" => EstadoAdb.Recovery,
        "sideload" => EstadoAdb.Sideload,
        "no permissions" => EstadoAdb.SinPermisos,
        _ => EstadoAdb.Desconocido,
    };

    /// <summary>
    /// The value may contain anything up to the last "]" on the line; the key cannot contain "]".
    /// </summary>
    private static readonly Regex LineaGetprop = new(@"^\[(?<k>[^\]]+)\]:\s*\[(?<v>.*)\]\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Interpreta "adb getprop": líneas del tipo [clave]: [valor]. Las claves sin valor (p. ej. [gsm.version.baseband]: [])
    /// se descartan. El punto de las claves se conserva intacto.
    /// </summary>
    public static Dictionary<string, string> Getprop(string salida)
    {
        Dictionary<string, string> props = new(StringComparer.Ordinal);
        foreach (string linea in Lineas(salida))
        {
            Match m = LineaGetprop.Match(linea.Trim());
            // Empty values are dropped; a repeated key keeps the last value seen.
            if (m.Success && m.Groups["v"].Value.Length > 0)
            {
                props[m.Groups["k"].Value] = m.Groups["v"].Value;
            }
        }
        return props;
    }

    /// <summary>
    /// Interpreta "dumpsys battery". Las décimas de grado de la temperatura se pasan a grados; un valor fuera de rango realista
    /// (o nulo) se interpreta como "no disponible", nunca como un dato inventado. Devuelve null si no hay nada útil.
    /// </summary>
    public static InfoBateria? Bateria(string salida)
    {
        Dictionary<string, string> v = new(StringComparer.OrdinalIgnoreCase);
        foreach (string linea in Lineas(salida))
        {
            int i = linea.IndexOf(':');
            if (i > 0)
            {
                // Splits only at the first colon, so values that contain colons stay whole; a
                // repeated key keeps the last value.
                v[linea[..i].Trim()] = linea[(i + 1)..].Trim();
            }
        }
        // Output with no colon line at all gives null instead of an all-null battery record.
        if (v.Count == 0)
        {
            return null;
        }

        int? Entero(string k) => v.TryGetValue(k, out string? s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            ? n
            : null;

        int? porcentaje = null;
        if (Entero("level") is int nivel)
        {
            // A missing or non-positive scale falls back to 100, which also avoids dividing by
            // zero; level 45 with scale 50 gives 90.
            int escala = Entero("scale") is int e && e > 0 ? e : 100;
            porcentaje = (int)Math.Round(nivel * 100.0 / escala);
        }
        // The reading is in tenths of a degree: 315 gives 31.5.
        double? temp = Entero("temperature") is int t ? t / 10.0 : null;
        // Values above 100 are taken as millivolts: 4123 gives 4.123 V; smaller values are kept as
        // volts.
        double? voltaje = Entero("voltage") is int c ? (c > 100 ? c / 1000.0 : c) : null;
        // Readings outside -40 to 120 degrees are dropped, not clamped.
        if (temp is { } ct && (ct < -40 || ct > 120))
        {
            temp = null;
        }
        // Voltages outside 2 to 6 V are treated as unavailable.
        if (voltaje is { } cv && (cv < 2.0 || cv > 6.0))
        {
            voltaje = null;
        }

        // When several sources report true, the first in this order is reported.
        string? fuente = new[] { ("AC powered", "cargador"), ("USB powered", "USB"), ("Wireless powered", "inalámbrica"), ("Dock powered", "base") }
            .Where(f => v.TryGetValue(f.Item1, out string? s) && s.Equals("true", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Item2)
            .FirstOrDefault();

        // Codes not in this table give null rather than a label.
        static string? Salud(int? h) => h switch
        {
            2 => "Buena",
            3 => "Sobrecalentada",
            4 => "Agotada",
            5 => "Sobrevoltaje",
            6 => "Falla no especificada",
            7 => "Fría",
            1 => "Desconocida",
            _ => null,
        };
        static string? EstadoCarga(int? s) => s switch
        {
            2 => "Cargando",
            3 => "Descargando",
            4 => "No carga",
            5 => "Completa",
            1 => "Desconocido",
            _ => null,
        };

        return new InfoBateria(porcentaje, temp, voltaje, Salud(Entero("health")), EstadoCarga(Entero("status")), fuente);
    }

    /// <summary>Primera línea con datos de un "df" (se salta el encabezado): (total, libre) en bloques de 1024 B.</summary>
    public static (long Total, long Libre)? Almacenamiento(string salida)
    {
        // Skip(1) drops the header; the first row with a positive total wins.
        foreach (string linea in Lineas(salida).Skip(1))
        {
            string[] c = Regex.Split(linea.Trim(), @"\s+");
            // Column 1 is read as the total and column 3 (Available) as the free value; a row whose columns
            // are not numbers is skipped.
            if (c.Length >= 4 && long.TryParse(c[1], out long total) && long.TryParse(c[3], out long libre) && total > 0)
            {
                return (total, libre);
            }
        }
        return null;
    }

    /// <summary>
    /// Memoria del kernel ("/proc/meminfo", en kB): el total y la disponible (MemAvailable) o, en su defecto,
    /// la libre (MemFree). Null si no se reconoce la salida.
    /// </summary>
    public static (long TotalKb, long? DisponibleKb)? Memoria(string salida)
    {
        long? total = null, disponible = null, libre = null;
        foreach (string linea in Lineas(salida))
        {
            // Only lines ending in kB match; the names below are compared case sensitively even
            // though the match ignores case.
            Match m = Regex.Match(linea, @"^(\w+):\s+(\d+)\s*kB", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                continue;
            }
            long valor = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            switch (m.Groups[1].Value)
            {
                case "MemTotal":
                    total = valor;
                    break;
                case "MemAvailable":
                    disponible = valor;
                    break;
                case "MemFree":
                    libre = valor;
                    break;
            }
        }
        // MemFree is used only when MemAvailable is missing; a missing or zero MemTotal gives
        // null.
        return total is > 0 ? (total.Value, disponible ?? libre) : null;
    }

    /// <summary>
    /// Procesador y número de núcleos, a partir de "/proc/cpuinfo". Si no se cuenta ningún núcleo, se devuelve null
    /// en lugar de inventarlo.
    /// </summary>
    public static (string? Nombre, int? Nucleos) Cpu(string salida)
    {
        List<string> lineas = Lineas(salida).ToList();
        // Each "processor: N" line counts as one core.
        int nucleos = lineas.Count(l => Regex.IsMatch(l, @"^processor\s*:\s*\d+", RegexOptions.IgnoreCase));

        string? Buscar(string clave) => lineas.Where(l => l.StartsWith(clave, StringComparison.Ordinal) && l.Contains(':'))
            .Select(l => l[(l.IndexOf(':') + 1)..].Trim())
            .FirstOrDefault(v => v.Length > 0);

        // The first non-empty value in this priority order wins, e.g. Hardware over model name.
        string? nombre = Buscar("Hardware") ?? Buscar("model name") ?? Buscar("Processor");
        return (nombre, nucleos > 0 ? nucleos : null);
    }

    /// <summary>
    /// Resolución de pantalla: la "override" (si la hay) manda sobre la física.
    /// </summary>
    public static string? Pantalla(string salida)
    {
        string? fisica = null, aplicada = null;
        foreach (string linea in Lineas(salida))
        {
            Match m = Regex.Match(linea, @"(Physical|Override) size:\s*(\d+x\d+)");
            if (m.Success)
            {
                // Override wins however the lines are ordered; if several match, the last one seen
                // is kept.
                if (m.Groups[1].Value == "Override")
                {
                    aplicada = m.Groups[2].Value;
                }
                else
                {
                    fisica = m.Groups[2].Value;
                }
            }
        }
        return aplicada ?? fisica;
    }

    /// <summary>Densidad de píxeles, en ppp: el primer valor "Override" o "Physical" que aparezca.</summary>
    public static string? Densidad(string salida)
    {
        // The first match in the text wins, whether it is Override or Physical.
        Match m = Regex.Match(salida, @"(?:Override|Physical) density:\s*(\d+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Tiempo encendido, a partir de /proc/uptime (primer valor: segundos desde que el kernel arrancó).
    /// </summary>
    public static TimeSpan? TiempoEncendido(string salida)
    {
        // Only the first field is used; a negative or unparsable value gives null.
        string[] c = salida.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return c.Length > 0 && double.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s >= 0
            ? TimeSpan.FromSeconds(s)
            : null;
    }

    /// <summary>
    /// Detecta que se perdió el contacto con el teléfono ("device not found", el servidor cayó, el USB se desconectó...).
    /// </summary>
    public static bool IndicaDesconexion(string texto) =>
        Regex.IsMatch(texto, @"device '.*' not found|no devices/emulators found|device offline|device not found|closed|error: protocol fault|cannot connect",
            RegexOptions.IgnoreCase);

    /// <summary>La salida indica que el servidor de ADB se acaba de iniciar.</summary>
    public static bool ServidorRecienIniciado(string texto) =>
        texto.Contains("daemon started successfully", StringComparison.OrdinalIgnoreCase)
        || texto.Contains("daemon not running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El teléfono no autorizó la depuración: hay que aceptarla en su pantalla.
    /// </summary>
    public static bool IndicaNoAutorizado(string texto) =>
        texto.Contains("unauthorized", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removing carriage returns lets Windows CRLF and Unix output split the same way; a trailing
    /// newline leaves an empty last line.
    /// </summary>
    internal static IEnumerable<string> Lineas(string s) => s.Replace("\r", string.Empty).Split('\n');
}

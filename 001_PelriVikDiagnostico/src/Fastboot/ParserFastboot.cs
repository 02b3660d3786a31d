using System.Text.RegularExpressions;
using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Fastboot;

/// <summary>
/// Salidas de fastboot. Entrega lo que leyó y punto; lo que falta queda en blanco.
/// </summary>
public static class ParserFastboot
{
    /// <summary>
    /// Text after "fastboot version" up to the first space; null when the line is absent.
    /// </summary>
    public static string? Version(string salida)
    {
        var m = Regex.Match(salida, @"fastboot version\s+(\S+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Lista de dispositivos. Se aceptan tanto <c>fastboot</c> como <c>fastbootd</c>.
    /// </summary>
    public static List<DispositivoFastboot> Dispositivos(string salida)
    {
        var lista = new List<DispositivoFastboot>();
        foreach (string linea in salida.Replace("\r", string.Empty).Split('\n'))
        {
            // A blank line splits into one empty token and is dropped by the length check.
            var partes = Regex.Split(linea.Trim(), @"\s+");
            if (partes.Length < 2) continue;
            // Only lines whose second column is fastboot or fastbootd are devices.
            if (!partes[1].Equals("fastboot", StringComparison.OrdinalIgnoreCase) &&
                !partes[1].Equals("fastbootd", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            lista.Add(new DispositivoFastboot(partes[0],
                partes.Length > 2 ? string.Join(' ', partes.Skip(2)) : null));
        }
        return lista;
    }

    /// <summary>
    /// Valor de una variable (<c>getvar</c>). La consola manda las respuestas con prefijo
    /// <c>(bootloader)</c>; si una variable no existe en esta placa, fastboot devuelve
    /// <c>FAILED</c> y no es un error de la herramienta.
    /// </summary>
    public static string? Variable(string salida, string nombre)
    {
        foreach (string linea in salida.Replace("\r", string.Empty).Split('\n'))
        {
            string l = linea.Trim();
            // A FAILED line ends the search with null, even if a later line would hold the value.
            if (l.Contains("FAILED", StringComparison.OrdinalIgnoreCase)) return null;
            if (l.StartsWith("(bootloader)", StringComparison.OrdinalIgnoreCase))
                l = l[12..].Trim();
            if (l.StartsWith(nombre + ":", StringComparison.OrdinalIgnoreCase))
            {
                string valor = l[(nombre.Length + 1)..].Trim();
                // "(bootloader) product: abc" gives "abc"; an empty value counts as missing.
                return valor.Length == 0 ? null : valor;
            }
        }
        return null;
    }

    /// <summary>Arma la lectura a partir de las variables crudas, con los valores sí/no ya traducidos.</summary>
    public static InfoFastboot Info(IReadOnlyDictionary<string, string?> vars)
    {
        string? Getvar(string k) => vars.TryGetValue(k, out var v) ? v : null;

        // Missing keys read as null; secure and unlocked values outside yes/no/true/false pass
        // through unchanged.
        return new InfoFastboot(
            Producto: Getvar("product"),
            Bootloader: Getvar("version-bootloader"),
            Slot: Getvar("current-slot"),
            Seguro: Boleano(Getvar("secure")),
            Desbloqueado: Boleano(Getvar("unlocked")));
    }

    /// <summary>yes/no/true/false → Sí/No. Lo que el equipo no expone se queda en blanco, nunca en inventado.</summary>
    internal static string? Boleano(string? v) => v?.ToLowerInvariant() switch
    {
        "yes" or "true" => "Sí",
        "no" or "false" => "No",
        null => null,
        _ => v
    };
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelriVik.Diagnostico.Registro;

/// <summary>
/// Registro técnico local del diagnóstico.
///
/// Guarda en texto plano, una línea JSON por evento, qué pasó y cuándo, para
/// poder rastrear un cable o un adaptador defectuoso sin tener que repetir la
/// revisión en el equipo.
///
/// Los correos y los números largos se ocultan antes de escribirse.
/// </summary>
public sealed class RegistroTecnico : IRegistroTecnico
{
    // Candado por proceso para que dos tareas paralelas no revuelvan el mismo
    // archivo a la mitad de una escritura.
    private static readonly object Candado = new();

    private readonly string _archivo;

    public RegistroTecnico(string carpeta)
    {
        Directory.CreateDirectory(carpeta);
        _archivo = Path.Combine(carpeta, "diagnostico_usb.log");
    }

    public string Archivo => _archivo;

    public void Registrar(string evento, IReadOnlyDictionary<string, object?>? datos = null)
    {
        // Keys in datos are assigned after these two, so a key named "ts" or "evento" replaces
        // them.
        var linea = new Dictionary<string, object?>
        {
            ["ts"] = DateTime.UtcNow.ToString("o"),
            ["evento"] = evento,
        };

        if (datos is not null)
        {
            // Only string values are cleaned. Numbers and other objects are serialized unchanged.
            foreach (var (clave, valor) in datos)
            {
                // Nada de correos ni números largos en claro en los textos:
                // un log suele irse a cualquier lado.
                linea[clave] = valor is string s ? Limpiar(s) : valor;
            }
        }

        try
        {
            lock (Candado)
            {
                // Rotación simple: si se infla, lo archivado se descarta. Esto
                // no es auditoría legal; es una pista técnica, basta con que no
                // crezca sin límite.
                if (File.Exists(_archivo) && new FileInfo(_archivo).Length > 2_000_000)
                {
                    // Once the file passes 2,000,000 bytes it is deleted whole, and this append
                    // starts a new one. The check runs before writing, so the file can end a
                    // little over the limit.
                    File.Delete(_archivo);
                }

                File.AppendAllText(_archivo, JsonSerializer.Serialize(linea) + Environment.NewLine);
            }
        }
        catch
        {
            // El registro nunca debe tirar el diagnóstico: si no se puede
            // escribir, la prueba sigue.
        }
    }

    /// <summary>Deja solo los últimos 4 caracteres del serial.</summary>
    public static string EnmascararSerial(string? serial)
    {
        if (string.IsNullOrEmpty(serial))
        {
            return string.Empty;
        }

        // Serials of four characters or fewer all become "****", which hides their length. For
        // example, "ABCDEFGH" becomes "****EFGH".
        return serial.Length <= 4
            ? new string('*', 4)
            : new string('*', serial.Length - 4) + serial[^4..];
    }

    /// <summary>Oculta correos y secuencias largas de dígitos de un texto libre.</summary>
    public static string Limpiar(string texto)
    {
        // Emails are replaced first, so digits inside an address vanish with it rather than
        // becoming <numero>.
        var limpio = Regex.Replace(texto, @"[\w.+-]+@[\w-]+\.[\w.]+", "<correo>");
        // Only runs of 11 or more digits bounded as a whole word are masked. A 10-digit run stays
        // visible.
        limpio = Regex.Replace(limpio, @"\b\d{11,}\b", "<numero>");
        // Truncation happens after masking, so a marker is never cut by the limit before it is
        // applied. Longer texts keep 500 characters plus "…".
        return limpio.Length > 500 ? limpio[..500] + "…" : limpio;
    }
}

/// <summary>Registro que no escribe nada (pruebas o ejecución sin bitácora).</summary>
public sealed class RegistroNulo : IRegistroTecnico
{
    public void Registrar(string evento, IReadOnlyDictionary<string, object?>? datos = null)
    {
    }
}

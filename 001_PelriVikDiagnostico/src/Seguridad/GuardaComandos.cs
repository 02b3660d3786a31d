using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelriVik.Diagnostico.Seguridad;

/// <summary>
/// Última puerta antes de lanzar un programa: el comando pasa por aquí y de
/// aquí no sale si no es de la lista.
///
/// La lista es de comandos concretos y no de vocabulario ("shell sí, root
/// no"): abrir el adb en general abriría todo.
/// </summary>
public static class GuardaComandos
{
    public const string CarpetaTemporal = "/data/local/tmp/";

    /// <summary>Ruta nueva en el teléfono para el archivo del diagnóstico.</summary>
    public static string ArchivoTemporalNuevo()
        => $"{CarpetaTemporal}pelrivik_diag_{Guid.NewGuid():N}.bin";

    /// <summary>
    /// This must stay in sync with ArchivoTemporalNuevo and the remote path in ServicioPruebas. It
    /// allows lowercase hex only, with no other folder.
    /// </summary>
    private static readonly Regex ArchivoTemporal = new(
        @"^/data/local/tmp/pelrivik_diag_[0-9a-f]{32}\.bin$",
        RegexOptions.Compiled);

    // Formato de un serial de Android.
    private static readonly Regex Serial = new(
        @"^[A-Za-z0-9._:\-]{1,64}$",
        RegexOptions.Compiled);

    // Nombre de una propiedad del sistema que se puede leer con getprop.
    private static readonly Regex Propiedad = new(
        @"^[a-z0-9_.\-]{1,92}$",
        RegexOptions.Compiled);

    // Lo único que hay que leerle al bootloader.
    public static readonly IReadOnlyList<string> VariablesFastboot = new[]
    {
        "product", "version-bootloader", "current-slot", "secure", "unlocked",
    };

    // ---------------------------------------------------------------- adb

    /// <summary>
    /// Comandos que el diagnóstico usa y nada más. Todos son de lectura o de
    /// mover el único archivo del propio diagnóstico, y ninguno cambia la
    /// configuración del teléfono.
    /// </summary>
    private static readonly HashSet<string> ShellExactos = new(StringComparer.Ordinal)
    {
        "getprop",
        "dumpsys battery",
        "df -k /data",
        "cat /proc/meminfo",
        "cat /proc/cpuinfo",
        "cat /proc/uptime",
        "wm size",
        "wm density",
        "echo pelrivik_diag",
    };

    public static void Validar(Herramienta herramienta, IReadOnlyList<string> args)
    {
        if (args.Count == 0)
        {
            throw new ComandoNoPermitidoException("sin argumentos");
        }

        // Line breaks and NUL are rejected in every argument, the serial included, before any
        // other check.
        if (args.Any(a => a.Contains('\n') || a.Contains('\r') || a.Contains('\0')))
        {
            throw new ComandoNoPermitidoException("argumento con saltos de línea");
        }

        var lista = args.ToList();

        // `-s <serial>` elige el teléfono cuando hay más de uno conectado. No
        // cambia qué se hace con él, solo a cuál. Se abre una sola vez y se
        // exige que lo que viene sea un serial de verdad, no cualquier texto.
        if (lista.Count >= 2 && lista[0] == "-s")
        {
            // Only a leading "-s" pair is consumed. A second "-s" reaches AdbPermitido as the
            // command and is rejected.
            if (!Serial.IsMatch(lista[1]))
            {
                throw new ComandoNoPermitidoException("serial inválido");
            }

            lista = lista.Skip(2).ToList();

            if (lista.Count == 0)
            {
                throw new ComandoNoPermitidoException("comando vacío");
            }
        }

        // Any tool value other than Adb is checked against the fastboot rules.
        var acepta = herramienta == Herramienta.Adb
            ? AdbPermitido(lista)
            : FastbootPermitido(lista);

        if (!acepta)
        {
            throw new ComandoNoPermitidoException(
                $"{(herramienta == Herramienta.Adb ? "adb" : "fastboot")} {string.Join(' ', lista)}");
        }
    }

    /// <summary>
    /// Only a ComandoNoPermitidoException becomes false. Any other exception still propagates.
    /// </summary>
    public static bool EsPermitido(Herramienta herramienta, IReadOnlyList<string> args)
    {
        try
        {
            Validar(herramienta, args);
            return true;
        }
        catch (ComandoNoPermitidoException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------- adb

    private static bool AdbPermitido(List<string> a)
    {
        // a[0] always exists here, because Validar has already rejected an empty list.
        return a[0] switch
        {
            "version" or "start-server" or "get-state" => a.Count == 1,
            "devices" => a.Count == 1 || (a.Count == 2 && a[1] == "-l"),
            "shell" => a.Count == 2 && ShellPermitido(a[1]),

            // Solo el archivo del propio diagnóstico, en los dos sentidos y en
            // el mismo directorio fijo del teléfono.
            "push" => a.Count == 3
                      && EsRutaLocalSegura(a[1])
                      && ArchivoTemporal.IsMatch(a[2]),
            "pull" => a.Count == 3
                      && ArchivoTemporal.IsMatch(a[1])
                      && EsRutaLocalSegura(a[2]),

            _ => false,
        };
    }

    private static bool ShellPermitido(string comando)
    {
        // The match is exact and ordinal, so extra spaces or different case are rejected.
        if (ShellExactos.Contains(comando))
        {
            return true;
        }

        // `getprop NOMBRE` para leerle un dato puntual al teléfono. Solo se
        // deja leerlo; `setprop`, que sí cambia cosas, queda fuera.
        if (comando.StartsWith("getprop ", StringComparison.Ordinal)
            && Propiedad.IsMatch(comando[8..]))
        {
            return true;
        }

        // Borrar el archivo del diagnóstico una vez terminado, nada más.
        if (comando.StartsWith("rm -f ", StringComparison.Ordinal)
            && ArchivoTemporal.IsMatch(comando[6..]))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// La ruta de la máquina tiene que estar dentro del temporal del propio
    /// usuario y llevar el nombre que usa el diagnóstico. Sin esto se podría
    /// empujar o jalar cualquier archivo del disco.
    /// </summary>
    private static bool EsRutaLocalSegura(string ruta)
    {
        try
        {
            // GetFullPath resolves ".." segments before the prefix check, so a relative escape out
            // of the temp folder fails.
            var llegada = System.IO.Path.GetFullPath(ruta);
            var temporal = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());

            return llegada.StartsWith(temporal, StringComparison.OrdinalIgnoreCase)
                && System.IO.Path.GetFileName(llegada)
                     .StartsWith("pelrivik_diag_", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    // ---------------------------------------------------------------- fastboot

    private static bool FastbootPermitido(List<string> a)
    {
        return a[0] switch
        {
            "--version" => a.Count == 1,
            "devices" => a.Count == 1 || (a.Count == 2 && a[1] == "-l"),
            "getvar" => a.Count == 2 && VariablesFastboot.Contains(a[1]),
            _ => false,
        };
    }
}

public sealed class ComandoNoPermitidoException : InvalidOperationException
{
    public ComandoNoPermitidoException(string detalle)
        : base($"Comando bloqueado por seguridad: {detalle}")
    {
    }
}

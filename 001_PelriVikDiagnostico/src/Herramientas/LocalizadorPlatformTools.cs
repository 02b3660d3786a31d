using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Procesos;

namespace PelriVik.Diagnostico.Herramientas;

/// <summary>
/// Encuentra adb y fastboot: primero la carpeta que configura el técnico, después las
/// rutas habituales y, por último, el PATH. Si falta adb, se reporta con una indicación
/// clara (descargar SDK Platform-Tools).
/// </summary>
public sealed class LocalizadorPlatformTools
{
    /// <summary>Versión mínima de adb con la que validamos el equipo.</summary>
    public static readonly Version VersionMinima = new(1, 0, 39);

    private readonly IEjecutorProcesos _ejecutor;
    /// <summary>
    /// All existence checks go through this function, so passing one replaces the File.Exists
    /// lookups entirely.
    /// </summary>
    private readonly Func<string, bool> _existe;

    public LocalizadorPlatformTools(IEjecutorProcesos ejecutor, Func<string, bool>? existe = null)
    {
        _ejecutor = ejecutor;
        _existe = existe ?? File.Exists;
    }

    /// <summary>
    /// Carpetas donde buscar adb/fastboot, en orden de preferencia: la configurada, las
    /// variables de entorno de Android, rutas habituales y, al final, lo que reporte el PATH.
    /// </summary>
    public static IEnumerable<string> CarpetasCandidatas(string? rutaConfigurada)
    {
        if (!string.IsNullOrWhiteSpace(rutaConfigurada))
        {
            // Si la ruta elegida apunta al propio EXE se recorta a su carpeta.
            string ruta = rutaConfigurada.Trim().Trim('"');
            // Example: "C:\tools\adb.exe" yields "C:\tools"; if no parent folder comes back, the
            // trimmed text is used as is.
            yield return ruta.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(ruta) ?? ruta
                : ruta;
        }

        // ANDROID_SDK_ROOT is tried before ANDROID_HOME; a repeated folder is dropped later by
        // Distinct.
        foreach (string variable in new[] { "ANDROID_SDK_ROOT", "ANDROID_HOME" })
        {
            string? raiz = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(raiz))
                yield return Path.Combine(raiz, "platform-tools");
        }

        yield return Path.Combine(AppContext.BaseDirectory, "platform-tools");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Android", "platform-tools");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Android", "android-sdk", "platform-tools");
        yield return @"C:\platform-tools";
        yield return @"C:\Android\platform-tools";

        // Por último, las carpetas del PATH.
        string pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (string tramo in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return tramo.Trim().Trim('"');
    }

    /// <summary>Busca adb y fastboot y valida la versión ejecutándolos de verdad.</summary>
    public async Task<PlatformTools> LocalizarAsync(string? rutaConfigurada, CancellationToken ct = default)
    {
        string? adb = null;
        string? fastboot = null;
        string? origen = null;

        // Distinct keeps the first occurrence, so comparing folders without case keeps the
        // preference order intact.
        foreach (string carpeta in CarpetasCandidatas(rutaConfigurada).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string rutaAdb, rutaFastboot;
            try
            {
                rutaAdb = Path.Combine(carpeta, "adb.exe");
                rutaFastboot = Path.Combine(carpeta, "fastboot.exe");
            }
            catch (ArgumentException)
            {
                // A folder whose path cannot be combined is skipped rather than stopping the whole
                // search.
                continue;
            }

            // Nunca comprobamos sólo por carpeta: la ruta guardada podía apuntar a una carpeta sin el EXE.
            if (adb is null && _existe(rutaAdb)) { adb = rutaAdb; origen = carpeta; }
            // Each tool keeps its first hit, possibly from different folders; origen records adb's
            // folder only.
            if (fastboot is null && _existe(rutaFastboot)) fastboot = rutaFastboot;
            if (adb is not null && fastboot is not null) break;
        }

        if (adb is null)
        {
            // Whatever fastboot was found is still returned, so fastboot can work without adb.
            return new PlatformTools(null, fastboot, null, null, null,
                "No se encontró adb.exe. Descarga «SDK Platform-Tools for Windows» de Google, descomprímelo " +
                "y elige la carpeta platform-tools en Herramientas.");
        }

        // Un .exe puede abrir pero no funcionar (bloqueado, antivirus, incompleto): se comprueba de verdad.
        ResultadoProceso resultado = await _ejecutor.EjecutarAsync(adb, ["version"], TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        Version? version = ParserAdb.VersionAdb(resultado.Todo);
        string? problema = null;
        // An exit failure takes precedence over the age check, even when a version was parsed.
        if (!resultado.Exitoso || version is null)
        {
            problema = "adb.exe no respondió correctamente. Revisa que la carpeta platform-tools esté completa " +
                       "(adb.exe, AdbWinApi.dll y AdbWinUsbApi.dll).";
        }
        else if (version < VersionMinima)
        {
            // Example: 1.0.38 is older than the minimum 1.0.39 and is reported here.
            problema = $"La versión de adb ({version}) es muy antigua. Instala Platform-Tools reciente (mínimo {VersionMinima}).";
        }

        string? versionFastboot = null;
        // fastboot's version is only recorded, never checked, and stays null when its output has
        // no "fastboot version" line.
        if (fastboot is not null)
        {
            ResultadoProceso fb = await _ejecutor.EjecutarAsync(fastboot, ["--version"], TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            versionFastboot = PelriVik.Diagnostico.Fastboot.ParserFastboot.Version(fb.Todo);
        }

        return new PlatformTools(adb, fastboot, version, versionFastboot, origen, problema);
    }
}

using System.Diagnostics;
using System.IO;
using Velopack;
using Velopack.Sources;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Actualizador de PelriVik LC: lee un índice PROPIO (canal <c>lc</c>) y se actualiza solo,
/// de forma incremental, con Velopack.
///
/// <para>Para probar contra una carpeta local, define la variable de entorno
/// <c>PELRIVIK_ACTUALIZACIONES</c> apuntando a la carpeta del canal (ruta local o URL).</para>
/// </summary>
public static class Actualizador
{
    /// <summary>Ruta del canal dentro del bucket.</summary>
    public const string Canal = "lc";

    /// <summary>
    /// Default release index root; the channel folder name is appended to it, so the full source
    /// URL ends in "lc".
    /// </summary>
    private const string UrlBase =
        "https://updates.example/storage/v1/object/public/actualizaciones/";

    private static UpdateManager? _manager;

    private static UpdateManager Manager
    {
        get
        {
            // Built once on first use and reused; the environment variable is read only at that
            // moment, so changing it later in the session has no effect.
            if (_manager is null)
            {
                var carpeta = Environment.GetEnvironmentVariable("PELRIVIK_ACTUALIZACIONES");
                // Empty or unset variable means the public index; a value that is not an existing
                // folder is treated as a URL, and an existing folder is read from disk.
                IUpdateSource fuente = string.IsNullOrEmpty(carpeta)
                    ? new SimpleWebSource(UrlBase + Canal, null, 30)
                    : !Directory.Exists(carpeta)
                        ? new SimpleWebSource(carpeta, null, 30)
                        : new SimpleFileSource(new DirectoryInfo(carpeta));
                _manager = new UpdateManager(fuente, null, null);
            }
            return _manager;
        }
    }

    /// <summary>¿Esta copia se instaló con Setup.exe? En modo portable no hay a dónde actualizarse.</summary>
    public static bool Instalada
    {
        // Any exception while creating or querying the manager counts as "not installed", so
        // callers never see it throw.
        get { try { return Manager.IsInstalled; } catch { return false; } }
    }

    /// <summary>Versión instalada (la que puso el instalador); si no hay, la del .exe.</summary>
    public static string? VersionActual =>
        (Instalada ? Manager.CurrentVersion?.ToString() : null) ?? (System.Reflection.Assembly
            .GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0");

    public static async Task<(EstadoActualizacion estado, UpdateInfo? info)> BuscarAsync()
    {
        // Sin instalador no hay a dónde actualizarse: Velopack lanzaría y se leería como sin conexión.
        if (!Instalada) return (EstadoActualizacion.NoInstalada, null);
        try
        {
            // timeout corto: sin internet o con el bucket caído no debe congelar el arranque
            var info = await Manager.CheckForUpdatesAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // A null result means the index was read and no newer version exists, which is
            // different from the error states.
            return info is null
                ? (EstadoActualizacion.AlDia, null)
                : (EstadoActualizacion.Disponible, info);
        }
        catch (TimeoutException) { return (EstadoActualizacion.SinConexion, null); }
        catch { return (EstadoActualizacion.SinConexion, null); }
    }

    // Intenta apagar el servidor ADB si está corriendo. Si adb.exe está en uso, el
    // instalador de Velopack no puede sobrescribirlo y falla (fail-safe) sin mostrar
    // ningún error visible. Espera hasta 5 s a que el proceso salga antes de continuar.
    private static void DetenerServidorAdb()
    {
        // Every running adb process is handled, and each is disposed in finally even when its path
        // cannot be read.
        foreach (var proceso in Process.GetProcessesByName("adb"))
        {
            try
            {
                // Reading the main module can throw for processes of other users or bitness; the
                // empty catch skips that process.
                var ruta = proceso.MainModule?.FileName;
                if (string.IsNullOrEmpty(ruta)) continue;

                // The server is stopped by running that same adb.exe with kill-server, rather than
                // killing the process directly.
                var psi = new ProcessStartInfo(ruta, "kill-server")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(ruta),
                };
                using var kill = Process.Start(psi);
                kill?.WaitForExit(milliseconds: 5000);
            }
            catch { }
            finally { proceso.Dispose(); }
        }
    }

    /// <summary>
    /// Aplica la actualización sin interrumpir: baja lo que falte (parche incremental si
    /// existe) y, al cerrar, el helper cambia el .exe y reabre PelriVik solo.
    /// </summary>
    public static async Task InstalarAsync(UpdateInfo info, Action<int>? avance)
    {
        // The download finishes first, so a failed or cancelled download leaves the app running
        // with adb and the tray untouched.
        await Manager.DownloadUpdatesAsync(info, avance);
        // adb must be stopped before the apply helper starts, otherwise the files it holds cannot
        // be replaced.
        DetenerServidorAdb();
        BandejaSistema.SoltarParaActualizar();
        // The helper waits for this process to exit before swapping files, which is why the
        // process is killed right after.
        Manager.WaitExitThenApplyUpdates(info.TargetFullRelease, false, true);
        // Killing immediately means nothing after this call runs and no shutdown handlers execute.
        Process.GetCurrentProcess().Kill();
    }

    public static string VersionNueva(UpdateInfo info) =>
        info.TargetFullRelease.Version.ToString();

    /// <summary>Las novedades de la versión que se va a instalar (las notas del .nuspec, markdown).</summary>
    public static string Novedades(UpdateInfo info)
    {
        var notas = info.TargetFullRelease.NotesMarkdown;
        // Empty notes fall back to a generic message; non-empty notes are trimmed.
        return string.IsNullOrEmpty(notas) ? "Mejoras y correcciones." : notas.Trim();
    }
}

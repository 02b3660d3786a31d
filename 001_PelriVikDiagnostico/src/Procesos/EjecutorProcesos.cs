using System.Diagnostics;
using System.Text;

namespace PelriVik.Diagnostico.Procesos;

/// <summary>
/// Ejecuta herramientas externas con argumentos pasados por lista, salida leida de forma asincrona y
/// plazo maximo. Traduce "no se pudo arrancar" a un resultado sin iniciar.
/// </summary>
public sealed class EjecutorProcesos : IEjecutorProcesos
{
    /// <summary>
    /// Never throws when the tool cannot start; that case comes back as a not-started result.
    /// Caller cancellation is rethrown, while an expired time limit returns exit code -1 with
    /// whatever output was read.
    /// </summary>
    public async Task<ResultadoProceso> EjecutarAsync(
        string ejecutable,
        IReadOnlyList<string> argumentos,
        TimeSpan tiempoLimite,
        CancellationToken ct = default)
    {
        // Without the shell, arguments go through ArgumentList one by one, so no quoting or
        // escaping is built by hand.
        ProcessStartInfo info = new(ejecutable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = CarpetaDeTrabajo(ejecutable),
        };

        foreach (string argumento in argumentos)
        {
            info.ArgumentList.Add(argumento);
        }

        Stopwatch reloj = Stopwatch.StartNew();
        using Process proceso = new() { StartInfo = info };

        try
        {
            // Both readers start only after Start succeeds; the streams do not exist before it.
            if (!proceso.Start())
            {
                return ResultadoProceso.SinIniciar("No se pudo iniciar el proceso.");
            }
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception
                or InvalidOperationException
                or FileNotFoundException)
        {
            return ResultadoProceso.SinIniciar(exception.Message);
        }

        // Los lectores dreanan la salida de forma asincrona. Sin esto, la herramienta se
        // interbloquea cuando llena la tuberia.
        Task<string> salida = proceso.StandardOutput.ReadToEndAsync(CancellationToken.None);
        Task<string> error = proceso.StandardError.ReadToEndAsync(CancellationToken.None);

        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit is linked to the caller's token, so either one ends the wait; the check on ct
        // below tells them apart.
        limite.CancelAfter(tiempoLimite);

        try
        {
            await proceso.WaitForExitAsync(limite.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Matar(proceso);

            // Cancelacion pedida por el usuario: se deja subir. Es por plazo: se informa como tal.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            // Partial output is collected only after the kill, so the pipes close and the readers
            // can finish.
            string salidaParcial = await Leer(salida);
            string errorParcial = await Leer(error);
            return new ResultadoProceso(-1, salidaParcial, errorParcial, reloj.Elapsed, true, false);
        }

        // ExitCode is read only on the normal path, where the process has already exited.
        int codigo = proceso.ExitCode;
        string salidaTexto = await salida.ConfigureAwait(false);
        string errorTexto = await error.ConfigureAwait(false);

        return new ResultadoProceso(codigo, salidaTexto, errorTexto, reloj.Elapsed, false, false);
    }

    /// <summary>
    /// A rooted path runs from its own folder; a bare name or a missing folder falls back to the
    /// temp folder. Any path error also falls back there.
    /// </summary>
    private static string CarpetaDeTrabajo(string ejecutable)
    {
        try
        {
            string? carpeta = Path.IsPathRooted(ejecutable) ? Path.GetDirectoryName(ejecutable) : null;
            return !string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta)
                ? carpeta
                : Path.GetTempPath();
        }
        catch
        {
            return Path.GetTempPath();
        }
    }

    private static void Matar(Process p)
    {
        try
        {
            // No derriba arboles ajenos: solo este proceso.
            if (!p.HasExited)
            {
                p.Kill(entireProcessTree: false);
            }
        }
        catch
        {
            // El proceso pudo terminar entre la comprobacion y la orden. No hay nada mas que hacer.
        }
    }

    private static async Task<string> Leer(Task<string> tarea)
    {
        // Margen breve: si el proceso murio con un hijo heredando la tuberia, el hijo puede
        // mantenerla abierta y la lectura no acabaria nunca.
        return await Task.WhenAny(tarea, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false) == tarea
            ? await tarea.ConfigureAwait(false)
            : string.Empty;
    }
}

using System.Diagnostics;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Procesos;
using PelriVik.Diagnostico.Registro;
using PelriVik.Diagnostico.Seguridad;

namespace PelriVik.Diagnostico.Adb;

/// <summary>
/// Every call goes through EjecutarAsync, so all ADB commands are validated and logged; short shell
/// queries get 8 s, push/pull 90 s.
/// </summary>
public sealed class ClienteAdb : ClienteHerramienta, IClienteAdb
{
    private static readonly TimeSpan Corto = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan Transferencia = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Espera tras levantar el servidor ADB en una llamada, para que una enumeración que
    /// llega exactamente entonces no se pierda. Es propiedad para poder verificarla en pruebas.
    /// </summary>
    internal TimeSpan EsperaServidorNuevo { get; set; } = TimeSpan.FromMilliseconds(2000);

    public ClienteAdb(IEjecutorProcesos ejecutor, IRegistroTecnico registro)
        : base(ejecutor, registro, Herramienta.Adb) { }

    public async Task<IReadOnlyList<DispositivoAdb>> ListarAsync(CancellationToken ct = default)
    {
        // Without a configured adb the list is empty, which diagnosis reads as no device found.
        if (!Disponible) return [];
        var r = await EjecutarAsync(["devices", "-l"], TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);

        // La primera consulta de la sesión levanta el servidor (`* daemon started ...`) y a
        // veces devuelve la lista vacía en ese mismo intento. Se reintenta una vez y el
        // algoritmo de diagnóstico interpreta ese resultado como "equipo no encontrado".
        if (r.Exitoso && ParserAdb.ServidorRecienIniciado(r.Todo)
            && ParserAdb.Dispositivos(r.Salida).Count == 0)
        {
            // Se espera a que el servidor termine de arrancar y se hace UN solo intento más.
            await Task.Delay(EsperaServidorNuevo, ct).ConfigureAwait(false);
            // At most one retry: if the restarted server still lists nothing, the empty result
            // stands.
            r = await EjecutarAsync(["devices", "-l"], TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
        }

        // A failed run also yields an empty list, so an adb error and "no device" look the same to
        // callers.
        return r.Exitoso ? ParserAdb.Dispositivos(r.Salida) : [];
    }

    public async Task<IReadOnlyDictionary<string, string>> GetpropAsync(string serial, CancellationToken ct = default)
    {
        var r = await EjecutarAsync(["-s", serial, "shell", "getprop"], Corto, ct).ConfigureAwait(false);
        // On failure an empty dictionary is returned, never null, so callers can look up keys
        // without a null check.
        return r.Exitoso ? ParserAdb.Getprop(r.Salida) : new Dictionary<string, string>();
    }

    public Task<ResultadoProceso> ShellAsync(string serial, string comando, CancellationToken ct = default)
        => EjecutarAsync(["-s", serial, "shell", comando], Corto, ct);

    public async Task<(bool ok, double ms, bool agotado, string? error)> PingAsync(string serial, TimeSpan limite, CancellationToken ct = default)
    {
        // Timed around the whole process run, so the measured latency includes process start-up,
        // not just the device's round trip.
        var sw = Stopwatch.StartNew();
        var r = await EjecutarAsync(["-s", serial, "shell", "echo pelrivik_diag"], limite, ct).ConfigureAwait(false);
        // Success requires the echoed marker in the output, not just exit code 0, so a shell that
        // runs but doesn't echo counts as a failure.
        var ok = r.Exitoso && r.Salida.Contains("pelrivik_diag", StringComparison.Ordinal);
        // Error is null on success, "tiempo agotado" on timeout, otherwise the trimmed combined
        // output of the tool.
        return (ok, sw.Elapsed.TotalMilliseconds, r.TiempoAgotado, ok ? null : r.TiempoAgotado ? "tiempo agotado" : r.Todo.Trim());
    }

    public Task<ResultadoProceso> PushAsync(string serial, string local, string remoto, CancellationToken ct = default)
        => EjecutarAsync(["-s", serial, "push", local, remoto], Transferencia, ct);

    public Task<ResultadoProceso> PullAsync(string serial, string remoto, string local, CancellationToken ct = default)
        => EjecutarAsync(["-s", serial, "pull", remoto, local], Transferencia, ct);
}

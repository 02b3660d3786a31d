/*
 * Builds a device's hardware and software record over ADB for one serial. It reads the getprop
 * properties once, then runs seven shell commands one after another. Each command's output goes to
 * a ParserAdb method only when there is output. Intentar wraps every ADB call so that any failure
 * except cancellation becomes a default value, which leaves the matching field null. Primero picks
 * the first non-blank property from a list of fallback keys, and MezclarSoc joins the CPU model
 * with the SoC name.
 */
using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Procesos;

namespace PelriVik.Diagnostico.Servicios;

/// <summary>
/// Recolecta la ficha de hardware y software de un equipo por ADB.
///
/// Tolerante a fallos: si un dato no se puede leer, queda en null y el resto sigue.
/// </summary>
public sealed class ServicioInfo
{
    private readonly IClienteAdb _adb;

    public ServicioInfo(IClienteAdb adb)
    {
        _adb = adb;
    }

    public async Task<InfoDispositivo> LeerAsync(string serial, CancellationToken ct = default)
    {
        // If getprop fails, the empty dictionary makes every later Primero lookup return null
        // instead of throwing.
        var props = await Intentar<IReadOnlyDictionary<string, string>>(
                () => _adb.GetpropAsync(serial, ct), new Dictionary<string, string>())
            .ConfigureAwait(false);

        async Task<string?> Shell(string comando)
        {
            var r = await Intentar<ResultadoProceso?>(
                async () => await _adb.ShellAsync(serial, comando, ct).ConfigureAwait(false),
                null).ConfigureAwait(false);
            // Output is used only when the process reported success. A thrown call or a failed
            // exit gives null, and the caller then skips parsing that item.
            return r is { Exitoso: true } ? r.Salida : null;
        }

        var bateria = await Shell("dumpsys battery").ConfigureAwait(false);
        var df = await Shell("df -k /data").ConfigureAwait(false);
        var mem = await Shell("cat /proc/meminfo").ConfigureAwait(false);
        var cpu = await Shell("cat /proc/cpuinfo").ConfigureAwait(false);
        var size = await Shell("wm size").ConfigureAwait(false);
        var dens = await Shell("wm density").ConfigureAwait(false);
        var uptime = await Shell("cat /proc/uptime").ConfigureAwait(false);

        (long Total, long Libre)? almac = df is null ? null : ParserAdb.Almacenamiento(df);
        (long Total, long? Libre)? ram = mem is null ? null : ParserAdb.Memoria(mem);
        // Without cpuinfo output, both the model and the core count stay null.
        var (cpuModelo, cpuNucleos) = cpu is null ? (null, null) : ParserAdb.Cpu(cpu);
        // Keys are tried in this order, so ro.soc.model wins over the board platform and
        // ro.hardware is the last fallback.
        string? soc = Primero(props, "ro.soc.model", "ro.board.platform", "ro.hardware");
        string? fabricante = Primero(props, "ro.product.manufacturer", "ro.product.brand");
        string? modelo = Primero(props, "ro.product.model");
        string? androidV = Primero(props, "ro.build.version.release");
        string? apiV = Primero(props, "ro.build.version.sdk");
        string? build = Primero(props, "ro.build.display.id", "ro.build.id");
        string? parche = Primero(props, "ro.build.version.security_patch");

        return new InfoDispositivo(
            Fabricante: fabricante,
            Modelo: modelo,
            Android: androidV,
            Sdk: apiV,
            Build: build,
            ParcheSeguridad: parche,
            Bateria: bateria is null ? null : ParserAdb.Bateria(bateria),
            AlmacenamientoTotalKb: almac?.Total,
            AlmacenamientoLibreKb: almac?.Libre,
            RamTotalKb: ram?.Total,
            RamDisponibleKb: ram?.Libre,
            Cpu: MezclarSoc(cpuModelo, soc),
            Nucleos: cpuNucleos,
            Abi: Primero(props, "ro.product.cpu.abi"),
            Pantalla: size is null ? null : ParserAdb.Pantalla(size),
            Densidad: dens is null ? null : ParserAdb.Densidad(dens),
            TiempoEncendido: uptime is null ? null : ParserAdb.TiempoEncendido(uptime));
    }

    private static async Task<T> Intentar<T>(Func<Task<T>> f, T porDefecto)
    {
        // Cancellation is rethrown so the token stops the whole read instead of being recorded as
        // a missing value.
        try { return await f().ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { return porDefecto; }
    }

    /// <summary>
    /// A key that is present but blank is skipped. For example, an empty ro.product.manufacturer
    /// with ro.product.brand "X" yields "X".
    /// </summary>
    private static string? Primero(IReadOnlyDictionary<string, string> props, params string[] claves) =>
        claves.Select(k => props.TryGetValue(k, out var v) ? v : null)
              .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Agrega el SoC entre paréntesis al modelo de CPU, salvo que ya lo contenga.
    /// </summary>
    private static string? MezclarSoc(string? cpu, string? soc)
    {
        // When either part is missing, whichever one exists is returned, or null if both are
        // missing.
        if (cpu is null || soc is null) return cpu ?? soc;
        // For example, cpu "Octa-core" with soc "mt6765" gives "Octa-core (mt6765)". A cpu text
        // that already contains the soc, ignoring case, is returned unchanged.
        return cpu.Contains(soc, StringComparison.OrdinalIgnoreCase) ? cpu : $"{cpu} ({soc})";
    }
}

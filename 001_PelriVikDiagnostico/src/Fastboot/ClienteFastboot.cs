using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Procesos;
using PelriVik.Diagnostico.Registro;
using PelriVik.Diagnostico.Seguridad;

namespace PelriVik.Diagnostico.Fastboot;

/// <summary>
/// Operaciones de sólo lectura sobre fastboot: listar dispositivos y leer variables.
/// </summary>
public sealed class ClienteFastboot : ClienteHerramienta, IClienteFastboot
{
    public ClienteFastboot(IEjecutorProcesos ejecutor, IRegistroTecnico registro)
        : base(ejecutor, registro, Seguridad.Herramienta.Fastboot)
    {
    }

    /// <summary>Dispositivos que responden en modo fastboot.</summary>
    public async Task<IReadOnlyList<DispositivoFastboot>> ListarAsync(CancellationToken ct = default)
    {
        // With Disponible false no process is started and the result is an empty list.
        if (!Disponible) return [];
        var r = await EjecutarAsync(["devices", "-l"], TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        // fastboot suele escribir por stderr; si falla pero no devolvió nada, no hay dispositivos.
        return r.Exitoso || r.Todo.Length > 0 ? ParserFastboot.Dispositivos(r.Todo) : [];
    }

    /// <summary>
    /// Lectura de variables de fastboot, cada una con tiempo máximo propio y tolerante a faltantes.
    /// </summary>
    public async Task<InfoFastboot> LeerVariablesAsync(string serial, CancellationToken ct = default)
    {
        var vars = new Dictionary<string, string?>();
        foreach (string nombre in GuardaComandos.VariablesFastboot)
        {
            // Variables are read one by one, so the worst case is count times 8 s; five names can
            // take 40 s.
            var r = await EjecutarAsync(["-s", serial, "getvar", nombre], TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
            // A timed-out read is blank even if part of the output arrived.
            vars[nombre] = r.TiempoAgotado ? null : ParserFastboot.Variable(r.Todo, nombre);
        }
        return ParserFastboot.Info(vars);
    }
}

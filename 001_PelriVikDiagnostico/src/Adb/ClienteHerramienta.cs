using PelriVik.Diagnostico.Procesos;
using PelriVik.Diagnostico.Registro;
using PelriVik.Diagnostico.Seguridad;

namespace PelriVik.Diagnostico.Adb;

/// <summary>
/// Base de todos los clientes de herramientas externas. Concentra la ejecución, la
/// validación por <see cref="GuardaComandos"/> y el registro técnico, de modo que ningún
/// subcliente pueda saltarse la seguridad (requisito de la especificación, Sección 39).
/// </summary>
public abstract class ClienteHerramienta
{
    private readonly IEjecutorProcesos _ejecutor;
    protected readonly IRegistroTecnico Registro;
    private readonly Herramienta _herramienta;

    protected ClienteHerramienta(IEjecutorProcesos ejecutor, IRegistroTecnico registro, Herramienta herramienta)
    {
        _ejecutor = ejecutor;
        Registro = registro;
        _herramienta = herramienta;
    }

    /// <summary>Ruta del ejecutable. Si es <c>null</c>, la herramienta no está disponible.</summary>
    public string? Ruta { get; set; }

    public bool Disponible => Ruta is not null;

    /// <summary>
    /// Ejecuta la herramienta con los <paramref name="args"/> ya validados. Todos los clientes pasan por aquí.
    /// </summary>
    protected async Task<ResultadoProceso> EjecutarAsync(IReadOnlyList<string> args, TimeSpan limite, CancellationToken ct)
    {
        // Validation runs before the Ruta check, so a forbidden command throws even when the tool
        // isn't configured.
        GuardaComandos.Validar(_herramienta, args); // lanza si un consumidor intenta lo que no debe

        // Returns a not-started result rather than throwing, letting callers treat a missing tool
        // like a failed run.
        if (Ruta is null)
            return ResultadoProceso.SinIniciar($"{_herramienta} no está configurado.");

        var r = await _ejecutor.EjecutarAsync(Ruta, args, limite, ct).ConfigureAwait(false);

        // El serial va en los argumentos (-s <serial>); se enmascara antes de registrar.
        var enmascarados = args.Select((a, i) => i > 0 && args[i - 1] == "-s"
            ? RegistroTecnico.EnmascararSerial(a) : a);

        // Logged after execution so code, duration and timeout are recorded; only the value right
        // after "-s" is masked, so a serial passed any other way reaches the log as is.
        Registro.Registrar(_herramienta == Herramienta.Adb ? "adb" : "fastboot", new Dictionary<string, object?>
        {
            ["comando"] = string.Join(' ', enmascarados),
            ["codigo"] = r.CodigoSalida,
            ["ms"] = (int)r.Duracion.TotalMilliseconds,
            ["tiempoAgotado"] = r.TiempoAgotado,
            ["error"] = r.Exitoso ? null : r.Error
        });

        return r;
    }
}

namespace PelriVik.Diagnostico.Procesos;

/// <summary>
/// Ejecuta una herramienta externa y captura su salida.
/// </summary>
public interface IEjecutorProcesos
{
    /// <summary>Corre la herramienta con sus argumentos dentro del tiempo límite indicado.</summary>
    Task<ResultadoProceso> EjecutarAsync(string ejecutable, IReadOnlyList<string> argumentos, TimeSpan tiempoLimite, CancellationToken ct = default);
}

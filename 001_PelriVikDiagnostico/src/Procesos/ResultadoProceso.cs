namespace PelriVik.Diagnostico.Procesos;

/// <summary>
/// Resultado de ejecutar un proceso externo (adb, fastboot, pm…).
/// </summary>
public sealed record ResultadoProceso(
    int CodigoSalida,
    string Salida,
    string Error,
    TimeSpan Duracion,
    bool TiempoAgotado = false,
    bool NoSeInicio = false)
{
    /// <summary>El proceso terminó sin incidencias (código 0 y sin timeout).</summary>
    public bool Exitoso => !TiempoAgotado && !NoSeInicio && CodigoSalida == 0;

    /// <summary>ADB a veces escribe resultados por stderr; se concatena ambos para análisis.</summary>
    public string Todo => string.IsNullOrEmpty(Error)
        ? Salida
        : (string.IsNullOrEmpty(Salida) ? Error : Salida + "\n" + Error);

    public static ResultadoProceso SinIniciar(string motivo)
        => new(-1, string.Empty, motivo, TimeSpan.Zero, false, true);
}

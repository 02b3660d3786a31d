/*
 * Immutable records summarize a transfer run and a stability run, where speeds, silent time and
 * error text may be null.
 */
namespace PelriVik.Diagnostico.Modelos;
public sealed record ResultadoTransferencia(
    bool Completada,
    long Bytes,
    bool HashCoincide,
    double? VelocidadSubidaMBs,
    double? VelocidadBajadaMBs,
    bool ArchivoTemporalBorrado,
    string? Error);
/// <summary>
/// Counts and durations are stored as given, and Cancelada only flags an interrupted run.
/// </summary>
public sealed record ResultadoEstabilidad(
    TimeSpan Duracion,
    int Muestras,
    int Desconexiones,
    int Reconexiones,
    int Errores,
    TimeSpan? TiempoSinComunicacion,
    bool Cancelada);

/*
 * Immutable records hold fastboot properties with a labeled list view, and tallies of attempts,
 * successes, latencies and timeouts.
 */
namespace PelriVik.Diagnostico.Modelos;
public sealed record InfoFastboot(
    string Producto,
    string Bootloader,
    string Slot,
    string Seguro,
    string Desbloqueado)
{
    /// <summary>
    /// Pairs each property with a fixed display label, in a set order.
    /// </summary>
    public IReadOnlyList<Dato> ComoLista() => new List<Dato>
    {
        new("Producto", Producto),
        new("Bootloader", Bootloader),
        new("Slot activo", Slot),
        new("Arranque seguro", Seguro),
        new("Bootloader desbloqueado", Desbloqueado),
    };
}
public sealed record ResultadoComunicacion(
    int Intentos,
    int Exitosos,
    double? LatenciaPromedioMs,
    double? LatenciaMaximaMs,
    int TiemposAgotados)
{
    /// <summary>
    /// Zero attempts yields 0 instead of dividing by zero; 3 successes out of 4 attempts gives
    /// 0.75.
    /// </summary>
    public double TasaExito => Intentos == 0 ? 0 : (double)Exitosos / Intentos;
}

namespace PelriVik.Core.Respaldo;

/// <summary>
/// Qué se hizo con un módulo al importar.
/// </summary>
public sealed class ResultadoModulo
{
    public ModuloRespaldo Modulo { get; init; }

    /// <summary>
    /// Registros que no existían y se añadieron.
    /// </summary>
    public int Nuevos { get; set; }

    /// <summary>
    /// Registros que ya existían y se dejaron como están.
    /// </summary>
    public int Omitidos { get; set; }

    public List<string> Errores { get; } = new();

    /// <summary>
    /// Stock added to records that already existed, counted separately from Nuevos and Omitidos.
    /// </summary>
    public int StockSumado { get; set; }
}

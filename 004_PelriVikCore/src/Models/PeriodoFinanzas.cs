namespace PelriVik.Core.Models;

/// <summary>
/// Filtro de tiempo del dashboard de finanzas.
/// </summary>
public enum PeriodoFinanzas
{
    Dia,
    Semana,
    Mes,
    /// <summary>
    /// Unlike the other values, Rango needs explicit start and end dates from the caller.
    /// </summary>
    Rango
}

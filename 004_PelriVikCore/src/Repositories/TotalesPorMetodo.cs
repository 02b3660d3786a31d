/*
 * Holds income and expense totals split into cash and non-cash, each set only when the object is
 * initialized.
 */
namespace PelriVik.Core.Repositories;

public sealed class TotalesPorMetodo
{
    public double IngresosEfectivo { get; init; }
    public double IngresosNoEfectivo { get; init; }
    public double GastosEfectivo { get; init; }
    public double GastosNoEfectivo { get; init; }
}

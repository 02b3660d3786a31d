using PelriVik.Core.Repositories;

namespace PelriVik.Core.Models;

public static class PeriodoFinanzasExtensions
{
    /// <summary>
    /// Unknown enum values fall back to their identifier name, so adding a member never throws
    /// here.
    /// </summary>
    public static string Etiqueta(this PeriodoFinanzas p) => p switch
    {
        PeriodoFinanzas.Dia => "Día",
        PeriodoFinanzas.Semana => "Semana",
        PeriodoFinanzas.Mes => "Mes",
        PeriodoFinanzas.Rango => "Rango",
        _ => p.ToString()
    };
}

/// <summary>
/// Financial view of one delivered repair; every derived figure is computed from the init-only
/// amounts, so it never goes stale.
/// </summary>
public sealed class ReparacionResumen
{
    public long DispositivoId { get; init; }
    public string ClienteNombre { get; init; }
    public DateTime FechaEntrega { get; init; }
    public string Tipo { get; init; } = string.Empty;
    public string Marca { get; init; } = string.Empty;
    public string Modelo { get; init; } = string.Empty;
    /// <summary>Total que nos pagó el cliente por la reparación (farillería + piezas).</summary>
    public double TotalReparacion { get; init; }
    /// <summary>Mano de obra de la reparación (lo que ganamos por hacerla).</summary>
    public double CostoReparacion { get; init; }
    /// <summary>Lo que gastamos comprando las piezas sueltas.</summary>
    public double CostoMateriales { get; init; }
    /// <summary>Ganancia que generan las piezas vendidas en esta reparación (PrecioVenta - CostoUnitario). No depende de que estén pagadas.</summary>
    public double UtilidadPiezas { get; init; }
    /// <summary>Utilidad total: mano de obra + utilidad por piezas. No depende de la cobranza.</summary>
    public double UtilidadTotal => Math.Max(0, CostoReparacion - CostoMateriales) + UtilidadPiezas;
    /// <summary>Parte de la utilidad que ya cobramos (no excede lo que pagó el cliente).</summary>
    public double Utilidad => Math.Min(UtilidadTotal, TotalReparacion);
    /// <summary>
    /// Never negative because Utilidad is at most UtilidadTotal; e.g. total 500 (labor 400 −
    /// materials 100, plus 200 from parts), client paid 350: Utilidad 350, pending 150.
    /// </summary>
    public double UtilidadPendiente => Math.Max(0, UtilidadTotal - Utilidad);
}

/// <summary>
/// Pairs a sale with its line items for per-period reports.
/// </summary>
public sealed class VentaConItems
{
    public Venta Venta { get; init; } = new();
    public List<VentaItem> Items { get; init; } = new();
    /// <summary>Utilidad real de la venta: Σ(PrecioUnitario − CostoUnitario) × Cantidad de sus items.
    /// Solo ingresos comerciales (tienda, combos), independiente de reparaciones e ingresos manuales.</summary>
    public double Utilidad => Items.Count > 0
        ? Items.Sum(i => i.Ganancia)
        : Venta.Total;
}

/// <summary>
/// Period totals; only the three stored income streams and gastos feed the derived figures below.
/// </summary>
public sealed class ResumenFinanzas
{
    // Ingresos BRUTOS por stream
    public double IngresosReparaciones { get; init; }
    public double IngresosTienda { get; init; }
    public double IngresosManuales { get; init; }

    // Utilidad que da cada stream (ingreso − su costo)
    public double UtilidadReparaciones { get; init; }
    public double UtilidadTienda { get; init; }

    public double CostoRepuestos { get; init; }
    public double TotalGastos { get; init; }

    /// <summary>
    /// Gross income, counting manual income in full.
    /// </summary>
    public double IngresosTotal => IngresosReparaciones + IngresosTienda + IngresosManuales;
    /// <summary>Costo de la mercancía vendida en tienda (lo que costaron los productos/piezas).</summary>
    public double CostoMercanciaVendida => Math.Max(0, IngresosTienda - UtilidadTienda);
    /// <summary>
    /// Manual income has no cost, so it enters net profit whole; e.g. repairs 300 + store 200 +
    /// manual 50 − expenses 120 = 430.
    /// </summary>
    public double UtilidadNeta => UtilidadReparaciones + UtilidadTienda + IngresosManuales - TotalGastos;

    // Alias para compatibilidad
    public double TotalVentas => IngresosTotal;
    /// <summary>
    /// Only store taxes are tracked; TotalImpuestos mirrors this value.
    /// </summary>
    public double TotalImpuestosTienda { get; init; }
    public double TotalImpuestos => TotalImpuestosTienda;
    public double GananciaNeta => UtilidadNeta;
}

public sealed class PeriodoData
{
    public ResumenFinanzas Resumen { get; init; } = new();
    public List<ReparacionResumen> Reparaciones { get; init; } = new();
    public List<VentaConItems> Ventas { get; init; } = new();
    public List<IngresoManual> IngresosManuales { get; init; } = new();
    public List<Gasto> Gastos { get; init; } = new();
}

/// <summary>
/// One bar of the income/expense chart; Etiqueta is the period label shown on the axis.
/// </summary>
public sealed class BarDataPunto
{
    public string Etiqueta { get; init; } = string.Empty;
    public double Ingresos { get; init; }
    public double Gastos { get; init; }
    public double Utilidad { get; init; }
}

/// <summary>
/// State of a cash close; EfectivoEsperado is the cash the drawer should hold, and
/// TotalesCalculados stays null until totals are computed.
/// </summary>
public sealed class EstadoCierre
{
    public bool EnProceso { get; init; }
    public long SessionId { get; init; }
    public TotalesPorMetodo? TotalesCalculados { get; init; }
    public double EfectivoEsperado { get; init; }
}

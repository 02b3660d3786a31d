/*
 * Holds one cash-register cut as a row of cortes_caja, with three income totals, total expenses
 * and a stored final balance. Two read-only sums are derived from those fields in memory.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

// ══════════════════════════════════════════════════════════════════════════════
// CorteCaja.cs
// ══════════════════════════════════════════════════════════════════════════════
[Table("cortes_caja")]
public class CorteCaja : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("ingresosreparaciones")]
    public double IngresosReparaciones { get; set; }

    [Column("ingresosventas")]
    public double IngresosVentas { get; set; }

    [Column("ingresosmanuales")]
    public double IngresosManuales { get; set; }

    [Column("totalgastos")]
    public double TotalGastos { get; set; }

    [Column("saldofinal")]
    public double SaldoFinal { get; set; }

    [Column("fechacorte")]
    public string FechaCorte { get; set; } = string.Empty;

    [Column("notas")]
    public string Notas { get; set; } = string.Empty;

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }

    [Column("created_at")]
    public string? CreatedAt { get; set; }

    [Column("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Example: repairs 500, sales 300 and manual 200 give TotalIngresos 1000, and with TotalGastos
    /// 400 GananciaNeta is 600. SaldoFinal is a separate stored field, and neither sum reads or
    /// updates it.
    /// </summary>
    public double TotalIngresos => IngresosReparaciones + IngresosVentas + IngresosManuales;
    public double GananciaNeta  => TotalIngresos - TotalGastos;
}

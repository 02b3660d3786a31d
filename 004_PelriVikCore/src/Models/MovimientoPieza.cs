/*
 * Maps the movimientos_pieza table to a Postgrest model, one stock movement per row: a type,
 * quantity and unit cost for the Pieza named by PiezaId. Unlike most models here, it has no
 * sync_id or updated_at column.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("movimientos_pieza")]
public class MovimientoPieza : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("piezaid")]
    public long PiezaId { get; set; }

    [Column("tipo")]
    public string Tipo { get; set; } = string.Empty;

    [Column("cantidad")]
    public int Cantidad { get; set; }

    [Column("costounitario")]
    public double CostoUnitario { get; set; }

    /// <summary>
    /// It is nullable, so a movement can be stored without a supplier.
    /// </summary>
    [Column("proveedorid")]
    public long? ProveedorId { get; set; }

    [Column("referencia")]
    public string Referencia { get; set; } = string.Empty;

    [Column("nota")]
    public string Nota { get; set; } = string.Empty;

    [Column("fecha")]
    public string Fecha { get; set; } = string.Empty;
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("created_at")]
    public string? CreatedAt { get; set; }
}

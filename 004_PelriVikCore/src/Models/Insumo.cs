/*
 * Maps the insumos table to a Postgrest model describing a supply item with its unit, stock,
 * minimum stock, unit cost, supplier name and active flag. Creation and sync dates are strings.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("insumos")]
public class Insumo : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("nombre")]
    public string Nombre { get; set; } = string.Empty;

    [Column("descripcion")]
    public string Descripcion { get; set; } = string.Empty;

    [Column("unidad")]
    public string Unidad { get; set; } = "pza";

    /// <summary>
    /// With ignoreOnUpdate: true, Stock is never sent in update payloads, so a changed value
    /// persists only on insert.
    /// </summary>
    [Column("stock", ignoreOnUpdate: true)]
    public int Stock { get; set; }

    /// <summary>
    /// The minimum defaults to 1, not 0.
    /// </summary>
    [Column("stockminimo")]
    public int StockMinimo { get; set; } = 1;

    [Column("costounitario")]
    public double CostoUnitario { get; set; }

    [Column("proveedor")]
    public string Proveedor { get; set; } = string.Empty;

    [Column("activo")]
    public bool Activo { get; set; } = true;

    [Column("fechacreacion")]
    public string FechaCreacion { get; set; } = string.Empty;
    [Column("sync_id")]
    public string? SyncId { get; set; }
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("created_at")]
    public string? CreatedAt { get; set; }
    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

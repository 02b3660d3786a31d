using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

/// <summary>
/// Pieza montada en una orden de reparación (SQLite `piezasorden`). De inventario cuando
/// PiezaId apunta a una `piezas` existente; libre (PiezaId null) cuando el técnico la
/// registró a mano sin existencias.
/// </summary>
[Table("piezas_orden")]
public class PiezaOrden : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }
    [Column("dispositivoid")] public long DispositivoId { get; set; }
    /// <summary>
    /// Null marks a part entered by hand with no stock record. A value links the part to an
    /// existing inventory part.
    /// </summary>
    [Column("piezaid")] public long? PiezaId { get; set; }
    /// <summary>
    /// New rows default to the inventory kind, so a hand-entered part must set this explicitly.
    /// </summary>
    [Column("tipopieza")] public string TipoPieza { get; set; } = "DEL_INVENTARIO";
    [Column("nombre")] public string Nombre { get; set; } = string.Empty;
    [Column("costounitario")] public double CostoUnitario { get; set; }
    [Column("precioventa")] public double PrecioVenta { get; set; }
    /// <summary>
    /// Defaults to one unit, so a row saved without a quantity still counts once.
    /// </summary>
    [Column("cantidad")] public int Cantidad { get; set; } = 1;
    [Column("fecha")] public string Fecha { get; set; } = string.Empty;

    [Column("sync_id")] public string? SyncId { get; set; }
    [Column("empresa_id")] public string? EmpresaId { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }
}

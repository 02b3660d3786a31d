/*
 * Maps the piezas table to a Postgrest model for a part in inventory, with identifying codes,
 * category, type, stock levels, cost and sale price. It also holds supplier link, active flag and
 * string timestamps. Defaults give a new part category "General", type "ORIGINAL", unit "pieza"
 * and minimum stock 1.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("piezas")]
public class Pieza : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("nombre")]
    public string Nombre { get; set; } = string.Empty;

    [Column("codigopieza")]
    public string CodigoPieza { get; set; } = string.Empty;

    [Column("descripcion")]
    public string Descripcion { get; set; } = string.Empty;

    [Column("categoria")]
    public string Categoria { get; set; } = "General";

    [Column("tipopieza")]
    public string TipoPieza { get; set; } = "ORIGINAL";

    /// <summary>
    /// With ignoreOnUpdate: true, StockActual is never written by an update. Setting it on a loaded
    /// Pieza and updating leaves the stored stock unchanged; only inserts send it.
    /// </summary>
    [Column("stockactual", ignoreOnUpdate: true)]
    public int StockActual { get; set; }

    [Column("stockminimo")]
    public int StockMinimo { get; set; } = 1;

    [Column("unidad")]
    public string Unidad { get; set; } = "pieza";

    [Column("costounitario")]
    public double CostoUnitario { get; set; }

    /// <summary>
    /// The margin per unit is PrecioVenta minus CostoUnitario. For example, a cost of 120 and a
    /// price of 200 give 80 per piece.
    /// </summary>
    [Column("precioventa")]
    public double PrecioVenta { get; set; }

    [Column("proveedorid")]
    public long? ProveedorId { get; set; }

    /// <summary>
    /// This field and FechaGeneracionCodigo are nullable, so a part can exist with neither set.
    /// </summary>
    [Column("codigopelrivik")]
    public string? CodigoPelrivik { get; set; }

    [Column("fechageneracioncodigo")]
    public string? FechaGeneracionCodigo { get; set; }

    [Column("activa")]
    public bool Activa { get; set; } = true;

    [Column("fechacreacion")]
    public string FechaCreacion { get; set; } = string.Empty;
    [Column("sync_id")]
    public string? SyncId { get; set; }
    [Column("deleted_at")]
    public string? DeletedAt { get; set; }
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("usuario_id")]
    public string? UsuarioId { get; set; }
    [Column("created_at")]
    public string? CreatedAt { get; set; }
    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

/*
 * Maps a sale and its line items to the ventas and venta_items tables for Supabase Postgrest. Each
 * item points to its sale through VentaId and stores the accessory's name, category, unit price
 * and cost itself. Profit per line is computed locally and is not serialized.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("ventas")]
public class Venta : BaseModel
{
    /// <summary>
    /// The false flag leaves the key out of insert payloads, so a new row can go out with a null Id
    /// and the database assigns one.
    /// </summary>
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    // Opcional: venta sin cliente. Se envía NULL cuando no se eligió cliente.
    [Column("clienteid")]
    public long? ClienteId { get; set; }

    /// <summary>
    /// Dates and timestamps are plain strings, not DateTime, so their format is whatever the writer
    /// put there.
    /// </summary>
    [Column("fechaventa")]
    public string FechaVenta { get; set; } = string.Empty;

    [Column("subtotal")]
    public double Subtotal { get; set; }

    [Column("descuento")]
    public double Descuento { get; set; }

    [Column("impuesto")]
    public double Impuesto { get; set; }

    [Column("total")]
    public double Total { get; set; }

    [Column("entregado")]
    public bool Entregado { get; set; }

    [Column("notas")]
    public string Notas { get; set; } = string.Empty;

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("deleted_at")]
    public string? DeletedAt { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }

    [Column("created_at")]
    public string? CreatedAt { get; set; }

    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

[Table("venta_items")]
public class VentaItem : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("ventaid")]
    public long VentaId { get; set; }

    [Column("accesorioid")]
    public long AccesorioId { get; set; }

    [Column("nombreaccesorio")]
    public string NombreAccesorio { get; set; } = string.Empty;

    [Column("categoriaaccesorio")]
    public string CategoriaAccesorio { get; set; } = string.Empty;

    /// <summary>
    /// A new line starts at one unit.
    /// </summary>
    [Column("cantidad")]
    public int Cantidad { get; set; } = 1;

    [Column("preciounitario")]
    public double PrecioUnitario { get; set; }

    [Column("preciocosto")]
    public double PrecioCosto { get; set; }

    [Column("variante_id")]
    public long? VarianteId { get; set; }

    /// <summary>
    /// Derived and excluded from JSON. For example, a price of 150, a cost of 100 and a quantity of
    /// 3 give a profit of 150.
    /// </summary>
    [JsonIgnore]
    public double Ganancia => (PrecioUnitario - PrecioCosto) * Cantidad;

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }

    [Column("created_at")]
    public string? CreatedAt { get; set; }

    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

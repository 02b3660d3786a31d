/*
 * Maps one purchase line to a row of compra_items: CompraId ties it to its purchase, and TipoItem
 * plus one of three nullable catalog ids say which item was bought.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("compra_items")]
public class CompraItem : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of insert payloads, so the database assigns it, and a new object
    /// holds null here.
    /// </summary>
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("compraid")]
    public long CompraId { get; set; }

    [Column("piezaid")]
    public long?  PiezaId     { get; set; }

    [Column("accesorioid")]
    public long? AccesorioId { get; set; }

    [Column("insumoid")]
    public long? InsumoId    { get; set; }

    [Column("tipoitem")]
    public string TipoItem { get; set; } = "PIEZA";

    [Column("nombre")]
    public string Nombre      { get; set; } = string.Empty;

    [Column("cantidad")]
    public int   Cantidad     { get; set; } = 1;

    [Column("costounitario")]
    public double CostoUnitario { get; set; }

    /// <summary>
    /// Subtotal is a stored value; nothing in this class keeps it equal to Cantidad times
    /// CostoUnitario.
    /// </summary>
    [Column("subtotal")]
    public double Subtotal    { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("created_at")]
    public string? CreatedAt { get; set; }
}

/*
 * Records a return against a purchase as a row of devoluciones_compra. It points at both the
 * purchase and the exact purchase line, with the returned quantity, item name and refund amount.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

// ─────────────────────────────────────────────────────────────────────────────
// DevolucionCompra.cs — PelriVik/Core/Models/
// ─────────────────────────────────────────────────────────────────────────────
[Table("devoluciones_compra")]
public class DevolucionCompra : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("compraid")] 
    public long CompraId { get; set; }

    [Column("compraitemid")] 
    public long CompraItemId { get; set; }

    [Column("nombreitem")] 
    public string NombreItem { get; set; } = string.Empty;

    [Column("cantidad")]  
    public int Cantidad { get; set; }

    [Column("montoreembolso")] 
    public double MontoReembolso { get; set; }

    [Column("fecha")] 
    public string Fecha { get; set; } = string.Empty;

    /// <summary>
    /// Completada and FechaCompletada are independent columns, and this class does not set the date
    /// when the flag changes, so code that marks a return done has to fill both.
    /// </summary>
    [Column("completada")] 
    public bool Completada { get; set; }

    [Column("fechacompletada")] 
    public string? FechaCompletada { get; set; }

    [Column("sync_id")] 
    public string? SyncId { get; set; }

    [Column("empresa_id")] 
    public string? EmpresaId { get; set; }

    [Column("created_at")] 
    public string? CreatedAt { get; set; }

    [Column("updated_at")] 
    public string? UpdatedAt { get; set; }
}

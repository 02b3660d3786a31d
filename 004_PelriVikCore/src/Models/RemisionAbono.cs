using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

/// <summary>
/// Pago o abono aplicado a una remisión.
/// </summary>
[Table("remision_abonos")]
public class RemisionAbono : BaseModel
{
    /// <summary>
    /// The id is left to the database on insert, so a new payment has a null Id until it is saved.
    /// </summary>
    [PrimaryKey("id", false)]
    public long? Id { get; set; }
    [Column("empresa_id")] public string EmpresaId { get; set; } = string.Empty;
    [Column("sync_id")] public string SyncId { get; set; } = string.Empty;
    /// <summary>
    /// RemisionId links the payment to its delivery note, and the note's Pagado should match the
    /// sum of these amounts.
    /// </summary>
    [Column("remision_id")] public long RemisionId { get; set; }
    [Column("monto")] public double Monto { get; set; }
    /// <summary>
    /// A payment saved without a method is recorded as cash.
    /// </summary>
    [Column("metodo")] public string Metodo { get; set; } = "CASH";
    /// <summary>
    /// The date is free text, so its format depends on whoever writes it.
    /// </summary>
    [Column("fecha")] public string Fecha { get; set; } = string.Empty;
    [Column("nota")] public string Nota { get; set; } = string.Empty;
    /// <summary>Venta que registró el movimiento de caja.</summary>
    [Column("venta_sync_id")] public string VentaSyncId { get; set; } = string.Empty;
    [Column("creado_por")] public string CreadoPor { get; set; } = string.Empty;
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }
}

/// <summary>
/// Estados de una remisión. Texto y no número: la tabla de Supabase guarda la palabra
/// y cualquier sistema que la abra entenderá el mismo valor sin traducción.
/// </summary>
public static class EstadosRemision
{
    public const string Pendiente = "PENDIENTE";
    public const string Parcial = "PARCIAL";
    public const string Pagada = "PAGADA";
    public const string Cancelada = "CANCELADA";

    public static string Etiqueta(string estado) => estado switch
    {
        Pendiente => "Pendiente",
        Parcial => "Pago parcial",
        Pagada => "Pagada",
        Cancelada => "Cancelada",
        _ => estado
    };
}

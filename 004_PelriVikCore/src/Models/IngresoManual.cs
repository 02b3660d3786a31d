/*
 * Maps the ingresos_manuales table to a Postgrest model, one manual income per row with amount,
 * contribution flag, payment type and a string date. TiposIngreso holds the allowed type codes,
 * their display labels and a mapping to payment-method codes.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("ingresos_manuales")]
public class IngresoManual : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("concepto")]
    public string Concepto { get; set; } = string.Empty;

    [Column("monto")]
    public double Monto { get; set; }

    [Column("esaportacion")]
    public bool EsAportacion { get; set; }

    /// <summary>EFECTIVO, TRANSFERENCIA o TARJETA. Se usa para la conciliación de cierres.</summary>
    [Column("tipo")]
    public string Tipo { get; set; } = "EFECTIVO";

    [Column("descripcion")]
    public string Descripcion { get; set; } = string.Empty;

    [Column("fecha")]
    public string Fecha { get; set; } = string.Empty;
    [Column("sync_id")]
    public string? SyncId { get; set; }
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("created_at")]
    public string? CreatedAt { get; set; }
    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

public static class TiposIngreso
{
    public const string Efectivo = "EFECTIVO";
    public const string Transferencia = "TRANSFERENCIA";
    public const string Tarjeta = "TARJETA";

    /// <summary>
    /// The match is exact and case-sensitive, and anything unmatched falls to "CASH". For example,
    /// "TARJETA" gives "CARD", while "tarjeta", "EFECTIVO", an empty string or null all give
    /// "CASH".
    /// </summary>
    public static string ToPaymentMethod(string tipoIngreso) => tipoIngreso switch
    {
        Transferencia => "TRANSFER",
        Tarjeta => "CARD",
        _ => "CASH"
    };

    /// <summary>
    /// It is built from the constants above, so each Valor always equals a code that
    /// ToPaymentMethod and the Tipo default use.
    /// </summary>
    public static readonly IReadOnlyList<(string Valor, string Etiqueta)> Todos = new[]
    {
        (Efectivo, "Efectivo"),
        (Transferencia, "Transferencia"),
        (Tarjeta, "Tarjeta")
    };
}

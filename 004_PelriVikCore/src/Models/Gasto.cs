/*
 * Maps the gastos table to a Postgrest model, one expense per row with concept, category, amount
 * and a string date. It also provides the fixed list of category values paired with display
 * labels.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("gastos")]
public class Gasto : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("concepto")]
    public string Concepto { get; set; } = string.Empty;

    /// <summary>
    /// The default "OTRO" is one of the Valor entries in CategoriasGasto.Todas, so a new Gasto
    /// starts in a listed category.
    /// </summary>
    [Column("categoria")]
    public string Categoria { get; set; } = "OTRO";

    [Column("monto")]
    public double Monto { get; set; }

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

public static class CategoriasGasto
{
    /// <summary>
    /// Valor is the stored code and Etiqueta the label to show. The order here is the order callers
    /// receive.
    /// </summary>
    public static readonly IReadOnlyList<(string Valor, string Etiqueta)> Todas = new[]
    {
        ("RENTA", "Renta"),
        ("LUZ", "Luz"),
        ("INTERNET", "Internet"),
        ("OPERATIVO", "Operativo"),
        ("OTRO", "Otro")
    };
}

using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

/// <summary>
/// Nota de remisión: un cobro que el cliente se lleva aunque no haya dejado equipo,
/// para que el negocio siempre sepa por qué se le hizo el trabajo. Lleva folio propio
/// (R-####) y vive en su propia tabla, fuera de las reparaciones.
/// </summary>
[Table("remisiones")]
public class Remision : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }
    [Column("empresa_id")] public string EmpresaId { get; set; } = string.Empty;
    [Column("sync_id")] public string SyncId { get; set; } = string.Empty;
    [Column("folio")] public int Folio { get; set; }
    [Column("cliente_id")] public long? ClienteId { get; set; }
    [Column("cliente_nombre")] public string ClienteNombre { get; set; } = string.Empty;
    [Column("cliente_telefono")] public string ClienteTelefono { get; set; } = string.Empty;
    [Column("fecha")] public string Fecha { get; set; } = string.Empty;
    /// <summary>Fecha límite para respetar el precio; nulo si la remisión no vence.</summary>
    [Column("vence", NullValueHandling.Ignore)] public string? Vence { get; set; }
    [Column("estado")] public string Estado { get; set; } = EstadosRemision.Pendiente;
    /// <summary>
    /// The line items are stored as a JSON array in text. "[]" means an empty document. Use
    /// LeerItems to read them.
    /// </summary>
    [Column("items")] public string Items { get; set; } = "[]";
    [Column("subtotal")] public double Subtotal { get; set; }
    [Column("descuento")] public double Descuento { get; set; }
    /// <summary>
    /// Total is stored rather than computed, so Subtotal minus Descuento is not enforced here.
    /// </summary>
    [Column("total")] public double Total { get; set; }
    [Column("costo")] public double Costo { get; set; }
    [Column("pagado")] public double Pagado { get; set; }
    [Column("notas")] public string Notas { get; set; } = string.Empty;
    [Column("sucursal_id", NullValueHandling.Ignore)] public long? SucursalId { get; set; }
    [Column("creado_por")] public string CreadoPor { get; set; } = string.Empty;
    [Column("cancelada_en", NullValueHandling.Ignore)] public string? CanceladaEn { get; set; }
    [Column("motivo_cancelacion")] public string MotivoCancelacion { get; set; } = string.Empty;
    [Column("deleted_at", NullValueHandling.Ignore)] public string? DeletedAt { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }

    /// <summary>
    /// Presentación del número para el cliente. El folio se guarda como número para
    /// poder ordenar y calcular el siguiente; el prefijo solo existe aquí.
    /// </summary>
    public string FolioTexto => FormatoFolio(Folio);

    /// <summary>
    /// A cancelled note always owes 0. Otherwise the balance is rounded to cents and never goes
    /// negative. For example, Total 350.00 and Pagado 400.00 give 0, not -50.
    /// </summary>
    public double Saldo => Estado == EstadosRemision.Cancelada
        ? 0
        : Math.Max(0, Math.Round(Total - Pagado, 2));

    /// <summary>
    /// Pads to at least four digits: 7 gives "R-0007". A folio of 12345 gives "R-12345" and is not
    /// truncated.
    /// </summary>
    public static string FormatoFolio(int folio) => $"R-{folio:0000}";

    /// <summary>
    /// Elementos de la remisión. Van embebidos como JSON en vez de en una tabla hija:
    /// en este sistema una remisión es un documento adjunto al cobro —uno o dos
    /// renglones— y nadie los consulta por separado. Modelarlo como tabla obligaría a
    /// una sincronización mucho más delicada por nada.
    /// </summary>
    public List<RemisionItem> LeerItems()
    {
        try
        {
            // A JSON "null" deserializes to null, and this turns it into an empty list.
            return JsonConvert.DeserializeObject<List<RemisionItem>>(Items) ?? new List<RemisionItem>();
        }
        catch
        {
            // Malformed JSON also yields an empty list, so a corrupt Items value reads as a note
            // with no lines.
            return new List<RemisionItem>();
        }
    }
}

/// <summary>Un renglón de la remisión: una pieza tomada o un concepto cobrado.</summary>
public sealed class RemisionItem
{
    public const string Accesorio = "ACCESORIO";
    public const string Pieza = "PIEZA";
    public const string Concepto = "CONCEPTO";

    /// <summary>ACCESORIO, PIEZA o CONCEPTO.</summary>
    [JsonProperty("tipo")] public string Tipo { get; set; } = Concepto;
    [JsonProperty("nombre")] public string Nombre { get; set; } = string.Empty;
    [JsonProperty("accesorio_id")] public long? AccesorioId { get; set; }
    [JsonProperty("variante_id")] public long? VarianteId { get; set; }
    [JsonProperty("pieza_id")] public long? PiezaId { get; set; }
    [JsonProperty("cantidad")] public int Cantidad { get; set; } = 1;
    [JsonProperty("precio")] public double Precio { get; set; }
    [JsonProperty("costo")] public double Costo { get; set; }

    /// <summary>
    /// Rounded to cents: Precio 19.99 times Cantidad 3 gives 59.97.
    /// </summary>
    [JsonIgnore] public double Importe => Math.Round(Precio * Cantidad, 2);
}

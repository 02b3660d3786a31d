/*
 * Maps a repair order for one customer device to a row of dispositivos. It combines intake data
 * (type, brand, model, reported fault, physical state, accessories), workflow state, money figures
 * for cost, deposit, debt and cash at delivery, warranty settings, sync and tenant keys, and a
 * loyalty-points discount. Every field is a plain mapped column and the class computes nothing, so
 * amounts such as DeudaEntrega are only as consistent as the code that writes them.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("dispositivos")]
public class Dispositivo : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of inserts so the database generates it, and Id stays null on a
    /// device that has not been stored.
    /// </summary>
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("clienteid")]
    public long ClienteId { get; set; }

    [Column("numeroorden")]
    public string NumeroOrden { get; set; } = string.Empty;

    [Column("tipo")]
    public string Tipo { get; set; } = string.Empty;

    [Column("marca")]
    public string Marca { get; set; } = string.Empty;

    [Column("modelo")]
    public string Modelo { get; set; } = string.Empty;

    [Column("imeiserie")]
    public string ImeiSerie { get; set; } = string.Empty;

    [Column("fallareportada")]
    public string FallaReportada { get; set; } = string.Empty;

    /// <summary>
    /// New devices start in the "RECIBIDO" state; Estado is free text, so no set of allowed states
    /// is enforced by this class.
    /// </summary>
    [Column("estado")]
    public string Estado { get; set; } = "RECIBIDO";

    [Column("observaciones")]
    public string Observaciones { get; set; } = string.Empty;

    [Column("color")]
    public string Color { get; set; } = string.Empty;

    [Column("estadofisicoinicial")]
    public string EstadoFisicoInicial { get; set; } = string.Empty;

    [Column("tecnicoasignado")]
    public string TecnicoAsignado { get; set; } = string.Empty;

    [Column("garantiatipo")]
    public string GarantiaTipo { get; set; } = string.Empty;

    [Column("desbloqueored")]
    public string DesbloqueoRed { get; set; } = string.Empty;

    /// <summary>
    /// OtOrigenId and OtOrigenNumero are two independent columns, and nothing here keeps them in
    /// step when one of them changes.
    /// </summary>
    [Column("otorigenid")]
    public long? OtOrigenId { get; set; }

    [Column("otorigennumero")]
    public string OtOrigenNumero { get; set; } = string.Empty;

    /// <summary>
    /// Dates are kept as strings, not DateTime, so ordering and comparison depend on the text
    /// format the writer uses.
    /// </summary>
    [Column("fechaingreso")]
    public string FechaIngreso { get; set; } = string.Empty;

    [Column("fechaultimaactualizacion")]
    public string FechaUltimaActualizacion { get; set; } = string.Empty;

    [Column("costoreparacion")]
    public double CostoReparacion { get; set; }

    [Column("costomateriales")]
    public double CostoMateriales { get; set; }

    [Column("anticipo")]
    public double Anticipo { get; set; }

    [Column("deudaentrega")]
    public double DeudaEntrega { get; set; }

    [Column("fechaprometida")]
    public string? FechaPrometida { get; set; }

    [Column("firmauri")]
    public string? FirmaUri { get; set; }

    [Column("tiempoestimadohoras")]
    public int TiempoEstimadoHoras { get; set; }

    [Column("esgarantia")]
    public bool EsGarantia { get; set; }

    [Column("listaaccesorios")]
    public string ListaAccesorios { get; set; } = string.Empty;

    [Column("notasinternas")]
    public string NotasInternas { get; set; } = string.Empty;

    [Column("cotizacionaproximada")]
    public string CotizacionAproximada { get; set; } = string.Empty;

    [Column("fechaentrega")]
    public string? FechaEntrega { get; set; }

    [Column("efectivoentregado")]
    public double EfectivoEntregado { get; set; }

    [Column("cambioentregado")]
    public double CambioEntregado { get; set; }

    [Column("fechaestimadaentrega")]
    public string? FechaEstimadaEntrega { get; set; }

    [Column("diasgarantia")]
    public int DiasGarantia { get; set; }

    [Column("sync_id")]
    public string? SyncId { get; set; }

    /// <summary>
    /// Unlike deleted_at in DiagnosticoDispositivo, this column uses the default null handling, so
    /// saving with DeletedAt null sends null and can clear an existing deletion mark.
    /// </summary>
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

    [Column("codigo_seguimiento")]
    public string? CodigoSeguimiento { get; set; }

    [Column("descripcion_avance")]
    public string DescripcionAvance { get; set; } = string.Empty;

    [Column("descuento_puntos")]
    public double DescuentoPuntos { get; set; } = 0;

    [Column("puntos_canjeados")]
    public double PuntosCanjeados { get; set; } = 0;
}

/*
 * Holds one company's settings as a row of empresas, keyed by its sync id. It covers identity and
 * tax data, ticket printing switches, a low-stock threshold, customer-card numbering, and the
 * loyalty-points rules for repairs and for sales. The class only stores these values, with
 * defaults for a fresh record; no member computes points, taxes or card numbers.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("empresas")]
public class EmpresaConfig : BaseModel
{
    /// <summary>
    /// The key is the string sync_id rather than a numeric id; the false flag leaves it out of
    /// inserted rows, so its value is expected from the database.
    /// </summary>
    [PrimaryKey("sync_id", false)]
    public string SyncId { get; set; } = string.Empty;

    [Column("nombre")]       public string Nombre      { get; set; } = string.Empty;
    [Column("moneda")]       public string Moneda      { get; set; } = "MXN";

    [Column("impuesto_nombre")]      public string ImpuestoNombre      { get; set; } = string.Empty;
    [Column("impuesto_porcentaje")]  public string ImpuestoPorcentaje  { get; set; } = string.Empty;
    [Column("precios_incluyen_impuesto")] public bool PreciosIncluyenImpuesto { get; set; }

    [Column("politica_garantia")]   public string PoliticaGarantia   { get; set; } = string.Empty;
    [Column("logo_path")]           public string LogoPath           { get; set; } = string.Empty;
    [Column("pais")]                public string Pais               { get; set; } = string.Empty;
    [Column("tienda_activa")]       public bool   TiendaActiva       { get; set; }
    [Column("razon_social")]        public string RazonSocial        { get; set; } = string.Empty;
    [Column("rfc")]                 public string Rfc                { get; set; } = string.Empty;
    [Column("direccion")]           public string Direccion          { get; set; } = string.Empty;
    [Column("telefono_empresa")]    public string TelefonoEmpresa    { get; set; } = string.Empty;
    [Column("correo_empresa")]      public string CorreoEmpresa      { get; set; } = string.Empty;
    [Column("prefijo_interno")]     public string PrefijoInterno     { get; set; } = "FX-";
    [Column("umbral_stock_bajo")]   public int    UmbralStockBajo    { get; set; } = 3;
    [Column("ticket_ancho")]        public string TicketAncho        { get; set; } = "80mm";
    [Column("ticket_gracias")]      public string TicketGracias      { get; set; } = string.Empty;

    /// <summary>
    /// By default on tickets, fiscal data and the total in words are off, while the quote breakdown
    /// and the warranty text are on.
    /// </summary>
    [Column("ticket_datos_fiscales")]
    public bool TicketDatosFiscales { get; set; } = false;

    [Column("ticket_cotizacion_desglosada")]
    public bool TicketCotizacionDesglosada { get; set; } = true;

    [Column("ticket_incluir_garantia")]
    public bool TicketIncluirGarantia { get; set; } = true;

    [Column("ticket_total_letra")]
    public bool TicketTotalLetra { get; set; } = false;

    [Column("nota_incluir_garantia")]
    public bool NotaIncluirGarantia { get; set; } = true;

    [Column("puntos_activo")]
    public bool PuntosActivo { get; set; } = false;

    [Column("puntos_valor")]
    public double PuntosValor { get; set; } = 1.0;

    /// <summary>
    /// Repairs and sales each have their own mode, quantity and amount. Both default to "MONTO"
    /// with 1 and 100, and PuntosValor defaults to 1.0, but this class applies none of them.
    /// </summary>
    [Column("puntos_rep_modo")]
    public string PuntosRepModo { get; set; } = "MONTO";

    [Column("puntos_rep_cantidad")]
    public double PuntosRepCantidad { get; set; } = 1.0;

    [Column("puntos_rep_monto")]
    public double PuntosRepMonto { get; set; } = 100.0;

    [Column("puntos_venta_modo")]
    public string PuntosVentaModo { get; set; } = "MONTO";

    [Column("puntos_venta_cantidad")]
    public double PuntosVentaCantidad { get; set; } = 1.0;

    [Column("puntos_venta_monto")]
    public double PuntosVentaMonto { get; set; } = 100.0;

    [Column("tarjeta_prefijo")]
    public string TarjetaPrefijo { get; set; } = "CLI-";

    /// <summary>
    /// TarjetaUltimoNumero starts at 0 beside the "CLI-" prefix. The class never increments it, so
    /// whatever issues card numbers must write the new value back here.
    /// </summary>
    [Column("tarjeta_ultimo_numero")]
    public int TarjetaUltimoNumero { get; set; } = 0;

    [Column("admin_password_hash")]
    public string? AdminPasswordHash { get; set; }

    [Column("tienda_store_url")]
    public string TiendaStoreUrl { get; set; } = string.Empty;
}

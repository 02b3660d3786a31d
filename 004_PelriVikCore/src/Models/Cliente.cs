/*
 * Maps a customer row in clientes, with contact data, debt and balance, loyalty points and
 * optional tax data. Text fields default to empty strings rather than null. The preferred channel
 * starts as "WHATSAPP" and the customer type starts as "NORMAL".
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models
{
    [Table("clientes")]
    public class Cliente : BaseModel
    {
        /// <summary>
        /// With the false flag, the id is left out of inserts and comes from the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        [Column("nombre")]         public string Nombre { get; set; } = "";
        [Column("telefono")]       public string Telefono { get; set; } = "";
        [Column("telefonoalterno")] public string TelefonoAlterno { get; set; } = "";
        [Column("correo")]         public string Correo { get; set; } = "";
        [Column("direccion")]      public string Direccion { get; set; } = "";
        [Column("notas")]          public string Notas { get; set; } = "";
        [Column("canalpreferido")] public string CanalPreferido { get; set; } = "WHATSAPP";
        [Column("tipocliente")]    public string TipoCliente { get; set; } = "NORMAL";
        [Column("tarjeta_codigo")] public string TarjetaCodigo { get; set; } = "";
        [Column("fotouri")]        public string? FotoUri { get; set; }
        /// <summary>
        /// The birthday is a nullable string, unlike FechaCreacion, which defaults to an empty
        /// string.
        /// </summary>
        [Column("fechacumpleanos")] public string? FechaCumpleanos { get; set; }
        [Column("fechacreacion")]  public string FechaCreacion { get; set; } = "";
        /// <summary>
        /// Money and points start at 0. Puntos is a double while the yearly count is an int, so
        /// only Puntos can hold fractional points.
        /// </summary>
        [Column("saldoabonado")]   public double SaldoAbonado { get; set; }
        [Column("deudaactual")]    public double DeudaActual { get; set; }
        [Column("puntos")]         public double Puntos { get; set; }
        [Column("puntos_anio")]    public int PuntosAnio { get; set; }

        // Datos de facturación (CFDI 4.0)
        [Column("rfc", NullValueHandling = NullValueHandling.Ignore)]
        public string? Rfc { get; set; }
        [Column("razon_social", NullValueHandling = NullValueHandling.Ignore)]
        public string? RazonSocial { get; set; }
        [Column("regimen_fiscal", NullValueHandling = NullValueHandling.Ignore)]
        public string? RegimenFiscal { get; set; }
        [Column("codigo_postal", NullValueHandling = NullValueHandling.Ignore)]
        public string? CodigoPostal { get; set; }
        [Column("uso_cfdi", NullValueHandling = NullValueHandling.Ignore)]
        public string? UsoCfdi { get; set; }

        [Column("sync_id")]    public string? SyncId { get; set; }
        [Column("deleted_at")] public string? DeletedAt { get; set; }
        [Column("empresa_id")] public string? EmpresaId { get; set; }
        [Column("usuario_id")] public string? UsuarioId { get; set; }
        [Column("created_at")]  public string? CreatedAt { get; set; }
        [Column("updated_at")]  public string? UpdatedAt { get; set; }
    }
}

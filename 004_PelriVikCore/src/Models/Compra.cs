/*
 * Maps a purchase from a supplier in compras, with its total, payment method and three flags for
 * credit, payment and receipt. The supplier may be linked through ProveedorId or given only by
 * name, since the id is nullable while the name is plain text.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models
{
    [Table("compras")]
    public class Compra : BaseModel
    {
        [PrimaryKey("id", false)]
        public long? Id { get; set; }

        [Column("proveedorid")]        public long? ProveedorId { get; set; }
        [Column("proveedornombre")]     public string ProveedorNombre { get; set; } = "";
        [Column("fecha")]               public string Fecha { get; set; } = "";
        [Column("folio")]               public string Folio { get; set; } = "";
        [Column("total")]               public double Total { get; set; }
        /// <summary>
        /// The payment method starts as "CASH", and the three flags below start false.
        /// </summary>
        [Column("metodopago")]          public string MetodoPago { get; set; } = "CASH";
        [Column("escreditado")]         public bool EsCreditado { get; set; }
        [Column("espagado")]            public bool EsPagado { get; set; }
        [Column("recibida")]            public bool Recibida { get; set; }
        [Column("observaciones")]       public string Observaciones { get; set; } = "";
        /// <summary>
        /// FechaRegistro reads the createdat column, which is separate from CreatedAt, mapped to
        /// created_at below.
        /// </summary>
        [Column("createdat")]           public string FechaRegistro { get; set; } = "";
        [Column("sync_id")]     public string? SyncId { get; set; }
        [Column("deleted_at")]  public string? DeletedAt { get; set; }
        [Column("empresa_id")]  public string? EmpresaId { get; set; }
        [Column("usuario_id")]  public string? UsuarioId { get; set; }
        [Column("created_at")]  public string? CreatedAt { get; set; }
        [Column("updated_at")]  public string? UpdatedAt { get; set; }
    }
}

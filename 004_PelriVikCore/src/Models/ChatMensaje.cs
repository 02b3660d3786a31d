/*
 * Maps one support-chat message row, with the sender's email and name, the recipient's email and
 * the text, scoped by company.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models
{
    /// <summary>
    /// Modelo del chat de soporte (tabla `chat_mensajes`).
    /// </summary>
    [Table("chat_mensajes")]
    public class ChatMensaje : BaseModel
    {
        /// <summary>
        /// Unlike the other models, the id here is a non-nullable long, so a new message holds 0
        /// until the database assigns its key.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("empresa_id")]  public string EmpresaId { get; set; } = "";
        [Column("de_correo")]   public string DeCorreo { get; set; } = "";
        [Column("de_nombre")]   public string DeNombre { get; set; } = "";
        [Column("para_correo")] public string ParaCorreo { get; set; } = "";
        [Column("texto")]       public string Texto { get; set; } = "";
        [Column("created_at")]  public DateTime? CreatedAt { get; set; }
        [Column("leido_at")]    public DateTime? LeidoAt { get; set; }
    }
}

/*
 * Maps the password_cards table to a Postgrest model linking a service name, user name and notes
 * to the client named by ClienteId. It also carries sync, company and deleted_at columns, with
 * deleted_at left null unless set.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("password_cards")]
public class PasswordCard : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("clienteid")]
    public long ClienteId { get; set; }

    [Column("servicio")]
    public string Servicio { get; set; } = string.Empty;

    [Column("usuario")]
    public string Usuario { get; set; } = string.Empty;

    [Column("notas")]
    public string Notas { get; set; } = string.Empty;
    [Column("sync_id")]
    public string? SyncId { get; set; }
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("deleted_at")]
    public string? DeletedAt { get; set; }
}

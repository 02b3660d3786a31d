/*
 * Maps one row of the fotos_dispositivo table to a Postgrest model, tying an image path and its
 * capture date, both plain strings, to the record named by DispositivoId.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("fotos_dispositivo")]
public class FotoDispositivo : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("dispositivoid")]
    public long DispositivoId { get; set; }

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("created_at")]
    public string? CreatedAt { get; set; }
    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
    /// <summary>
    /// It defaults to an empty string, not null, so an unset path is still sent as a value.
    /// </summary>
    [Column("foto_path")]
    public string FotoPath { get; set; } = string.Empty;

    [Column("fechacaptura")]
    public string FechaCaptura { get; set; } = string.Empty;
}

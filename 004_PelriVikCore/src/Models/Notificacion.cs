/*
 * Maps two tables to Postgrest models. Actividad is a described event with a date, and
 * Recordatorio is a text with creation date, optional reminder date and completion flag. All dates
 * are strings. Actividad has no created_at or updated_at columns.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("actividad")]
public class Actividad : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("descripcion")]
    public string Descripcion { get; set; } = string.Empty;

    [Column("fecha")]
    public string Fecha { get; set; } = string.Empty;
    [Column("sync_id")]
    public string? SyncId { get; set; }
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
}

[Table("recordatorios")]
public class Recordatorio : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long? Id { get; set; }

    [Column("texto")]
    public string Texto { get; set; } = string.Empty;

    [Column("fechacreacion")]
    public string FechaCreacion { get; set; } = string.Empty;

    /// <summary>
    /// Unlike FechaCreacion, this is nullable, so a reminder can be stored without a date.
    /// </summary>
    [Column("fecharecordatorio")]
    public string? FechaRecordatorio { get; set; }

    /// <summary>
    /// It defaults to false, so new reminders start open.
    /// </summary>
    [Column("completado")]
    public bool Completado { get; set; }
    [Column("sync_id")]
    public string? SyncId { get; set; }
    [Column("empresa_id")]
    public string? EmpresaId { get; set; }
    [Column("created_at")]
    public string? CreatedAt { get; set; }
    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

/*
 * Maps one row of the estado_historial table to a Postgrest model: a change from EstadoAnterior to
 * EstadoNuevo for the record named by DispositivoId, with a note and a date kept as plain strings.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("estado_historial")]
public class EstadoHistorial : BaseModel
{
    /// <summary>
    /// With shouldInsert: false, Id is left out of insert payloads, so the database assigns it and
    /// it stays null until a saved row is read back.
    /// </summary>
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

    [Column("estadoanterior")]
    public string EstadoAnterior { get; set; } = string.Empty;

    [Column("estadonuevo")]
    public string EstadoNuevo { get; set; } = string.Empty;

    [Column("observacion")]
    public string Observacion { get; set; } = string.Empty;

    [Column("fecha")]
    public string Fecha { get; set; } = string.Empty;
}

/*
 * Stores one diagnostic of a device as a row of diagnosticos_dispositivo, tied to the device by
 * DispositivoId. It carries a level, a short summary, who ran it, and the full result as text in
 * Datos.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

/// <summary>
/// Registro persistente de un diagnóstico de un dispositivo.
/// </summary>
[Table("diagnosticos_dispositivo")]
public class DiagnosticoDispositivo : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }

    [Column("dispositivo_id")]
    public long DispositivoId { get; set; }

    [Column("tipo")]
    public string Tipo { get; set; } = "USB";

    [Column("nivel")]
    public string Nivel { get; set; } = string.Empty;

    /// <summary>Resumen corto para mostrar en el listado.</summary>
    [Column("resumen")]
    public string Resumen { get; set; } = string.Empty;

    /// <summary>
    /// Datos starts as an empty JSON object literal, so a new record carries parseable text instead
    /// of an empty string.
    /// </summary>
    [Column("datos")]
    public string Datos { get; set; } = "{}";

    [Column("usuario_id")]
    public string? UsuarioId { get; set; }

    [Column("usuario_nombre")]
    public string? UsuarioNombre { get; set; }

    [Column("created_at")]
    public string? CreatedAt { get; set; }

    [Column("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// NullValueHandling.Ignore leaves DeletedAt out of the payload while it is null, so saving
    /// this model cannot clear a deletion mark already in the database.
    /// </summary>
    [Column("deleted_at", NullValueHandling.Ignore)]
    public string? DeletedAt { get; set; }
}

/*
 * Maps audit rows of the "auditoria" table, recording who acted, which action, on which table and
 * record, plus free-form JSON for changes and data. FiltroAuditoria bundles the query criteria: a
 * UTC date range, an optional user, and optional action and table lists.
 */
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("auditoria")]
public class RegistroAuditoria : BaseModel
{
    /// <summary>
    /// Non-nullable, so an unsaved record carries 0; the false flag keeps it out of inserts.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("empresa_id")]
    public string EmpresaId { get; set; } = string.Empty;

    [Column("usuario_id")]
    public string? UsuarioId { get; set; }

    [Column("usuario_nombre")]
    public string? UsuarioNombre { get; set; }

    [Column("usuario_rol")]
    public string? UsuarioRol { get; set; }

    [Column("accion")]
    public string Accion { get; set; } = string.Empty;

    [Column("tabla")]
    public string? Tabla { get; set; }

    [Column("registro_id")]
    public string? RegistroId { get; set; }

    [Column("etiqueta")]
    public string? Etiqueta { get; set; }

    [Column("descripcion")]
    public string? Descripcion { get; set; }

    /// <summary>
    /// JObject holds arbitrary JSON, so no schema is enforced on its content.
    /// </summary>
    [Column("cambios")]
    public JObject? Cambios { get; set; }

    [Column("datos")]
    public JObject? Datos { get; set; }

    [Column("origen")]
    public string? Origen { get; set; }

    [Column("ip")]
    public string? Ip { get; set; }

    [Column("user_agent")]
    public string? UserAgent { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Properties are init-only, so a filter cannot be changed after construction.
/// </summary>
public sealed class FiltroAuditoria
{
    /// <summary>
    /// Both bounds are expected in UTC, matching the Utc suffix.
    /// </summary>
    public DateTime DesdeUtc { get; init; }
    public DateTime HastaUtc { get; init; }
    public string? UsuarioId { get; init; }
    public IReadOnlyCollection<string>? Acciones { get; init; }
    public IReadOnlyCollection<string>? Tablas { get; init; }
}

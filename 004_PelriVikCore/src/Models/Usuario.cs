using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("usuarios")]
public class Usuario : BaseModel
{
    /// <summary>
    /// The database assigns the id, so Id is null for a user that has not been saved yet.
    /// </summary>
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("empresa_id")]
    public string EmpresaId { get; set; } = string.Empty;

    /// <summary>UUID en `auth.users`: enlace entre este padrón y la identidad de Supabase.</summary>
    [Column("supabase_user_id")]
    public string? SupabaseUserId { get; set; }

    [Column("nombre")]
    public string Nombre { get; set; } = string.Empty;

    [Column("apellido")]
    public string Apellido { get; set; } = string.Empty;

    /// <summary>Usado solo como identificador interno de la fila; el usuario inicia sesión con su usuario o correo.</summary>
    [Column("correo")]
    public string Correo { get; set; } = string.Empty;

    [Column("telefono")]
    public string Telefono { get; set; } = string.Empty;

    [Column("rol")]
    public string Rol { get; set; } = "TECNICO";

    /// <summary>
    /// Deactivating a user is separate from the soft delete in DeletedAt, and either one can be set
    /// on its own.
    /// </summary>
    [Column("activo")]
    public bool Activo { get; set; } = true;

    /// <summary>
    /// Indica que el primer inicio de sesión corresponde a una contraseña temporal recién
    /// entregada, no a un acceso rutinario.
    /// </summary>
    [Column("debe_verificar_correo")]
    public bool DebeVerificarCorreo { get; set; }

    [Column("foto_perfil_path")]
    public string? FotoPerfilPath { get; set; }

    /// <summary>Baja lógica: la fila se conserva para no romper el historial de órdenes, ventas y auditoría que la referencian.</summary>
    [Column("deleted_at")]
    public string? DeletedAt { get; set; }

    /// <summary>
    /// When CreatedAt is null it is omitted from the payload, so the database's own value is not
    /// overwritten with null.
    /// </summary>
    [Column("created_at", NullValueHandling.Ignore)]
    public string? CreatedAt { get; set; }
}

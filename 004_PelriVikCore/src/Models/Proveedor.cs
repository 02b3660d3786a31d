/*
 * Maps a supplier or brand row of the "proveedores" table as plain data with defaults, with no
 * logic of its own.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

/// <summary>
/// Proveedor o marca de `piezas` añadido localmente cuando el usuario no encuentra
/// el suyo en el catálogo precargado de MarcasYProveedores.
/// </summary>
[Table("proveedores")]
public class Proveedor : BaseModel
{
    /// <summary>
    /// Nullable with the insert flag false, so a new supplier's id is not sent on insert and stays
    /// null until the row comes back.
    /// </summary>
    [PrimaryKey("id", false)]
    public long? Id { get; set; }
    [Column("nombre")] public string Nombre { get; set; } = string.Empty;
    [Column("telefono")] public string Telefono { get; set; } = string.Empty;
    [Column("correo")] public string Correo { get; set; } = string.Empty;
    [Column("sitioweb")] public string SitioWeb { get; set; } = string.Empty;
    [Column("direccion")] public string Direccion { get; set; } = string.Empty;
    /// <summary>
    /// New suppliers start in the "General" category and active unless set otherwise.
    /// </summary>
    [Column("categoria")] public string Categoria { get; set; } = "General";
    [Column("notas")] public string Notas { get; set; } = string.Empty;
    [Column("activo")] public bool Activo { get; set; } = true;
    [Column("soloenlinea")] public bool SoloEnLinea { get; set; }
    [Column("logouri")] public string? LogoUri { get; set; }
    [Column("logopath")] public string? LogoPath { get; set; }
    /// <summary>
    /// Dates are kept as strings, exactly as stored, and are not parsed here.
    /// </summary>
    [Column("fechacreacion")] public string FechaCreacion { get; set; } = string.Empty;

    [Column("sync_id")] public string? SyncId { get; set; }
    [Column("empresa_id")] public string? EmpresaId { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }
}

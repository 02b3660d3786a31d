/*
 * Maps one configurable social network of the business to a row of redes_sociales_negocio. It
 * holds the platform, a handle or URL, custom text, a sort position, and whether a QR code goes on
 * tickets.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

/// <summary>
/// Red social configurable del negocio.
/// </summary>
[Table("redes_sociales_negocio")]
public class RedSocialNegocio : BaseModel
{
    [PrimaryKey("id", false)]
    public long? Id { get; set; }

    [Column("plataforma")]
    public string Plataforma { get; set; } = string.Empty;

    [Column("handleourl")]
    public string HandleOUrl { get; set; } = string.Empty;

    [Column("urlcompleta")]
    public string UrlCompleta { get; set; } = string.Empty;

    [Column("textopersonalizado")]
    public string TextoPersonalizado { get; set; } = string.Empty;

    /// <summary>
    /// Orden defaults to 0, so new entries tie until a position is set, and nothing here enforces
    /// distinct values.
    /// </summary>
    [Column("orden")]
    public int Orden { get; set; }

    [Column("incluirqrenticket")]
    public bool IncluirQrEnTicket { get; set; } = true;

    [Column("sync_id")]
    public string? SyncId { get; set; }

    [Column("empresa_id")]
    public string? EmpresaId { get; set; }

    [Column("updated_at")]
    public string? UpdatedAt { get; set; }
}

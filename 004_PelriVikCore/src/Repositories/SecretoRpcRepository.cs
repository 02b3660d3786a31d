using System.Text.Json;
using System.Text.Json.Serialization;
using Supabase;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Contraseñas de las tarjetas vía RPCs del servidor.
/// </summary>
public sealed class SecretoRpcRepository
{
    private readonly Client _client;

    public SecretoRpcRepository(SupabaseClientProvider provider) => _client = provider.Client;

    /// <summary>Usuario y contraseña plana de la tarjeta, o null si no hay.</summary>
    public async Task<(string user, string password)?> ObtenerAsync(long passwordCardId)
    {
        var response = await _client.Postgrest.Rpc("pelrivik_get_secreto",
            new { p_password_card_remote_id = passwordCardId });
        // An empty body or an empty JSON array both mean the card has no stored secret.
        string? contenido = response.Content?.Trim();
        if (string.IsNullOrEmpty(contenido) || contenido == "[]") return null;
        var fila = JsonSerializer.Deserialize<List<SecretoResult>>(contenido)?.FirstOrDefault();
        // Only the first returned row is used; missing fields deserialise as empty strings, not
        // null.
        return fila is null ? null : (fila.Usuario, fila.Contrasena);
    }

    /// <summary>Guarda el usuario y la contraseña plana de la tarjeta.</summary>
    public Task GuardarAsync(long passwordCardId, string usuario, string contrasenaPlana,
        string? syncId = null, string? empresaId = null)
        => _client.Postgrest.Rpc("pelrivik_upsert_secreto", new
        {
            p_password_card_remote_id = passwordCardId,
            p_usuario = usuario,
            p_contrasena = contrasenaPlana,
            p_sync_id = syncId,
            p_empresa_id = empresaId
        });

    public Task EliminarAsync(long passwordCardId)
        => _client.Postgrest.Rpc("pelrivik_delete_secreto", new { p_password_card_remote_id = passwordCardId });

    /// <summary>Fila que devuelve pelrivik_get_secreto.</summary>
    private sealed class SecretoResult
    {
        /// <summary>
        /// The JSON names must match the columns returned by pelrivik_get_secreto, or the values
        /// come back empty.
        /// </summary>
        [JsonPropertyName("usuario")] public string Usuario { get; set; } = string.Empty;
        [JsonPropertyName("contrasena")] public string Contrasena { get; set; } = string.Empty;
    }
}

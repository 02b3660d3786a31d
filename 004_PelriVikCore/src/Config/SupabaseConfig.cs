/*
 * Holds the Supabase URL and anon key.
 */
namespace PelriVik.Core.Config;

/// <summary>
/// Credenciales de Supabase.
/// </summary>
public sealed class SupabaseConfig
{
    public string Url { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Url) &&
        !string.IsNullOrWhiteSpace(AnonKey) &&
        (Url.StartsWith("https://") || Url.StartsWith("http://"));
}

using System.Security.Cryptography;

namespace PelriVik.Core;

/// <summary>
/// Código con el que el cliente sigue su reparación en la tienda.
/// </summary>
/// <remarks>
/// Son 20 caracteres sobre 36: más de 1E31 combinaciones, suficiente para que no
/// se pueda barrer.
/// </remarks>
public static class CodigoSeguimientoGenerator
{
    private const string Prefijo = "FIX-";
    private const int Largo = 20;
    private const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static string Generar()
    {
        // The characters are drawn with the cryptographic generator. 36^20 is about 1.3E31
        // possible codes.
        var sufijo = RandomNumberGenerator.GetString(Alfabeto, Largo);
        return Prefijo + sufijo;
    }

    /// <summary>
    /// Liga pública de la consulta. null si no hay URL de tienda.
    /// </summary>
    public static string? Enlace(string storeUrl, string empresaSyncId, string codigo, bool tiendaActiva)
    {
        // Trailing slashes are removed so the paths below do not end up with a double slash.
        var baseUrl = storeUrl.Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            return null;
        }

        // The store route needs both an active store and a company ID. Otherwise the short /s/
        // link is used.
        if (tiendaActiva && !string.IsNullOrWhiteSpace(empresaSyncId))
        {
            return $"{baseUrl}/t/{empresaSyncId}/seguimiento/{codigo}";
        }

        return baseUrl + "/s/" + codigo;
    }
}

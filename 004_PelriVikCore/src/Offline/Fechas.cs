/*
 * Parses date text into UTC values, reading text without an offset as UTC, and tests a date
 * against a range that includes the start and excludes the end.
 */
using System.Globalization;

namespace PelriVik.Core.Offline;

public static class Fechas
{
    public static DateTime? UtcONulo(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso) ||
            !DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fecha))
        {
            return null;
        }
        return fecha;
    }

    /// <summary>
    /// Empty or unparseable text becomes DateTime.MinValue, so EnRango rejects it unless inicio is
    /// also MinValue.
    /// </summary>
    public static DateTime Utc(string? iso) => UtcONulo(iso) ?? DateTime.MinValue;

    public static bool EnRango(string? iso, DateTime inicio, DateTime? fin)
    {
        var fecha = Utc(iso);
        return fecha >= inicio && (fin == null || fecha < fin.Value);
    }
}

using System.Windows.Media;

namespace PelriVik.Windows.App.Helpers;

/// <summary>
/// Avatar sin foto: las iniciales del nombre y un color de fondo fijo para cada nombre.
/// </summary>
public static class AvatarHelper
{
    private static readonly string[] Paleta =
    [
        "#3B82F6", "#F59E0B", "#22C55E", "#8B5CF6", "#EC4899",
        "#06B6D4", "#EF4444", "#14B8A6", "#F97316", "#6366F1",
    ];

    private static readonly SolidColorBrush[] Brochas = Paleta.Select(c =>
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
        b.Freeze();
        return b;
    }).ToArray();

    /// <summary>
    /// Primera letra de las dos primeras palabras, en mayúsculas ("Ana María López" da "AM");
    /// un nombre vacío da "?".
    /// </summary>
    public static string Initials(string? nombre)
    {
        var res = string.Concat((nombre ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2)
            .Select(p => char.ToUpperInvariant(p[0])));
        return res.Length == 0 ? "?" : res;
    }

    /// <summary>
    /// Color del avatar: el mismo nombre da siempre el mismo color, en esta y en cualquier otra
    /// ejecución (string.GetHashCode cambia por proceso, así que se suma a mano).
    /// </summary>
    public static Brush BrushFor(string? nombre)
    {
        var suma = 0;
        foreach (var c in (nombre ?? string.Empty).Trim().ToUpperInvariant()) suma = unchecked(suma * 31 + c);
        return Brochas[(int)((uint)suma % (uint)Brochas.Length)];
    }
}

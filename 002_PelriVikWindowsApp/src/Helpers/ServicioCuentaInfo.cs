using System.Windows.Media;

namespace PelriVik.Windows.App.Helpers;

/// <summary>
/// Servicio de una cuenta que se guarda en la tarjeta de contraseñas: <see cref="Name"/> es lo que
/// se guarda en <c>PasswordCard.Servicio</c>; <see cref="DisplayName"/> y <see cref="BrandColor"/>
/// son para pintar la tarjeta.
/// </summary>
public sealed record ServicioCuentaInfo(string Name, string DisplayName, Color BrandColor)
{
    /// <summary>El catálogo del selector; el primero es el de una credencial nueva.</summary>
    public static IReadOnlyList<ServicioCuentaInfo> Todos { get; } =
    [
        Nuevo("Google", "Google", "#4285F4"),
        Nuevo("Apple", "Apple ID / iCloud", "#1D1D1F"),
        Nuevo("Samsung", "Samsung", "#1428A0"),
        Nuevo("Microsoft", "Microsoft", "#0078D4"),
        Nuevo("Xiaomi", "Xiaomi", "#FF6900"),
        Nuevo("Huawei", "Huawei", "#CF0A2C"),
        Nuevo("Facebook", "Facebook", "#1877F2"),
        Nuevo("Instagram", "Instagram", "#E4405F"),
        Nuevo("WhatsApp", "WhatsApp", "#25D366"),
        Nuevo("TikTok", "TikTok", "#010101"),
        Nuevo("Otro", "Otro", "#6B7280"),
    ];

    /// <summary>
    /// El servicio de un nombre guardado: primero por su nombre exacto (sin distinguir mayúsculas);
    /// si no, el primero cuyo nombre aparece en el texto (p. ej. "cuenta gmail/google"); si nada
    /// coincide, "Otro".
    /// </summary>
    public static ServicioCuentaInfo For(string? nombre)
    {
        var texto = (nombre ?? string.Empty).Trim();
        return Todos.FirstOrDefault(s => s.Name.Equals(texto, StringComparison.OrdinalIgnoreCase))
            ?? Todos.FirstOrDefault(s => texto.Length > 0 && texto.Contains(s.Name, StringComparison.OrdinalIgnoreCase))
            ?? Todos[^1];
    }

    public override string ToString() => DisplayName;

    private static ServicioCuentaInfo Nuevo(string nombre, string etiqueta, string color) =>
        new(nombre, etiqueta, (Color)ColorConverter.ConvertFromString(color));
}

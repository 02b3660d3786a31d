namespace PelriVik.Core;

/// <summary>
/// El tipo de equipo de una reparación: el código que se guarda en la base y el que
/// ven los dos lados al buscar la orden.
///
/// Antes Windows guardaba la etiqueta («PC & Mac») y Android pedía el código («PC»), así
/// que una orden con tipo no aparecía al buscarla en la otra plataforma. Ahora se guarda
/// el código y la etiqueta solo se muestra.
/// </summary>
public static class TiposEquipo
{
    /// <summary>
    /// Codigo is what gets stored and compared. Etiqueta is display only. Trazo is SVG path data on
    /// a 24×24 canvas.
    /// </summary>
    public sealed record Tipo(string Codigo, string Etiqueta, string Trazo);

    /// <summary>
    /// "OTRO" must stay last because De uses the last entry as its fallback. The codes must also
    /// stay unique, since the first match wins.
    /// </summary>
    public static IReadOnlyList<Tipo> Todos { get; } =
    [
        new("PC", "PC & Mac",
            "M3.5 4h11a1.5 1.5 0 0 1 1.5 1.5v7a1.5 1.5 0 0 1 -1.5 1.5h-11a1.5 1.5 0 0 1 -1.5 -1.5v-7a1.5 1.5 0 0 1 1.5 -1.5zM9 14v4M6 18h6M19 4h2a1 1 0 0 1 1 1v12a1 1 0 0 1 -1 1h-2a1 1 0 0 1 -1 -1v-12a1 1 0 0 1 1 -1zM20 7.5h.01"),
        new("LAPTOP", "Laptop",
            "M20 16V7a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v9m16 0H4m16 0 1.28 2.55a1 1 0 0 1-.9 1.45H3.62a1 1 0 0 1-.9-1.45L4 16"),
        new("CELULAR", "Smartphone",
            "M8.5 2h7a2.5 2.5 0 0 1 2.5 2.5v15a2.5 2.5 0 0 1 -2.5 2.5h-7a2.5 2.5 0 0 1 -2.5 -2.5v-15a2.5 2.5 0 0 1 2.5 -2.5zM11 18h2"),
        new("CONSOLA", "Consola",
            "M6 11h4M8 9v4M15 12h.01M18 10h.01M17.32 5H6.68a4 4 0 0 0-3.98 3.59C2.6 9.42 2 14.46 2 16a3 3 0 0 0 3 3c1 0 1.5-.5 2-1l1.41-1.41A2 2 0 0 1 9.83 16h4.34a2 2 0 0 1 1.41.59L17 18c.5.5 1 1 2 1a3 3 0 0 0 3-3c0-1.54-.6-6.58-.69-7.26A4 4 0 0 0 17.32 5z"),
        new("TV", "TV",
            "M4 7h16a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2zM17 2l-5 5-5-5"),
        new("TABLET", "Tablet",
            "M6 2h12a2 2 0 0 1 2 2v16a2 2 0 0 1 -2 2h-12a2 2 0 0 1 -2 -2v-16a2 2 0 0 1 2 -2zM12 18h.01"),
        new("SMARTWATCH", "Smartwatch",
            "M9 6h6a3 3 0 0 1 3 3v6a3 3 0 0 1 -3 3h-6a3 3 0 0 1 -3 -3v-6a3 3 0 0 1 3 -3zM9 6l.6-3.2A1 1 0 0 1 10.6 2h2.8a1 1 0 0 1 1 .8L15 6M9 18l.6 3.2a1 1 0 0 0 1 .8h2.8a1 1 0 0 0 1-.8L15 18M12 9.5V12l1.5 1.5"),
        new("DRONE", "Drone",
            "M10.5 9.5h3a1 1 0 0 1 1 1v3a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-3a1 1 0 0 1 1 -1zM9.5 9.5 7.3 7.3M14.5 9.5l2.2-2.2M9.5 14.5l-2.2 2.2M14.5 14.5l2.2 2.2M3 5.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0 -5 0zM16 5.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0 -5 0zM3 18.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0 -5 0zM16 18.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0 -5 0z"),
        new("AUDIFONOS", "Audífonos",
            "M3 14h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a9 9 0 0 1 18 0v7a2 2 0 0 1-2 2h-1a2 2 0 0 1-2-2v-3a2 2 0 0 1 2-2h3"),
        new("BOCINA", "Bocina",
            "M7 2h10a2 2 0 0 1 2 2v16a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-16a2 2 0 0 1 2 -2zM12 6h.01M8 14a4 4 0 1 0 8 0a4 4 0 1 0 -8 0zM12 14h.01"),
        new("OTRO", "Otro",
            "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0zM8 12h.01M12 12h.01M16 12h.01"),
    ];

    /// <summary>El tipo de un código; el último («Otro») si no lo reconoce.</summary>
    public static Tipo De(string? codigo) =>
        Todos.FirstOrDefault(t => string.Equals(t.Codigo, codigo, StringComparison.OrdinalIgnoreCase))
        ?? Todos[^1];

    /// <summary>
    /// Unlike De, an unknown code returns the code itself as the label, not "Otro". Null returns an
    /// empty string.
    /// </summary>
    public static string Etiqueta(string? codigo) =>
        Todos.FirstOrDefault(t => string.Equals(t.Codigo, codigo, StringComparison.OrdinalIgnoreCase))
            ?.Etiqueta ?? codigo ?? string.Empty;

    /// <summary>El icono en SVG, del color que toque.</summary>
    public static string Svg(string? codigo, string color) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" width=\"24\" height=\"24\">" +
        $"<path d=\"{De(codigo).Trazo}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.8\" " +
        "stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";
}

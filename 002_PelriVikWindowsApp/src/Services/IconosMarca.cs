namespace PelriVik.Windows.App.Services;

/// <summary>
/// Logotipos de las redes sociales para los documentos impresos. La app no trae el arte de las
/// marcas, así que <see cref="Svg"/> no tiene logotipo para ninguna (quien llama pone el texto) y
/// <see cref="SvgOWeb"/> da el ícono genérico de web.
/// </summary>
public static class IconosMarca
{
    /// <summary>Logotipo de la plataforma en SVG, o null si no hay.</summary>
    public static string? Svg(string? plataforma, string color) => null;

    /// <summary>El logotipo de la plataforma o, si no hay, un globo terráqueo del color pedido.</summary>
    public static string SvgOWeb(string? plataforma, string color) =>
        Svg(plataforma, color) ??
        $"""
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24" fill="none" stroke="{color}" stroke-width="1.6">
          <circle cx="12" cy="12" r="10"/>
          <ellipse cx="12" cy="12" rx="4.5" ry="10"/>
          <line x1="2" y1="12" x2="22" y2="12"/>
          <path d="M4 6.5h16M4 17.5h16"/>
        </svg>
        """;

    /// <summary>Color de la marca (el código de plataforma de RedSocialNegocio); negro si no se conoce.</summary>
    public static string Color(string? plataforma) => plataforma switch
    {
        "INSTAGRAM" => "#E4405F",
        "FACEBOOK" => "#1877F2",
        "WHATSAPP" => "#25D366",
        "YOUTUBE" => "#FF0000",
        _ => "#000000",
    };
}

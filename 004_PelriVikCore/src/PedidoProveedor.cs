using PelriVik.Core.Models;

namespace PelriVik.Core;

/// <summary>
/// Resuelve adónde conviene mandar a alguien que debe pedir una refacción: la página web
/// del proveedor, su WhatsApp o su correo, en ese orden.
///
/// La parte que decide y normaliza vive aquí, sin UI ni red, y se prueba entera. La
/// apertura en el navegador y persistir el resultado quedan en quien llama.
/// </summary>
public static class PedidoProveedor
{
    public enum Via { Pagina, WhatsApp, Correo }

    /// <param name="Url">lo que se abre: la página, un wa.me con el texto ya puesto, o un mailto</param>
    /// <param name="Descripcion">una línea para que el cliente cuente qué va a pasar</param>
    public sealed record Destino(Via Via, string Url, string Descripcion);

    /// <summary>Null cuando no hay forma posible: el cliente lo explica y no abre nada.</summary>
    public static Destino? Resolver(Proveedor? proveedor, string refaccion)
    {
        if (proveedor is null) return null;

        string texto = (refaccion ?? string.Empty).Trim();

        Uri? sitio = NormalizarSitio(proveedor.SitioWeb);
        // The order is website, then WhatsApp, then email. A website that parses wins even if
        // phone and email are also present.
        if (sitio is not null)
            return new Destino(Via.Pagina, UrlBusqueda(sitio, texto),
                "Buscar «" + texto + "» en " + sitio.Host.Replace("www.", ""));

        // WhatsApp en México: si viene de 10 dígitos se le pone el 52; con cualquier otra
        // longitud (8 o más) se usa tal cual.
        string tel = SoloDigitos(proveedor.Telefono);
        // Fewer than 8 digits is treated as no usable phone. For example, "55 1234 5678" gives 10
        // digits and becomes 525512345678.
        if (tel.Length >= 8)
        {
            if (tel.Length == 10) tel = "52" + tel;
            string msg = Uri.EscapeDataString("Hola, quiero pedir: " + texto);
            return new Destino(Via.WhatsApp, "https://wa.me/" + tel + "?text=" + msg,
                "Pedir «" + texto + "» por WhatsApp a " + proveedor.Nombre);
        }

        string correo = proveedor.Correo?.Trim() ?? string.Empty;
        // Only checks for an '@'. The address goes into the mailto unescaped, while subject and
        // body are escaped.
        if (correo.Contains('@'))
        {
            string asunto = Uri.EscapeDataString("Pedido: " + texto);
            string linea = Uri.EscapeDataString("Hola, quiero pedir: " + texto);
            return new Destino(Via.Correo, $"mailto:{correo}?subject={asunto}&body={linea}",
                "Pedir «" + texto + "» por correo a " + proveedor.Nombre);
        }

        return null;
    }

    /// <summary>Por qué no hay destino, en una línea para el mensaje al operador.</summary>
    public static string MotivoSinDestino(Proveedor? proveedor) => proveedor is null
        ? "Asigna un proveedor a esta refacción para poder pedirla"
        : proveedor.Nombre + " no tiene página ni contacto registrado";

    private static Uri? NormalizarSitio(string? sitio)
    {
        string valor = (sitio ?? string.Empty).Trim();
        // A blank site means no web route, so the next route is tried.
        if (valor.Length == 0) return null;
        if (!valor.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !valor.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            valor = "https://" + valor;

        // «cualquier cosa que parezca dominio», no una validación estricta: detrás siempre
        // queda el respaldo del correo o el WhatsApp.
        return Uri.TryCreate(valor, UriKind.Absolute, out Uri? uri) && uri.Host.Contains('.')
            ? uri
            : null;
    }

    /// <summary>
    /// La URL de búsqueda del propio proveedor. Para los grandes que aparecen de verdad
    /// (MercadoLibre, Amazon, AliExpress, eBay, Walmart, Temu, Shein) se conoce el formato;
    /// para cualquier otro, el buscador limitado a su sitio.
    /// </summary>
    private static string UrlBusqueda(Uri sitio, string texto)
    {
        string q = Uri.EscapeDataString(texto);
        string host = sitio.Host.ToLowerInvariant();
        // The path, query and port of the stored site are dropped; only scheme and host are kept.
        string baseUrl = sitio.Scheme + "://" + sitio.Host;

        if (host.Contains("mercadolibre."))
        {
            string dominio = host[host.IndexOf("mercadolibre.", StringComparison.Ordinal)..];
            // The listing path uses hyphen-joined lowercase words. For example, "Pantalla iPhone
            // 11" becomes "pantalla-iphone-11".
            string slug = Uri.EscapeDataString(string.Join('-', texto.ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            return "https://listado." + dominio + "/" + slug;
        }
        // These are substring matches in order, so a host containing several of the names takes
        // the first matching branch.
        if (host.Contains("amazon.")) return baseUrl + "/s?k=" + q;
        if (host.Contains("aliexpress.")) return baseUrl + "/wholesale?SearchText=" + q;
        if (host.Contains("ebay.")) return baseUrl + "/sch/i.html?_nkw=" + q;
        if (host.Contains("walmart.")) return baseUrl + "/search?q=" + q;
        if (host.Contains("temu.")) return baseUrl + "/search_result.html?search_key=" + q;
        if (host.Contains("shein.")) return baseUrl + "/pdsearch/" + q + "/";
        // Las tiendas de refacciones de siempre: cada una con su formato.
        if (host.Contains("ifixit.")) return baseUrl + "/Search?query=" + q;
        if (host.Contains("mobilesentrix.")) return baseUrl + "/catalogsearch/result/?q=" + q;

        // Cualquier otro: el buscador con site: sobre su dominio.
        return "https://www.google.com/search?q=" + Uri.EscapeDataString("site:" + sitio.Host + " " + texto);
    }

    private static string SoloDigitos(string? s) => new((s ?? string.Empty).Where(char.IsDigit).ToArray());
}

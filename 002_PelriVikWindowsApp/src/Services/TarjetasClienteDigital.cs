/*
 * Renders client cards as PNG images with SkiaSharp and packs batches of them into a ZIP. Png
 * sizes a bitmap from millimetres and the requested dpi, then scales the canvas so all drawing
 * happens in points. It picks one of three layouts: a QR card, a barcode card, or the code alone.
 * The two card layouts share DibujarMarca for the company block, and all layouts fit text with
 * Ajustar, Recortar and PartirPalabras. Codes are drawn as merged runs of filled rectangles, and
 * Zip calls Png once per folio at the fixed Dpi.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using QRCoder;
using SkiaSharp;

namespace PelriVik.Windows.App.Services;

/// <summary>Marca (datos de la empresa) que se estampa en cada tarjeta.</summary>
public sealed record MarcaTarjeta(string NombreEmpresa, byte[]? LogoPng, string Leyenda, string Subtitulo);

/// <summary>
/// Genera las tarjetas de cliente:
/// PNG a <see cref="Dpi"/> dpi (85,6×54 mm) con el folio y su QR o código de barras Code128,
/// estampado con la identidad de la empresa.
/// </summary>
public static class TarjetaCliente
{
    /// <summary>Límite de tarjetas de una sola exportación.</summary>
    public const int CantidadMax = 500;

    /// <summary>
    /// Navy and Navy2 are the two ends of the panel gradient. Gold is used for the separator
    /// stripe, the rule and the subtitle.
    /// </summary>
    private static readonly SKColor Navy = SKColor.Parse("#0F2A4A");
    private static readonly SKColor Navy2 = SKColor.Parse("#1B4479");
    private static readonly SKColor Gold = SKColor.Parse("#C9A227");

    /// <summary>Resolución de las tarjetas exportadas: alta calidad para verse bien en el teléfono.</summary>
    public const int Dpi = 600;

    // 85,6×54 mm en puntos de PDF (1 pt = 1/72 in) para dimensionar el PNG.
    private const float AnchoMm = 85.6f, AltoMm = 54f;
    /// <summary>
    /// Converts millimetres to points: 85.6 mm × 72 / 25.4 ≈ 242.65 pt, and 54 mm ≈ 153.07 pt.
    /// </summary>
    private static float Pt(float mm) => mm * 72f / 25.4f;

    /// <summary>PNG de la tarjeta del folio (tarjeta completa de 85,6×54 mm; solo el código: 34×40 mm para QR, 64×28 mm para códigos de barras).</summary>
    public static byte[] Png(string folio, MarcaTarjeta marca, TipoCodigoTarjeta tipo, ContenidoTarjeta contenido, int dpi = Dpi)
    {
        // Pixels per point. At 600 dpi this is 8.333, so the full card becomes round(242.65 ×
        // 8.333) = 2022 by round(153.07 × 8.333) = 1276 pixels.
        var escala = dpi / 72f;
        float w, h;
        if (contenido == ContenidoTarjeta.Tarjeta)
        {
            w = Pt(AnchoMm);
            h = Pt(AltoMm);
        }
        else
        {
            (w, h) = tipo == TipoCodigoTarjeta.Qr ? (Pt(34), Pt(40)) : (Pt(64), Pt(28));
        }
        // Only the bitmap is sized in pixels. The w and h passed to the drawing routines stay in
        // points, which is valid because of the Scale call below.
        using var bmp = new SKBitmap((int)Math.Round(w * escala), (int)Math.Round(h * escala));
        using (var c = new SKCanvas(bmp))
        {
            c.Scale(escala);
            // SKBitmap.Decode returns null for bytes it cannot read, so an undecodable logo is
            // drawn as if absent.
            using var logo = marca.LogoPng != null ? SKBitmap.Decode(marca.LogoPng) : null;
            if (contenido == ContenidoTarjeta.Tarjeta)
            {
                if (tipo == TipoCodigoTarjeta.Qr) DibujarQrTarjeta(c, w, h, folio, marca, logo);
                else DibujarBarrasTarjeta(c, w, h, folio, marca, logo);
            }
            else DibujarSoloCodigo(c, w, h, folio, tipo);
        }
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Genera un ZIP en <paramref name="carpeta"/> con un PNG por folio. Devuelve la ruta del ZIP.</summary>
    public static string Zip(IReadOnlyList<string> folios, MarcaTarjeta marca, TipoCodigoTarjeta tipo, ContenidoTarjeta contenido,
        string carpeta, IProgress<int>? progreso = null)
    {
        // Needs at least one folio, because the name uses the first and last entries. For example,
        // cards for folios "A001" to "A050" give "tarjetas_A001_A050.zip".
        Directory.CreateDirectory(carpeta);
        var prefijo = contenido == ContenidoTarjeta.Tarjeta ? "tarjetas" : (tipo == TipoCodigoTarjeta.Qr ? "qr" : "barras");
        var ruta = Path.Combine(carpeta, $"{prefijo}_{folios[0]}_{folios[^1]}.zip");
        // An existing ZIP of the same name is deleted first, because Create mode fails on an
        // existing file.
        if (File.Exists(ruta)) File.Delete(ruta);
        using (var zip = ZipFile.Open(ruta, ZipArchiveMode.Create))
        {
            for (var i = 0; i < folios.Count; i++)
            {
                // Entries are stored without compression, each holding one already-encoded PNG.
                // Duplicate folios produce duplicate entry names.
                var entry = zip.CreateEntry($"{folios[i]}.png", CompressionLevel.NoCompression);
                using (var stream = entry.Open())
                {
                    var png = Png(folios[i], marca, tipo, contenido, Dpi);
                    stream.Write(png, 0, png.Length);
                }
                // Reports the count of finished folios, from 1 up to folios.Count, not a
                // percentage.
                progreso?.Report(i + 1);
            }
        }
        return ruta;
    }

    // ------------------------------------------------------------ dibujo

    private static void DibujarQrTarjeta(SKCanvas c, float w, float h, string folio, MarcaTarjeta m, SKBitmap? logo)
    {
        c.Clear(SKColors.White);
        // The left 58% of the card holds the gradient brand panel. A gold stripe 1.2% of the width
        // follows it, and the QR column takes the rest.
        var anchoPanel = w * 0.58f;
        using (var p = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(anchoPanel, h), new[] { Navy, Navy2 }, SKShaderTileMode.Clamp) })
            c.DrawRect(0, 0, anchoPanel, h, p);
        using (var franja = Relleno(Gold))
            c.DrawRect(anchoPanel, 0, w * 0.012f, h, franja);

        var margen = h * 0.09f;
        DibujarMarca(c, SKRect.Create(margen, margen, anchoPanel - 2 * margen, h - 2 * margen), m, logo, compacta: false);

        var x = anchoPanel + w * 0.012f;
        var anchoQr = w - x;
        using var fuente = Fuente("Consolas", true, 0);
        // The folio font starts at 8.5% of the card height. It shrinks only if the text is wider
        // than the column minus its side margins.
        fuente.Size = Ajustar(folio, fuente, h * 0.085f, anchoQr - 2 * margen * 0.6f);
        var altoTexto = fuente.Metrics.Descent - fuente.Metrics.Ascent;
        // The QR side is the smaller of two values: the column width minus margins, and the height
        // left after the margins, the folio line and a gap. This keeps the code square and leaves
        // room for the text beneath it.
        var lado = Math.Min(anchoQr - 2 * margen * 0.8f, h - 2 * margen - altoTexto - margen * 0.4f);
        var yQr = margen;
        var cx = x + (anchoQr - lado) / 2f;
        DibujarQr(c, folio, SKRect.Create(cx, yQr, lado, lado), Navy);
        // The baseline is placed 0.4 margin below the QR plus the ascent, so the top of the text
        // starts at that gap.
        using (var p = Relleno(Navy))
            c.DrawText(folio, x + anchoQr / 2f, yQr + lado + margen * 0.4f - fuente.Metrics.Ascent, SKTextAlign.Center, fuente, p);
    }

    private static void DibujarBarrasTarjeta(SKCanvas c, float w, float h, string folio, MarcaTarjeta m, SKBitmap? logo)
    {
        c.Clear(SKColors.White);
        // The top half holds the brand panel, with a gold stripe 2% of the height below it. The
        // barcode fills the space from there down to the folio line.
        var altoPanel = h * 0.5f;
        using (var p = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w, altoPanel), new[] { Navy, Navy2 }, SKShaderTileMode.Clamp) })
            c.DrawRect(0, 0, w, altoPanel, p);
        using (var franja = Relleno(Gold))
            c.DrawRect(0, altoPanel, w, h * 0.02f, franja);

        var margen = h * 0.08f;
        // The compact layout puts the logo beside the name instead of above it, and it skips the
        // legend.
        DibujarMarca(c, SKRect.Create(margen, margen * 0.8f, w - 2 * margen, altoPanel - margen * 1.4f), m, logo, compacta: true);

        using var fuente = Fuente("Consolas", true, 0);
        // The folio text is limited to 60% of the card width.
        fuente.Size = Ajustar(folio, fuente, h * 0.075f, w * 0.6f);
        var altoTexto = fuente.Metrics.Descent - fuente.Metrics.Ascent;
        var yBarras = altoPanel + h * 0.02f + margen * 0.6f;
        var yTexto = h - margen * 0.5f - altoTexto;
        // The bars span from 12% to 88% of the width, and vertically from just below the stripe to
        // the top of the folio line.
        DibujarBarras(c, folio, new SKRect(w * 0.12f, yBarras, w * 0.88f, yTexto), Navy);
        using (var p = Relleno(Navy))
            c.DrawText(folio, w / 2f, h - margen * 0.45f - fuente.Metrics.Descent, SKTextAlign.Center, fuente, p);
    }

    private static void DibujarSoloCodigo(SKCanvas c, float w, float h, string folio, TipoCodigoTarjeta tipo)
    {
        c.Clear(SKColors.White);
        // A 2 mm margin, in points.
        var m = Pt(2);
        using var fuente = Fuente("Consolas", true, 0);
        fuente.Size = Ajustar(folio, fuente, h * 0.12f, w - 2 * m);
        var alto = fuente.Metrics.Descent - fuente.Metrics.Ascent;
        // The code box is whatever remains above the folio line and a half-margin gap.
        var caja = new SKRect(m, m, w - m, h - m - alto - m * 0.5f);
        if (tipo == TipoCodigoTarjeta.Qr)
        {
            // The QR is centred in the box at the largest square that fits.
            var lado = Math.Min(caja.Width, caja.Height);
            DibujarQr(c, folio, SKRect.Create(caja.Left + (caja.Width - lado) / 2f, caja.Top + (caja.Height - lado) / 2f, lado, lado), SKColors.Black);
        }
        else DibujarBarras(c, folio, new SKRect(w * 0.1f, caja.Top, w * 0.9f, caja.Bottom), SKColors.Black);
        using (var p = Relleno(SKColors.Black))
            c.DrawText(folio, w / 2f, h - m - fuente.Metrics.Descent, SKTextAlign.Center, fuente, p);
    }

    /// <summary>Logo y marca (empresa · subtítulo · leyenda) dentro de <paramref name="caja"/>.</summary>
    private static void DibujarMarca(SKCanvas c, SKRect caja, MarcaTarjeta m, SKBitmap? logo, bool compacta)
    {
        var x = caja.Left;
        var y = caja.Top;
        // The side of the logo square is 62% of the box height in the compact layout and 30%
        // otherwise.
        var diametro = compacta ? caja.Height * 0.62f : caja.Height * 0.3f;
        if (logo != null)
        {
            var caja2 = SKRect.Create(x, y, diametro, diametro);
            using (var blanco = Relleno(SKColors.White))
                c.DrawRoundRect(caja2, diametro * 0.2f, diametro * 0.2f, blanco);
            var pad = diametro * 0.1f;
            var destino = new SKRect(caja2.Left + pad, caja2.Top + pad, caja2.Right - pad, caja2.Bottom - pad);
            using (var img = SKImage.FromBitmap(logo))
                c.DrawImage(img, AjustarEn(logo, destino), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            // Text then starts to the right of the logo in the compact layout, or below it
            // otherwise.
            if (compacta) x += diametro + caja.Height * 0.12f;
            else y += diametro + caja.Height * 0.07f;
        }

        var anchoTexto = caja.Right - x;
        var nombre = m.NombreEmpresa.ToUpperInvariant();
        using var nombreFuente = Fuente("Segoe UI", true, 0);
        var maxNombre = caja.Height * (compacta ? 0.26f : 0.13f);
        nombreFuente.Size = Ajustar(nombre, nombreFuente, maxNombre, anchoTexto);
        var lineas = new List<string> { nombre };
        // Si el nombre es muy largo, se parte en máx. 2 líneas antes de reducirlo demasiado.
        if (nombreFuente.Size < maxNombre * 0.7f)
        {
            // Fitting the name on one line may shrink it below 70% of its maximum size. In that
            // case it is set to 75% and wrapped by words. Any third or later line is joined onto
            // the second, and Recortar then cuts an overwide line with an ellipsis.
            nombreFuente.Size = maxNombre * 0.75f;
            var partido = PartirPalabras(nombre, nombreFuente, anchoTexto);
            lineas = partido.Count > 2 ? new List<string> { partido[0], string.Join(' ', partido.Skip(1)) } : partido;
        }
        using (var p = Relleno(SKColors.White))
            foreach (var linea in lineas)
            {
                // Each line advances by its ascent before drawing and by its descent after, so
                // lines stack with no extra leading.
                y += -nombreFuente.Metrics.Ascent;
                c.DrawText(Recortar(linea, nombreFuente, anchoTexto), x, y, SKTextAlign.Left, nombreFuente, p);
                y += nombreFuente.Metrics.Descent;
            }

        y += caja.Height * 0.04f;
        // The gold rule is 35% of the text width or half the box height, whichever is smaller.
        using (var p = Relleno(Gold))
            c.DrawRect(x, y, Math.Min(anchoTexto * 0.35f, caja.Height * 0.5f), caja.Height * 0.018f, p);
        y += caja.Height * 0.06f;

        // Thin spaces are inserted between letters before measuring, so the fitting accounts for
        // the spacing.
        var sub = Espaciado(m.Subtitulo.ToUpperInvariant());
        using var subFuente = Fuente("Segoe UI", true, 0);
        subFuente.Size = Ajustar(sub, subFuente, caja.Height * (compacta ? 0.15f : 0.07f), anchoTexto);
        y += -subFuente.Metrics.Ascent;
        using (var p = Relleno(Gold))
            c.DrawText(sub, x, y, SKTextAlign.Left, subFuente, p);
        y += subFuente.Metrics.Descent;

        if (!compacta && !string.IsNullOrWhiteSpace(m.Leyenda))
            using (var fuente = Fuente("Segoe UI", false, caja.Height * 0.06f))
            {
                var alto = fuente.Metrics.Descent - fuente.Metrics.Ascent;
                // Counts how many legend lines fit between the subtitle and the box bottom, less a
                // 4% gap, and caps the count at three. A negative count becomes zero, and then no
                // legend is drawn.
                var maxLineas = (int)((caja.Bottom - y - caja.Height * 0.04f) / alto);
                maxLineas = Math.Clamp(maxLineas, 0, 3);
                var lineasLeyenda = PartirPalabras(m.Leyenda, fuente, anchoTexto);
                // The legend is bottom-aligned: the first baseline is chosen so that the last
                // drawn line ends at the bottom of the box.
                var yLey = caja.Bottom - alto * Math.Min(maxLineas, lineasLeyenda.Count) - fuente.Metrics.Ascent;
                using var p = Relleno(SKColor.Parse("#D6DEEA"));
                for (var i = 0; i < Math.Min(maxLineas, lineasLeyenda.Count); i++)
                {
                    // When the legend has more lines than fit, the last drawn line gets " …"
                    // appended and is then cut to width.
                    var linea = i == maxLineas - 1 && lineasLeyenda.Count > maxLineas ? Recortar(lineasLeyenda[i] + " …", fuente, anchoTexto) : lineasLeyenda[i];
                    c.DrawText(linea, x, yLey, SKTextAlign.Left, fuente, p);
                    yLey += alto;
                }
            }
    }

    /// <summary>Espaciado fino entre letras (para el subtítulo de la marca).</summary>
    private static string Espaciado(string texto) => string.Join('\u2009', texto.ToCharArray());

    private static void DibujarQr(SKCanvas c, string contenido, SKRect caja, SKColor color)
    {
        using var gen = new QRCodeGenerator();
        using var datos = gen.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.M);
        var modulos = datos.ModuleMatrix;
        // The matrix includes a four-module quiet zone on each side. lado is the side without it,
        // and the loops skip the zone by offsetting indices by 4. For example, a version 1 code
        // has a 29-module matrix, giving lado 21.
        var lado = modulos.Count - 8;
        var celda = Math.Min(caja.Width, caja.Height) / lado;
        using var p = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = false };
        for (var y = 0; y < lado; y++)
        {
            var fila = modulos[y + 4];
            var x = 0;
            while (x < lado)
            {
                if (!fila[x + 4]) { x++; continue; }
                var inicio = x;
                while (x < lado && fila[x + 4]) x++;
                // A run of adjacent dark modules in a row becomes a single rectangle. The 0.03 pt
                // overlap covers hairline seams between neighbouring rectangles.
                c.DrawRect(caja.Left + inicio * celda, caja.Top + y * celda, (x - inicio) * celda + 0.03f, celda + 0.03f, p);
            }
        }
    }

    private static void DibujarBarras(SKCanvas c, string contenido, SKRect caja, SKColor color)
    {
        // modulos is a flat sequence of bar and space flags. Each flag gets an equal share of the
        // box width.
        var modulos = CodigoEtiquetas.ModulosCode128(contenido);
        var celda = caja.Width / modulos.Count;
        using var p = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = false };
        var i = 0;
        while (i < modulos.Count)
        {
            if (!modulos[i]) { i++; continue; }
            var inicio = i;
            while (i < modulos.Count && modulos[i]) i++;
            // A run of consecutive dark modules is drawn as one bar spanning the full height of
            // the box.
            c.DrawRect(caja.Left + inicio * celda, caja.Top, (i - inicio) * celda, caja.Height, p);
        }
    }

    private static SKPaint Relleno(SKColor color) => new() { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };

    /// <summary>Fuente del sistema con posicionamiento subpíxel y métricas lineales; si no existe la familia, usa la predeterminada.</summary>
    private static SKFont Fuente(string familia, bool negrita, float size)
    {
        // Falls back to the default typeface when the family lookup returns null.
        var tf = SKTypeface.FromFamilyName(familia, negrita ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default;
        return new SKFont(tf, size, 1f, 0f) { Subpixel = true, LinearMetrics = true, Edging = SKFontEdging.Antialias };
    }

    private static float Ajustar(string texto, SKFont f, float max, float maxW)
    {
        // As a side effect, this leaves the font at max, so callers assign the returned size. For
        // example, max 20 with a measured width of 300 and a maxW of 200 gives 20 × 200 / 300 ≈
        // 13.3. A zero width keeps max.
        f.Size = max;
        var w = f.MeasureText(texto);
        return w <= maxW || w == 0 ? max : max * maxW / w;
    }

    private static string Recortar(string texto, SKFont f, float maxW)
    {
        // Otherwise the text drops one character at a time until it fits with an ellipsis added.
        // If nothing fits, the result is just "…".
        if (f.MeasureText(texto) <= maxW) return texto;
        while (texto.Length > 0 && f.MeasureText(texto + "…") > maxW) texto = texto[..^1];
        return texto.TrimEnd() + "…";
    }

    /// <summary>Parte un texto por palabras para que cada línea quepa en <paramref name="maxW"/> (sin recortar).</summary>
    private static List<string> PartirPalabras(string texto, SKFont f, float maxW)
    {
        var lineas = new List<string>();
        var actual = string.Empty;
        // Runs of spaces collapse into one separator. Empty or all-space text returns an empty
        // list.
        foreach (var palabra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidata = actual.Length == 0 ? palabra : actual + " " + palabra;
            // The first word of a line is accepted even when it alone exceeds maxW, so a long word
            // becomes its own overwide line.
            if (f.MeasureText(candidata) <= maxW || actual.Length == 0) { actual = candidata; continue; }
            lineas.Add(actual);
            actual = palabra;
        }
        if (actual.Length > 0) lineas.Add(actual);
        return lineas;
    }

    /// <summary>Rectángulo (con proporción original) de <paramref name="bmp"/> centrado en <paramref name="caja"/>.</summary>
    private static SKRect AjustarEn(SKBitmap bmp, SKRect caja)
    {
        // A uniform scale fits the whole image inside the box. For example, a 200×100 logo in a
        // 50×50 box scales by 0.25 to 50×25 and is centred with 12.5 of space above and below.
        var escala = Math.Min(caja.Width / bmp.Width, caja.Height / bmp.Height);
        var w = bmp.Width * escala;
        var h = bmp.Height * escala;
        return SKRect.Create(caja.Left + (caja.Width - w) / 2f, caja.Top + (caja.Height - h) / 2f, w, h);
    }
}

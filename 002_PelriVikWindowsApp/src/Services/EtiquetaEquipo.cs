using System.Globalization;
using QRCoder;
using SkiaSharp;

namespace PelriVik.Windows.App.Services;

/// <summary>Lo que saldrá pegado en el equipo: quién es, de quién, qué tiene y cuándo entró.</summary>
public sealed record DatosEtiquetaEquipo(
    string NumeroOrden,
    string Marca,
    string Modelo,
    string Color,
    string Cliente,
    string Falla,
    DateTime FechaIngreso,
    string NombreEmpresa);

/// <summary>
/// La etiqueta pequeña que se pega en el equipo mientras está en el taller, con el QR de la orden.
/// </summary>
public static class EtiquetaEquipo
{
    public const int CopiasMax = 10;

    /// <summary>Ancho y alto en milímetros de cada formato.</summary>
    public static (int Ancho, int Alto) Medidas(FormatoEtiquetaEquipo f) => f switch
    {
        FormatoEtiquetaEquipo.Chica => (50, 25),
        FormatoEtiquetaEquipo.Grande => (100, 50),
        _ => (60, 40),
    };

    public static string Texto(FormatoEtiquetaEquipo f)
    {
        var (a, al) = Medidas(f);
        return $"{a} × {al} mm";
    }

    /// <summary>1 pt = 1/72 in, así que mm a pt es ×72/25,4.</summary>
    private static float Pt(int mm) => mm * 72f / 25.4f;

    /// <summary>
    /// Una hoja por copia en el papel exacto, no una perdida en media hoja de A4: la impresora la
    /// saca y el taller la despega y la pega. La página es del tamaño de la etiqueta.
    /// </summary>
    /// <returns>La ruta del PDF.</returns>
    public static string Pdf(DatosEtiquetaEquipo d, FormatoEtiquetaEquipo formato, bool blancoNegro, int copias)
    {
        var (ancho, alto) = Medidas(formato);
        var ruta = Path.Combine(CodigoEtiquetas.CarpetaEtiquetas(),
            $"etiqueta_{NombreArchivo(d.NumeroOrden)}.pdf");

        // The file name comes only from the order number, so printing the same order again
        // overwrites the earlier file.
        using var fs = File.Create(ruta);
        using var doc = SKDocument.CreatePdf(fs);

        // Any copy count of zero or less prints one page, and anything above CopiasMax prints ten.
        for (var i = 0; i < Math.Clamp(copias, 1, CopiasMax); i++)
        {
            var lienzo = doc.BeginPage(Pt(ancho), Pt(alto));
            Dibujar(lienzo, Pt(ancho), Pt(alto), d, blancoNegro);
            doc.EndPage();
        }

        doc.Close();
        return ruta;
    }

    /// <summary>PNG del diseño a la resolución pedida.</summary>
    public static byte[] Png(DatosEtiquetaEquipo d, FormatoEtiquetaEquipo formato, bool blancoNegro, int dpi = 300)
    {
        var (ancho, alto) = Medidas(formato);

        // Se dibuja en puntos y se escala a los dpi pedidos.
        var escala = dpi / 72f;
        // At 300 dpi the scale is 300 / 72 ≈ 4.167. A 50 × 25 mm label is 141.73 × 70.87 pt, which
        // gives 591 × 295 px.
        using var bmp = new SKBitmap((int)Math.Round(Pt(ancho) * escala), (int)Math.Round(Pt(alto) * escala));
        using (var lienzo = new SKCanvas(bmp))
        {
            lienzo.Scale(escala);
            Dibujar(lienzo, Pt(ancho), Pt(alto), d, blancoNegro);
        }

        using var img = SKImage.FromBitmap(bmp);
        using var datos = img.Encode(SKEncodedImageFormat.Png, 100);
        return datos.ToArray();
    }

    public static string GuardarPng(DatosEtiquetaEquipo d, FormatoEtiquetaEquipo formato, bool blancoNegro)
    {
        var ruta = Path.Combine(CodigoEtiquetas.CarpetaEtiquetas(),
            $"etiqueta_{NombreArchivo(d.NumeroOrden)}.png");
        File.WriteAllBytes(ruta, Png(d, formato, blancoNegro));
        return ruta;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', so "A-12/3" becomes "A_12_3".
    /// </summary>
    private static string NombreArchivo(string folio) => new(folio.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());

    private static readonly SKColor Navy = SKColor.Parse("#0F2A4A");
    private static readonly SKColor Gold = SKColor.Parse("#C9A227");
    private static readonly SKColor Text = SKColor.Parse("#1A1A1A");
    private static readonly SKColor Muted = SKColor.Parse("#5B6675");

    /// <summary>
    /// Barra azul arriba con la empresa a la izquierda y la fecha de ingreso a la derecha; debajo,
    /// QR a la izquierda y la orden y los campos a la derecha.
    /// </summary>
    public static void Dibujar(SKCanvas c, float w, float h, DatosEtiquetaEquipo d, bool blancoNegro)
    {
        var azul = blancoNegro ? SKColors.Black : Navy;
        var amarillo = blancoNegro ? SKColors.Black : Gold;
        var medio = blancoNegro ? SKColor.Parse("#333333") : Muted;
        var negro = blancoNegro ? SKColors.Black : Text;

        c.Clear(SKColors.White);

        float pad = h * 0.06f;
        float barra = h * 0.20f;

        // 1 — la barra.
        using (var rellenoAzul = Relleno(azul))
            c.DrawRect(0, 0, w, barra, rellenoAzul);

        // The invariant culture keeps the '/' separators whatever the machine's locale is.
        var folio = d.FechaIngreso.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
        using var fmes = Fuente("Segoe UI", negrita: true, barra * 0.42f);
        // In black and white the bar is black, so the date is drawn in white to stay readable.
        using (var rellenoAmarillo = Relleno(blancoNegro ? SKColors.White : amarillo))
            c.DrawText(folio, w - pad, Centro(barra, fmes), SKTextAlign.Right, fmes, rellenoAmarillo);

        var empresa = d.NombreEmpresa.ToUpperInvariant();
        // The company name gets the width that remains after the date and three paddings: left,
        // right and the gap before the date.
        float anchoDibujo = w - 3 * pad - fmes.MeasureText(folio);
        using var femp = Fuente("Segoe UI", negrita: true, 0);
        // The size never drops below 30% of the bar height. If the name still doesn't fit at that
        // size, Recortar adds an ellipsis.
        femp.Size = Math.Max(Ajustar(empresa, femp, barra * 0.5f, anchoDibujo), barra * 0.30f);
        using (var rellenoBlanco = Relleno(SKColors.White))
            c.DrawText(Recortar(empresa, femp, anchoDibujo), pad, Centro(barra, femp), SKTextAlign.Left, femp, rellenoBlanco);
        if (!blancoNegro)
        {
            using var rellenoDorado = Relleno(amarillo);
            c.DrawRect(0, barra, w, h * 0.018f, rellenoDorado);
        }

        // 2 — el cuerpo: el QR es un cuadrado de lado a lo sumo la altura útil y el resto es de los campos.
        float top = barra + pad;
        float bottom = h - pad;
        float util = bottom - top;
        // The QR side is the smaller of the usable height and 40% of the width left after the
        // paddings, and it is centred vertically.
        float lado = Math.Min(util, (w - 2.7f * pad) * 0.4f);
        float qrY = top + (util - lado) / 2;
        DibujarQr(c, $"PELRIVIK:ORDEN:{d.NumeroOrden}", SKRect.Create(pad * 0.7f, qrY, lado, lado), azul);

        float x = pad * 0.7f + lado + pad;
        float tw = w - x - pad;
        float u = Math.Min(util, tw * 0.62f);
        float y = top;

        // La orden entera en grande pero repartida en dos líneas: la serie arriba en chico y el número
        // debajo en grande, para que se lea bien.
        int corte = d.NumeroOrden.LastIndexOf('-');
        string serie = corte > 0 ? d.NumeroOrden[..corte] : string.Empty;
        string numero = corte > 0 ? d.NumeroOrden[(corte + 1)..] : d.NumeroOrden;

        if (serie.Length > 0)
        {
            using var fserie = Fuente("Consolas", negrita: true, 0);
            fserie.Size = Ajustar(serie, fserie, u * 0.12f, tw);
            y += -fserie.Metrics.Ascent * 0.85f;
            using var rellenoMedio = Relleno(medio);
            c.DrawText(serie, x, y, SKTextAlign.Left, fserie, rellenoMedio);
            y += fserie.Metrics.Descent;
        }

        using var fnum = Fuente("Segoe UI", negrita: true, 0);
        fnum.Size = Ajustar(numero, fnum, u * 0.36f, tw);
        y += -fnum.Metrics.Ascent * 0.8f;
        using (var rellenoAzul = Relleno(azul))
            c.DrawText(numero, x, y, SKTextAlign.Left, fnum, rellenoAzul);
        y += u * 0.05f;
        using (var rellenoAmarillo = Relleno(amarillo))
            c.DrawRect(x, y, Math.Min(tw * 0.4f, Math.Max(fnum.MeasureText(numero), tw * 0.2f)), u * 0.025f, rellenoAmarillo);
        y += u * 0.025f + u * 0.05f;

        // Marca, modelo y color en una línea; el cliente debajo, más chico.
        using var fmarca = Fuente("Segoe UI", negrita: true, u * 0.13f);
        var aparato = $"{d.Marca} {d.Modelo}".Trim();

        // El color se añade solo si cabe en el ancho.
        var conColor = string.Join(" · ", new[] { aparato, d.Color.Trim() }.Where(s => s.Length > 0));
        // If the colour makes the line too wide, only the brand and model are drawn.
        Campo(fmarca.MeasureText(conColor) <= tw ? conColor : aparato, fmarca, negro, maxLineas: 1, u, tw, ref y, c, x, bottom);

        using var fcliente = Fuente("Segoe UI", negrita: false, u * 0.115f);
        Campo(d.Cliente, fcliente, negro, maxLineas: 1, u, tw, ref y, c, x, bottom);

        using var ffalla = Fuente("Segoe UI", negrita: false, u * 0.10f);
        Campo(d.Falla, ffalla, medio, maxLineas: 3, u, tw, ref y, c, x, bottom);
    }

    internal static void DibujarQr(SKCanvas c, string contenido, SKRect caja, SKColor color)
    {
        using var gen = new QRCodeGenerator();
        using var datos = gen.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.Q);

        // Un rectángulo por tramo de negros en cada fila, sin suavizado, para que el QR salga nítido.
        var dibujo = datos.ModuleMatrix;
        // The matrix is treated as having a 4-module border on every side. Those modules are
        // skipped, so the code fills the box edge to edge and `lado` must leave its own margin.
        int tam = dibujo.Count - 8;
        float p = Math.Min(caja.Width, caja.Height) / tam;

        using var relleno = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = false };
        for (int fila = 0; fila < tam; fila++)
        {
            var trozo = dibujo[fila + 4];
            for (int i = 0; i < tam;)
            {
                if (!trozo[i + 4]) { i++; continue; }
                int ini = i;
                while (i < tam && trozo[i + 4]) i++;
                // The extra 0.05 pt overlaps neighbouring rectangles so no hairline gaps appear
                // between modules without anti-aliasing.
                c.DrawRect(caja.Left + ini * p, caja.Top + fila * p, (i - ini) * p + 0.05f, p + 0.05f, relleno);
            }
        }
    }

    internal static SKPaint Relleno(SKColor color) => new() { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };

    internal static SKFont Fuente(string familia, bool negrita, float size)
        => new(SKTypeface.FromFamilyName(familia, negrita ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default, size, 1, 0)
        {
            Subpixel = true,
            LinearMetrics = true,
            Edging = SKFontEdging.Antialias,
        };

    // Ascent es negativo y Descent positivo: su media es el punto medio de la letra y con eso queda centrada en el alto.
    private static float Centro(float alto, SKFont f) => alto / 2 - (f.Metrics.Descent + f.Metrics.Ascent) / 2;

    private static float Ajustar(string texto, SKFont f, float max, float maxW)
    {
        f.Size = max;
        var w = f.MeasureText(texto);
        // Text width grows linearly with font size, so shrinking by maxW / w makes the text just
        // fit. For example, with max 10, w 200 and maxW 150, the size becomes 7.5.
        return w <= maxW ? max : max * maxW / w;
    }

    // Recorta con puntos suspensivos lo que no cabe en el ancho.
    private static string Recortar(string texto, SKFont f, float maxW)
    {
        if (f.MeasureText(texto) <= maxW)
            return texto;
        var s = texto;
        // Characters are dropped until the text plus "…" fits. If nothing fits, only "…" is
        // returned.
        while (s.Length > 0 && f.MeasureText(s + "…") > maxW)
            s = s[..^1];
        return s.TrimEnd() + "…";
    }

    // Como máximo 'max' líneas de texto partido por palabras; lo que sobre sale recortado en la última.
    internal static List<string> Lineas(string texto, SKFont f, float maxW, int max)
    {
        var res = new List<string>();
        var actual = string.Empty;
        var palabras = texto.Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < palabras.Length; i++)
        {
            var prueba = actual.Length == 0 ? palabras[i] : actual + " " + palabras[i];
            // A word that is wider than the line on its own still starts a line. Recortar shortens
            // it later.
            if (f.MeasureText(prueba) <= maxW || actual.Length == 0)
            {
                actual = prueba;
                continue;
            }
            res.Add(actual);
            actual = palabras[i];
            if (res.Count == max)
            {
                // When the line limit is reached, the current word and every word after it are
                // joined onto the last line and cut to fit.
                res[max - 1] = Recortar(res[max - 1] + " " + string.Join(' ', palabras.Skip(i)), f, maxW);
                return res;
            }
        }
        if (actual.Length > 0)
            res.Add(Recortar(actual, f, maxW));
        return res;
    }

    private const float Interlineado = 0.02f;
    private static void Campo(string texto, SKFont f, SKColor color, int maxLineas, float u, float tw, ref float y, SKCanvas c, float x, float bottom)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return;

        float paso = f.Metrics.Descent - f.Metrics.Ascent + u * Interlineado;
        // This counts how many lines fit above the bottom. Adding one spacing back accounts for
        // the last line needing no spacing after it. The result is capped at maxLineas, and the
        // field is skipped when no line fits.
        int n = Math.Min(maxLineas, (int)((bottom - y + u * Interlineado) / paso));

        if (n <= 0) return;
        using SKPaint relleno = Relleno(color);
        foreach (var linea in Lineas(texto, f, tw, n))
        {
            y += -f.Metrics.Ascent;
            c.DrawText(linea, x, y, SKTextAlign.Left, f, relleno);
            // y advances by the full line height, so the next field starts below this one.
            y += f.Metrics.Descent + u * Interlineado;
        }
    }
}

using SkiaSharp;

namespace PelriVik.Windows.App.Services;

/// Datos de acceso que se imprimen en una tarjeta
public sealed record DatosTarjetaContrasena(
    string Servicio,
    SKColor ColorServicio,
    string Usuario,
    string Contrasena,
    string Notas,
    string Cliente,
    string NombreEmpresa);

/// Tarjeta de Nombre/Credencial del servicio para entregarle al cliente, generada con SkiaSharp.
/// El texto siempre cabe: si no entra una sola línea, la contraseña pasa a letras repartidas en
/// varios renglones, así el cliente la escribe de un vistazo aunque sea muy larga.
public static class TarjetaContrasena
{
    /// Ancho × alto en milímetros
    public static (int Ancho, int Alto) Medidas(FormatoTarjetaContrasena f) => f switch
    {
        FormatoTarjetaContrasena.Mediana => (60, 40),
        FormatoTarjetaContrasena.Grande => (100, 50),
        _ => (85, 54)
    };

    private static readonly SKColor Navy = SKColor.Parse("#0F2A4A");
    private static readonly SKColor Gold = SKColor.Parse("#C9A227");
    private static readonly SKColor Tinte = SKColor.Parse("#EEF3F9");
    private static readonly SKColor Text = SKColor.Parse("#1A1A1A");
    private static readonly SKColor Muted = SKColor.Parse("#5B6675");

    /// Milímetros a puntos PDF
    private static float Pt(int mm) => mm * 72f / 25.4f;

    private static string Carpeta()
    {
        var carpeta = Path.Combine(CodigoEtiquetas.CarpetaEtiquetas(), "Tarjetas");
        Directory.CreateDirectory(carpeta);
        // Each call empties the folder, so files from earlier cards are lost. A file that is open
        // elsewhere is skipped and stays.
        foreach (var f in Directory.GetFiles(carpeta)) { try { File.Delete(f); } catch { /* en uso */ } }
        return carpeta;
    }

    /// Genera el PDF con todas las tarjetas y devuelve su ruta
    public static string Pdf(IReadOnlyList<DatosTarjetaContrasena> tarjetas, FormatoTarjetaContrasena formato,
        bool blancoNegro, string nombre)
    {
        var (w, h) = Medidas(formato);
        var ruta = Path.Combine(Carpeta(), nombre + ".pdf");
        using var stream = File.Create(ruta);
        using var documento = SKDocument.CreatePdf(stream);
        foreach (var t in tarjetas)
        {
            var canvas = documento.BeginPage(Pt(w), Pt(h));
            Dibujar(canvas, Pt(w), Pt(h), t, blancoNegro);
            documento.EndPage();
        }
        // The document is closed before the stream is disposed, so the PDF is complete when the
        // path is returned.
        documento.Close();
        return ruta;
    }

    /// PNG de una tarjeta, para imprimirla en la térmica: 300 dpi, nítido y sin reescalado
    public static byte[] Png(DatosTarjetaContrasena d, FormatoTarjetaContrasena formato, bool blancoNegro, int dpi = 300)
    {
        var (w, h) = Medidas(formato);
        var escala = dpi / 72f;
        // Example at 300 dpi: the scale is 300/72 ≈ 4.17. An 85 mm width is 240.9 pt, which gives
        // about 1004 px.
        using var bitmap = new SKBitmap((int)Math.Round(Pt(w) * escala), (int)Math.Round(Pt(h) * escala));
        using (var canvas = new SKCanvas(bitmap))
        {
            // The bitmap is scaled so Dibujar works in points, the same as on a PDF page, and both
            // outputs match.
            canvas.Scale(escala);
            Dibujar(canvas, Pt(w), Pt(h), d, blancoNegro);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// Una imagen por tarjeta, por si se imprime en lote o se pasa a otro programa
    public static string GuardarPngs(IReadOnlyList<DatosTarjetaContrasena> tarjetas, FormatoTarjetaContrasena formato,
        bool blancoNegro, string nombre)
    {
        var carpeta = Carpeta();
        for (var j = 0; j < tarjetas.Count; j++)
            File.WriteAllBytes(Path.Combine(carpeta, $"{nombre}_{j + 1}.png"), Png(tarjetas[j], formato, blancoNegro));
        return carpeta;
    }

    public static void Dibujar(SKCanvas c, float w, float h, DatosTarjetaContrasena d, bool blancoNegro)
    {
        var navy = blancoNegro ? SKColors.Black : Navy;
        var muted = blancoNegro ? SKColor.Parse("#333333") : Muted;
        var text = blancoNegro ? SKColors.Black : Text;

        c.Clear(SKColors.White);
        var pad = h * 0.07f;              // relación con el alto, para que se vea igual en cualquier formato
        var cabAlto = h * 0.20f;

        // Cabecera con el color del servicio y, a la derecha, su nombre en grande
        using (var relleno = Relleno(navy)) c.DrawRect(0, 0, w, cabAlto, relleno);

        var servicio = d.Servicio.ToUpperInvariant();
        using var fServicio = Fuente("Segoe UI", true, 0);
        fServicio.Size = Ajustar(servicio, fServicio, cabAlto * 0.42f, w * 0.45f);
        using (var p = Relleno(blancoNegro ? SKColors.White : Gold))
            c.DrawText(servicio, w - pad, Centro(cabAlto, fServicio), SKTextAlign.Right, fServicio, p);

        // El nombre de la empresa ocupa el hueco que queda a la izquierda, recortado si no cabe
        var empresa = d.NombreEmpresa.ToUpperInvariant();
        // This is the space left of the service name, after the pads on both edges and between the
        // two texts.
        var hueco = w - pad * 3 - fServicio.MeasureText(servicio, null);
        using var fEmpresa = Fuente("Segoe UI", true, 0);
        // The name is never smaller than 28% of the header. If it still doesn't fit at that size,
        // Recortar shortens it.
        fEmpresa.Size = Math.Max(Ajustar(empresa, fEmpresa, cabAlto * 0.42f, hueco), cabAlto * 0.28f);
        using (var p = Relleno(SKColors.White))
            c.DrawText(Recortar(empresa, fEmpresa, hueco), pad, Centro(cabAlto, fEmpresa), SKTextAlign.Left, fEmpresa, p);

        if (!blancoNegro)
            using (var p = Relleno(Gold)) c.DrawRect(0, cabAlto, w, h * 0.018f, p);

        var x = pad;
        var ancho = w - pad * 2;
        var y = cabAlto + pad * 0.9f;
        var inferior = h - pad * 0.8f;
        // Every size and gap below is a fraction of this height, so the layout scales the same way
        // in all three formats.
        var restante = inferior - y;          // para repartir con holgura, sin pasarse de la tarjeta

        if (!string.IsNullOrWhiteSpace(d.Cliente))
        {
            using var f = Fuente("Segoe UI", false, restante * 0.095f);
            using var p = Relleno(muted);
            // Ascent is negative, so subtracting it moves y down from the top of the line to the
            // baseline. Descent then moves it to the bottom of the line.
            y += -f.Metrics.Ascent;
            c.DrawText(Recortar(d.Cliente, f, ancho), x, y, SKTextAlign.Left, f, p);
            y += f.Metrics.Descent + restante * 0.04f;
        }

        // Usuario
        using var fEtiqueta = Fuente("Segoe UI", true, restante * 0.075f);
        using (var p = Relleno(muted))
        {
            y += -fEtiqueta.Metrics.Ascent;
            c.DrawText("USUARIO", x, y, SKTextAlign.Left, fEtiqueta, p);
            y += fEtiqueta.Metrics.Descent + restante * 0.01f;

            using var fValor = Fuente("Segoe UI", true, 0);
            fValor.Size = Math.Max(Ajustar(d.Usuario, fValor, restante * 0.15f, ancho), restante * 0.09f);
            var usuario = PartirUsuario(d.Usuario, fValor, ancho);
            // At most two rows are drawn. Everything after the first row is joined and trimmed to
            // fit the width.
            if (usuario.Count > 2)          // largo y raro: dos renglones y el resto recortado
                usuario = [usuario[0], Recortar(string.Concat(usuario.Skip(1)), fValor, ancho)];

            using (var pValor = Relleno(text))
                foreach (var linea in usuario)
                {
                    y += -fValor.Metrics.Ascent;
                    c.DrawText(linea, x, y, SKTextAlign.Left, fValor, pValor);
                    y += fValor.Metrics.Descent;
                }

            // Contraseña: en una pastilla con el color del servicio a la izquierda. Si cabe, en una sola
            // línea; si es más larga, se parte en renglones de pocas letras para que se lea de un vistazo
            y += restante * 0.05f;
            y += -fEtiqueta.Metrics.Ascent;
            c.DrawText("CONTRASEÑA", x, y, SKTextAlign.Left, fEtiqueta, p);
            y += fEtiqueta.Metrics.Descent + restante * 0.015f;

            var alturaPad = restante * 0.045f;
            var anchoBarra = restante * 0.03f;
            var anchoTexto = ancho - anchoBarra - 2 * alturaPad;
            using var fClave = Fuente("Consolas", true, 0);
            fClave.Size = Ajustar(d.Contrasena, fClave, restante * 0.2f, anchoTexto);

            List<string> clave;
            // The password stays on one line only if it fits at 11% or more of the body height.
            // Otherwise it is drawn at exactly that size and split into rows.
            if (fClave.Size >= restante * 0.11f)
            {
                clave = [d.Contrasena];
            }
            else
            {
                fClave.Size = restante * 0.11f;
                var maximo = PartirPorLetras(d.Contrasena, fClave, anchoTexto).Count;
                // The variable holds letters per row, not a row count: the letters are spread
                // evenly over the rows that measuring produced. For example, 20 letters that
                // measure into 3 rows give 7 per row, so the rows are 7, 7 and 6, and the last one
                // is never left with one or two letters. maximo is never 0, because
                // PartirPorLetras always returns at least one element.
                var renglones = (d.Contrasena.Length + maximo - 1) / maximo;   // por igual, que no queden uno solo
                clave = d.Contrasena.Chunk(renglones).Select(ch => new string(ch)).ToList();
            }

            var alturaRenglon = fClave.Metrics.Descent - fClave.Metrics.Ascent;
            var radio = fClave.Size * 0.12f;
            // The box height covers the rows, padding above and below, and a little extra for the
            // rounded corners.
            var altoPadClave = clave.Count * alturaRenglon + 2 * alturaPad + radio;
            var rect = SKRect.Create(x, y, ancho, altoPadClave);

            if (blancoNegro)                // sin color, se enmarca para que no quede vacía
                using (var borde = new SKPaint
                           { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = restante * 0.012f, IsAntialias = true })
                    c.DrawRoundRect(rect, restante * 0.04f, restante * 0.04f, borde);
            else
            {
                using (var rel = Relleno(Tinte)) c.DrawRoundRect(rect, restante * 0.04f, restante * 0.04f, rel);
                using (var barra = Relleno(d.ColorServicio)) c.DrawRect(x, y, anchoBarra, altoPadClave, barra);
            }

            var yClave = y + alturaPad;
            using (var pClave = Relleno(navy))
                foreach (var linea in clave)
                {
                    yClave += -fClave.Metrics.Ascent;
                    c.DrawText(linea, x + anchoBarra + alturaPad, yClave, SKTextAlign.Left, fClave, pClave);
                    yClave += fClave.Metrics.Descent;
                }
            y += altoPadClave + restante * 0.05f;
        }

        // Notas, si quedó lugar: a lo sumo dos renglones para no pasarse del borde
        if (!string.IsNullOrWhiteSpace(d.Notas))
        {
            using var fNota = Fuente("Segoe UI", false, restante * 0.08f);
            using var p = Relleno(muted);
            var altura = fNota.Metrics.Descent - fNota.Metrics.Ascent;
            // This is how many note lines still fit above the bottom margin, capped at 2. It can
            // be 0, and then nothing is drawn.
            var max = Math.Min(2, (int)((inferior - y) / altura));
            foreach (var linea in Lineas(d.Notas, fNota, ancho, max))
            {
                y += -fNota.Metrics.Ascent;
                c.DrawText(linea, x, y, SKTextAlign.Left, fNota, p);
                y += fNota.Metrics.Descent;
            }
        }
    }

    private static SKPaint Relleno(SKColor color) => new() { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };

    /// <summary>
    /// If the family isn't installed, the default typeface is used. Linear metrics keep measured
    /// widths proportional to the size, which the fitting calculations rely on.
    /// </summary>
    private static SKFont Fuente(string familia, bool negrita, float size) =>
        new(SKTypeface.FromFamilyName(familia, negrita ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default, size)
        {
            Subpixel = true,
            LinearMetrics = true,
            Edging = SKFontEdging.Antialias
        };

    /// <summary>
    /// This baseline puts the text's vertical middle at the middle of the header.
    /// </summary>
    private static float Centro(float alto, SKFont f) => alto / 2f - (f.Metrics.Descent + f.Metrics.Ascent) / 2f;

    private static float Ajustar(string texto, SKFont f, float max, float maxW)
    {
        f.Size = max;
        var ancho = f.MeasureText(texto);
        // An empty text measures 0 and keeps the maximum size, which avoids dividing by zero.
        // Otherwise the size scales with the width: max 10, maxW 50 and width 100 give 5.
        return ancho <= maxW || ancho == 0 ? max : max * maxW / ancho;
    }

    private static string Recortar(string texto, SKFont f, float maxW)
    {
        if (f.MeasureText(texto) <= maxW) return texto;
        var t = texto;
        while (t.Length > 0 && f.MeasureText(t + "…") > maxW) t = t[..^1];
        return t.TrimEnd() + "…";
    }

    /// La contraseña sin espacios ni guiones cabe a la fuerza en una sola línea, aunque sea larguísima (lo
    /// normal con las que genera Bitwarden). Por eso se parte en renglones de pocas letras, así se lee de
    /// un vistazo y no queda más estirada que la primera línea. Cada renglón se mide de verdad: partir por
    /// cantidad fija de letras deja renglones desparejos y algunos pasan del borde de la tarjeta
    private static List<string> PartirPorLetras(string texto, SKFont f, float maxW)
    {
        var renglones = new List<string>();
        var actual = string.Empty;
        foreach (var letra in texto)
        {
            if (actual.Length > 0 && f.MeasureText(actual + letra) > maxW)
            {
                renglones.Add(actual);
                actual = string.Empty;
            }
            actual += letra;
        }
        if (actual.Length > 0) renglones.Add(actual);
        // An empty input gives [""] instead of an empty list, so callers can read [0] and divide
        // by Count.
        return renglones.Count == 0 ? [string.Empty] : renglones;
    }

    /// El usuario casi siempre es un mail, y sin espacios: si se parte por letras, el renglón termina donde
    /// dé y queda sin sentido (cortado a media palabra). Primero se trata como una palabra, que parte por
    /// letras si hace falta, y acá se busca el corte más cercano a ese tope que sea en la arroba o en un
    /// punto, para que los renglones queden partidos por donde corresponde
    private static List<string> PartirUsuario(string texto, SKFont f, float maxW)
    {
        var renglones = new List<string>();
        var resto = texto;
        while (resto.Length > 0)
        {
            // Element [0] always exists, and its length is at least 1 when resto is not empty, so
            // the loop always moves forward.
            var tope = PartirPorLetras(resto, f, maxW)[0].Length;      // el mismo criterio que ya respeta el ancho
            if (tope < resto.Length)                                    // sobra más de un renglón: se corta en @ o punto
                for (var j = tope - 1; j >= Math.Max(1, tope / 2); j--)
                    if (resto[j] == '@' || ".-_".Contains(resto[j - 1])) { tope = j; break; }

            renglones.Add(resto[..tope]);
            resto = resto[tope..];
        }
        return renglones.Count == 0 ? [string.Empty] : renglones;
    }

    /// Parte el texto en renglones que entren a lo ancho, como mucho max. Lo que no entra se agrega al
    /// último renglón, recortado para que no se salga de la tarjeta
    private static List<string> Lineas(string texto, SKFont f, float maxW, int max)
    {
        var lineas = new List<string>();
        // With 0 lines allowed, an empty list is returned.
        if (max <= 0) return lineas;
        var actual = string.Empty;
        var palabras = texto.Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < palabras.Length; i++)
        {
            var prueba = actual.Length == 0 ? palabras[i] : actual + " " + palabras[i];
            // A single word wider than the line is still accepted. It is trimmed later, when it is
            // added to the list.
            if (f.MeasureText(prueba) <= maxW || actual.Length == 0)
            {
                actual = prueba;
                continue;
            }
            lineas.Add(actual);
            actual = palabras[i];
            if (lineas.Count == max)
            {
                // Once the limit is reached, the remaining words are joined to the last line,
                // which is trimmed with "…".
                lineas[max - 1] = Recortar(lineas[max - 1] + " " + string.Join(' ', palabras.Skip(i)), f, maxW);
                return lineas;
            }
        }
        if (actual.Length > 0) lineas.Add(Recortar(actual, f, maxW));
        return lineas;
    }
}

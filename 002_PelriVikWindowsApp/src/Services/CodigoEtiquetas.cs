using SkiaSharp;

namespace PelriVik.Windows.App.Services;

/// <summary>Un producto al que se le imprime etiqueta con su código.</summary>
/// <param name="Tipo">"ACCESORIO", …: de qué catálogo viene.</param>
/// <param name="CodigoOriginal">El código de barras del fabricante, si tiene.</param>
/// <param name="CodigoPelrivik">El código interno (FX-ACC-000001), si tiene.</param>
public sealed record ProductoEtiqueta(long Id, string Nombre, string Categoria, string Tipo,
    string? CodigoOriginal, string? CodigoPelrivik);

/// <summary>
/// Etiquetas con el código de un producto para pegarlas en él: QR o código de barras (Code 128),
/// en PNG suelto o en un PDF de hojas A4 con las etiquetas en rejilla para recortar.
/// </summary>
public static class CodigoEtiquetas
{
    /// <summary>Tamaño de la etiqueta al 100 %, en milímetros.</summary>
    private static (double Ancho, double Alto) Medida(bool esQr) => esQr ? (45, 55) : (70, 35);

    // A4 menos 10 mm de margen por lado.
    private const double HojaAnchoMm = 210, HojaAltoMm = 297, MargenMm = 10;

    private static float Pt(double mm) => (float)(mm * 72 / 25.4);

    /// <summary>Documentos\PelriVik\Etiquetas, creada si falta.</summary>
    public static string CarpetaEtiquetas()
    {
        var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelriVik", "Etiquetas");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>"Funda Samsung · A54": nombre y marca (si el nombre no la trae ya) y el modelo compatible.</summary>
    public static string DescripcionAccesorio(string? nombre, string? marca, string? modeloCompatible)
    {
        var texto = (nombre ?? string.Empty).Trim();
        var m = (marca ?? string.Empty).Trim();
        if (m.Length > 0 && !texto.Contains(m, StringComparison.OrdinalIgnoreCase))
            texto = (texto + " " + m).Trim();
        var modelo = (modeloCompatible ?? string.Empty).Trim();
        return modelo.Length > 0 ? texto + " · " + modelo : texto;
    }

    /// <summary>Cuántas etiquetas caben en una hoja A4 al tamaño dado (escala 1 = 100 %).</summary>
    public static (int Columnas, int Filas, int PorHoja) CalcularRejilla(double escala, bool esQr)
    {
        var (ancho, alto) = Medida(esQr);
        var columnas = Math.Max(1, (int)((HojaAnchoMm - 2 * MargenMm) / (ancho * escala)));
        var filas = Math.Max(1, (int)((HojaAltoMm - 2 * MargenMm) / (alto * escala)));
        return (columnas, filas, columnas * filas);
    }

    public static int Paginas(int total, double escala, bool esQr)
    {
        var porHoja = CalcularRejilla(escala, esQr).PorHoja;
        return (total + porHoja - 1) / porHoja;
    }

    /// <summary>
    /// El texto que lleva el código: el de la fuente elegida y, si el producto no lo tiene, el otro.
    /// Sin ninguno, un accesorio lleva su id en las dos formas que el escáner de Accesorios
    /// reconoce (PELRIVIK:ACC:id en QR, FA + 8 dígitos en barras).
    /// </summary>
    public static string Contenido(ProductoEtiqueta p, bool esQr, FuenteCodigo fuente)
    {
        var pelrivik = string.IsNullOrWhiteSpace(p.CodigoPelrivik) ? null : p.CodigoPelrivik.Trim();
        var original = string.IsNullOrWhiteSpace(p.CodigoOriginal) ? null : p.CodigoOriginal.Trim();
        var codigo = fuente == FuenteCodigo.Original ? original ?? pelrivik : pelrivik ?? original;
        if (codigo is not null) return codigo;
        if (p.Tipo != "ACCESORIO") return string.Empty;
        return esQr ? $"PELRIVIK:ACC:{p.Id}" : $"FA{p.Id:D8}";
    }

    /// <summary>Code 128 (juego B) sólo lleva ASCII imprimible; un código muy largo ya no se lee en la etiqueta.</summary>
    public static bool EsValidoParaBarras(string contenido, out string motivo)
    {
        if (string.IsNullOrEmpty(contenido)) motivo = "no tiene código para el código de barras.";
        else if (contenido.Any(ch => ch < 32 || ch > 126)) motivo = "el código lleva caracteres (acentos, ñ…) que el código de barras no admite; usa QR.";
        else if (contenido.Length > 40) motivo = "el código es demasiado largo para código de barras; usa QR.";
        else { motivo = string.Empty; return true; }
        return false;
    }

    /// <summary>PNG de una etiqueta: <paramref name="anchoPx"/> de ancho al 100 %, proporcional a la escala.</summary>
    public static byte[] EtiquetaPng(ProductoEtiqueta p, bool esQr, FuenteCodigo fuente, int anchoPx, double escala)
    {
        var contenido = Contenido(p, esQr, fuente);
        if (!esQr && !EsValidoParaBarras(contenido, out var motivo)) throw new InvalidOperationException(motivo);
        var (ancho, alto) = Medida(esQr);
        var factor = (float)(anchoPx * escala / Pt(ancho));
        using var bmp = new SKBitmap((int)Math.Round(Pt(ancho) * factor), (int)Math.Round(Pt(alto) * factor));
        using (var c = new SKCanvas(bmp))
        {
            c.Scale(factor);
            Dibujar(c, Pt(ancho), Pt(alto), p, contenido, esQr);
        }
        using var img = SKImage.FromBitmap(bmp);
        using var datos = img.Encode(SKEncodedImageFormat.Png, 100);
        return datos.ToArray();
    }

    /// <summary>PDF en hojas A4: las etiquetas en rejilla, cada una con su línea de corte.</summary>
    public static void Pdf(IReadOnlyList<ProductoEtiqueta> etiquetas, bool esQr, FuenteCodigo fuente, string ruta, double escala)
    {
        var (ancho, alto) = Medida(esQr);
        float w = Pt(ancho * escala), h = Pt(alto * escala);
        var (columnas, _, porHoja) = CalcularRejilla(escala, esQr);
        var contenidos = etiquetas.Distinct().ToDictionary(p => p, p => Contenido(p, esQr, fuente));

        using var fs = File.Create(ruta);
        using var doc = SKDocument.CreatePdf(fs);
        using var corte = new SKPaint { Color = SKColor.Parse("#BBBBBB"), Style = SKPaintStyle.Stroke, StrokeWidth = 0.4f,
            PathEffect = SKPathEffect.CreateDash([3f, 2f], 0) };
        for (var i = 0; i < etiquetas.Count; i += porHoja)
        {
            var hoja = doc.BeginPage(Pt(HojaAnchoMm), Pt(HojaAltoMm));
            for (var j = 0; j < porHoja && i + j < etiquetas.Count; j++)
            {
                float x = Pt(MargenMm) + j % columnas * w, y = Pt(MargenMm) + j / columnas * h;
                hoja.Save();
                hoja.Translate(x, y);
                // El dibujo es a tamaño 100 %: se escala a la celda.
                hoja.Scale((float)escala);
                Dibujar(hoja, Pt(ancho), Pt(alto), etiquetas[i + j], contenidos[etiquetas[i + j]], esQr);
                hoja.Restore();
                hoja.DrawRect(x, y, w, h, corte);
            }
            doc.EndPage();
        }
        doc.Close();
    }

    /// <summary>El código arriba, el nombre del producto y el texto del código debajo.</summary>
    private static void Dibujar(SKCanvas c, float w, float h, ProductoEtiqueta p, string contenido, bool esQr)
    {
        using (var blanco = EtiquetaEquipo.Relleno(SKColors.White)) c.DrawRect(0, 0, w, h, blanco);
        var pad = w * 0.06f;
        float yTexto;
        if (esQr)
        {
            var lado = Math.Min(w - 2 * pad, h * 0.68f);
            EtiquetaEquipo.DibujarQr(c, contenido, SKRect.Create((w - lado) / 2, pad, lado, lado), SKColors.Black);
            yTexto = pad + lado + pad * 0.6f;
        }
        else
        {
            var alto = h * 0.5f;
            DibujarBarras(c, contenido, SKRect.Create(pad, pad, w - 2 * pad, alto), SKColors.Black);
            yTexto = pad + alto + pad * 0.5f;
        }

        using var negro = EtiquetaEquipo.Relleno(SKColors.Black);
        using var fCodigo = EtiquetaEquipo.Fuente("Consolas", negrita: false, h * 0.075f);
        using var fNombre = EtiquetaEquipo.Fuente("Segoe UI", negrita: true, h * 0.085f);
        // El texto del código va primero bajo un código de barras (como lo imprime cualquier
        // etiqueta); en el QR lo largo (PELRIVIK:…) se deja sólo dentro del código.
        if (!esQr)
        {
            yTexto += -fCodigo.Metrics.Ascent;
            c.DrawText(contenido, w / 2, yTexto, SKTextAlign.Center, fCodigo, negro);
            yTexto += fCodigo.Metrics.Descent + pad * 0.3f;
        }
        foreach (var linea in EtiquetaEquipo.Lineas(p.Nombre, fNombre, w - 2 * pad, 2))
        {
            yTexto += -fNombre.Metrics.Ascent;
            if (yTexto > h - pad * 0.3f) break;
            c.DrawText(linea, w / 2, yTexto, SKTextAlign.Center, fNombre, negro);
            yTexto += fNombre.Metrics.Descent;
        }
    }

    private static void DibujarBarras(SKCanvas c, string contenido, SKRect caja, SKColor color)
    {
        var modulos = ModulosCode128(contenido);
        var celda = caja.Width / modulos.Count;
        using var pintura = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = false };
        for (var i = 0; i < modulos.Count;)
        {
            if (!modulos[i]) { i++; continue; }
            var inicio = i;
            while (i < modulos.Count && modulos[i]) i++;
            c.DrawRect(caja.Left + inicio * celda, caja.Top, (i - inicio) * celda, caja.Height, pintura);
        }
    }

    /// <summary>
    /// Módulos de un Code 128 (juego B) del texto, de izquierda a derecha (true = barra): inicio B,
    /// un símbolo por carácter, el dígito de control (módulo 103) y la parada. Sin zona de silencio.
    /// </summary>
    public static List<bool> ModulosCode128(string contenido)
    {
        const int InicioB = 104, Parada = 106;
        var valores = new List<int> { InicioB };
        valores.AddRange(contenido.Select(ch => ch - 32));
        var control = InicioB;
        for (var i = 1; i < valores.Count; i++) control += valores[i] * i;
        valores.Add(control % 103);
        valores.Add(Parada);

        var modulos = new List<bool>();
        foreach (var v in valores)
        {
            var barra = true;
            foreach (var ancho in Patrones[v])
            {
                for (var k = 0; k < ancho - '0'; k++) modulos.Add(barra);
                barra = !barra;
            }
        }
        return modulos;
    }

    /// <summary>Anchos barra/espacio de cada símbolo de Code 128 (0–105; 106 es la parada, con su barra final).</summary>
    private static readonly string[] Patrones =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];
}

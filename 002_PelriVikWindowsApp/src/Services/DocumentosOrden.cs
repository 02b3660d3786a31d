/*
 * Builds the PDFs for a repair order and a sale: a landscape reception note, plus a roll-width
 * service ticket, quote, sale receipt and shipping guide. The four roll documents go through
 * Generar. Generar picks the 58 or 80 mm paper profile and keeps it in a thread-static field for
 * the length of one build. Small helpers such as Fila, Centro, Seccion and Separador read that
 * field to scale fonts and image sizes. Each roll document is saved as a PDF in the folder from
 * ConfiguracionLocal.CarpetaDocumentos and rasterized at 203 dpi into a PNG beside it. The
 * reception note has its own fixed layout, palette and Inter font, and writes only the PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Resources;
using PelriVik.Core;
using PelriVik.Core.Models;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Genera, con QuestPDF, los documentos de una orden y de una venta: nota de recepción
/// (carta horizontal), comprobante de servicio, cotización, recibo de venta y guía de envío
/// para rollo térmico (58/80 mm). Cada documento se guarda como PDF y, salvo la nota de
/// recepción, también como imagen PNG de vista previa.
/// </summary>
public static class DocumentosOrden
{
    /// <summary>Cómo adaptar el documento al rollo de la impresora elegida (58 u 80 mm).</summary>
    private sealed record Papel(float Ancho, float Margen, float Escala, float MinFuente,
        float Logo, float Qr, float Icono, int QrPorFila, float FirmaAlto);

    // 58 mm: el área imprimible ronda los 48 mm; tipografía y marcas se achican.
    private static readonly Papel Papel58 = new(136f, 2.0f, 0.80f, 8.0f, 56f, 106f, 20f, 1, 90f);
    // 80 mm: área imprimible ≈ 72 mm, más ancha y legible.
    private static readonly Papel Papel80 = new(204f, 4.0f, 1.00f, 9.0f, 72f, 150f, 26f, 1, 130f);

    /// <summary>Resolución a la que se rasteriza la vista previa del ticket.</summary>
    public const int DpiTermica = 203;

    /// <summary>
    /// Paper profile of the roll document being built on the current thread. Generar sets it and
    /// restores the previous value afterwards. Outside a build it stays null, so P falls back to
    /// the 80 mm profile. Because it is thread-static, builds running on different threads never
    /// see each other's width.
    /// </summary>
    [ThreadStatic] private static Papel? _papel;
    /// <summary>
    /// Static field initializers run in textual order before the static constructor body, so this
    /// font registration happens before the constructor's license line. That is why RegistrarFuente
    /// sets the license itself.
    /// </summary>
    private static readonly string Fuente = RegistrarFuente();
    /// <summary>
    /// Every colour alias below equals this black value, so the roll documents print in a single
    /// ink whatever name a helper passes.
    /// </summary>
    private static readonly string Negro = "#000000";
    private static readonly string Oscuro = Negro;
    private static readonly string Gris = Negro;
    private static readonly string GrisClaro = Negro;

    /// <summary>Etiqueta legible de cada estado (la base de datos guarda el código).</summary>
    public static readonly IReadOnlyDictionary<string, string> EtiquetasEstado =
        new Dictionary<string, string>
        {
            ["RECIBIDO"] = "Recibido",
            ["DIAGNOSTICO"] = "Diagnóstico",
            ["REPARANDO"] = "Reparando",
            ["TERMINADO"] = "Terminado",
            ["ENTREGADO"] = "Entregado",
            ["SIN_REPARACION"] = "Sin reparación"
        };

    /// <summary>Nombre legible de cada red social.</summary>
    private static readonly IReadOnlyDictionary<string, string> NombresPlataforma =
        new Dictionary<string, string>
        {
            ["INSTAGRAM"] = "Instagram",
            ["FACEBOOK"] = "Facebook",
            ["TIKTOK"] = "TikTok",
            ["WHATSAPP"] = "WhatsApp",
            ["X"] = "X (Twitter)",
            ["YOUTUBE"] = "YouTube",
            ["OTRO"] = "Otro / Web"
        };

    /// <summary>
    /// Runs after all static field initializers, including both font registrations, so here it only
    /// repeats the license setting.
    /// </summary>
    static DocumentosOrden()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>Ruta de la vista previa (PNG) que acompaña a un PDF.</summary>
    public static string RutaImagen(string rutaPdf) => Path.ChangeExtension(rutaPdf, ".png");

    /// <summary>
    /// Current paper profile; a null field (no build in progress on this thread) means the 80 mm
    /// values.
    /// </summary>
    private static Papel P => _papel ?? Papel80;

    /// <summary>Ancho del rollo según la configuración del ticket (58 u 80 mm).</summary>
    private static Papel PapelDe(string? ticketAncho)
        => ticketAncho?.Trim().StartsWith("58", StringComparison.Ordinal) == true
            ? Papel58 : Papel80;

    /// <summary>
    /// Scales a nominal font size by the paper factor and never goes below the paper minimum. On 58
    /// mm, 12 becomes 9.6 and 10 becomes 8.0, while 9 would give 7.2 and is raised to 8. On 80 mm,
    /// sizes stay as given except that anything under 9 is raised to 9.
    /// </summary>
    private static float F(float tam) => Math.Max(P.MinFuente, tam * P.Escala);

    /// <summary>
    /// Registra la fuente de los tickets: Consolas, monoespaciada, así los montos quedan
    /// alineados. Si no está instalada se usa Lato.
    /// </summary>
    private static string RegistrarFuente()
    {
        // Called from a static field initializer, which runs before the static constructor, so the
        // license has to be set here before any font work.
        QuestPDF.Settings.License = LicenseType.Community;
        // Folder of installed system fonts; the two Consolas files are looked up there by file
        // name.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        bool cargada = false;
        // Consolas normal y negrita, desde la carpeta de fuentes del sistema.
        foreach (string nombre in new[] { "consola.ttf", "consolab.ttf" })
        {
            string ruta = Path.Combine(windows, nombre);
            // A missing file is skipped rather than failing. If only one of the two exists, the
            // family is still reported as loaded.
            if (!File.Exists(ruta)) continue;
            using FileStream fs = File.OpenRead(ruta);
            // The file stream is consumed by the registration and disposed by the using
            // declaration at the end of each loop pass.
            FontManager.RegisterFontFromStream(fs);
            cargada = true;
        }
        // Family name used by the default text style of every roll document; Lato is used when
        // neither file was found.
        return cargada ? "Consolas" : "Lato";
    }

    /// <summary>
    /// Prefixes the currency symbol and always prints two decimals with a dot, whatever the machine
    /// culture; for example 12.5 with "$" gives "$12.50".
    /// </summary>
    private static string Dinero(double valor, string sim)
        => sim + valor.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a stored timestamp, treating one without an offset as UTC, and returns it in local
    /// time. Null, empty or unparseable text gives null, which later prints as an empty date or
    /// causes the row to be dropped.
    /// </summary>
    private static DateTime? Fecha(string? iso)
        => DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)
            ? dt.ToLocalTime() : null;

    /// <summary>
    /// Builds the PDF path from a prefix and the order number, with hyphens turned into
    /// underscores; prefix ticket and order A-12 give ticket_A_12.pdf. Regenerating a document for
    /// the same order writes to the same file.
    /// </summary>
    private static string Archivo(string prefijo, string numeroOrden)
        => Path.Combine(ConfiguracionLocal.CarpetaDocumentos(),
                        $"{prefijo}_{numeroOrden.Replace("-", "_")}.pdf");

    // ------------------------------------------------------------------
    //  Helpers de formato
    // ------------------------------------------------------------------

    private static void Centro(ColumnDescriptor col, string texto, float tam, string color, bool negrita = false)
    {
        // Adds a centred single-span line, sized through F so it follows the current paper
        // profile.
        col.Item().AlignCenter().Text(t =>
        {
            TextSpanDescriptor sp = t.Span(texto).FontSize(F(tam)).FontColor(color);
            if (negrita) sp.Bold();
        });
    }

    private static void Separador(ColumnDescriptor col)
    {
        // Dashed rule (2 points drawn, 1.5 blank) with 3 points of space above and below, used
        // between sections.
        col.Item().PaddingVertical(3).LineHorizontal(0.6f)
            .LineColor(GrisClaro).LineDashPattern(new[] { 2f, 1.5f });
    }

    private static void Seccion(ColumnDescriptor col, string titulo)
    {
        // Centred section title, upper-cased per the current culture and framed by box-drawing
        // dashes; Cliente becomes ── CLIENTE ── at 11 points before scaling.
        col.Item().AlignCenter().PaddingTop(1).PaddingBottom(2)
            .Text("── " + titulo.ToUpper(CultureInfo.CurrentCulture) + " ──")
            .FontSize(F(11)).Bold().FontColor(Gris);
    }

    /// <summary>
    /// Fila clave–valor. La etiqueta va a la izquierda y el valor SE ALINEA A LA DERECHA,
    /// de forma que al repetirse varias filas los montos caen en la misma columna vertical.
    /// Si el valor es muy largo (>16 car.) ocupa el espacio restante de la fila.
    /// </summary>
    private static void Fila(ColumnDescriptor col, string etiqueta, string valor,
                             string colorValor = "#000000", bool negritaValor = true, float tam = 12)
    {
        // Each call adds one row with 1 point of vertical padding; consecutive calls stack in the
        // column in call order.
        col.Item().PaddingVertical(1).Row(row =>
        {
            // Which side is relative decides the wrapping. A short value sits in an auto-width
            // cell and the label takes the rest of the width. A value over 16 characters takes the
            // rest of the width and wraps, leaving the label at its natural width.
            bool apilar = valor.Length > 16; // valores muy largos: toman el ancho libre y se parten en líneas.
            TextBlockDescriptor et = (apilar ? row.AutoItem() : row.RelativeItem()).Text(etiqueta).FontSize(F(tam))
                .FontColor(tam >= 14 ? colorValor : Gris);
            // Sizes of 14 and above mark a total row: the label takes the value's colour and is
            // bolded too, as in the TOTAL lines.
            if (tam >= 14) et.Bold();
            (apilar ? row.RelativeItem() : row.AutoItem()).PaddingLeft(4).Text(t =>
            {
                // Right alignment inside the cell matters when the value wraps over several lines;
                // a short value already sits at the right edge.
                t.AlignRight();
                TextSpanDescriptor sp = t.Span(valor).FontSize(F(tam)).FontColor(colorValor);
                if (negritaValor) sp.Bold();
            });
        });
    }

    private static void Parrafo(ColumnDescriptor col, string texto, float tam = 12, string? color = null)
    {
        // Free text that wraps to the column width; the colour defaults to Oscuro when none is
        // given.
        col.Item().PaddingVertical(1).Text(texto)
            .FontSize(F(tam)).FontColor(color ?? Oscuro);
    }

    // ------------------------------------------------------------------
    //  Cabecera del negocio (común a los documentos de rollo)
    // ------------------------------------------------------------------

    private static void Encabezado(ColumnDescriptor col, DatosEmpresaDocumento empresa,
        string subtitulo, bool subtituloNegrita, params (string Texto, string Color)[] lineas)
    {
        // The logo and the 4-point gap after it appear only when the business has a logo. Its box
        // is P.Logo square: 56 points on 58 mm and 72 on 80 mm.
        if (empresa.LogoPng != null)
        {
            col.Item().AlignCenter().Width(P.Logo).Height(P.Logo).Image(empresa.LogoPng).FitArea();
            col.Item().Height(4);
        }
        // Business name in upper case at 17 points before scaling; the subtitle is one point
        // larger when it is bold.
        Centro(col, empresa.NombreEmpresa.ToUpper(CultureInfo.CurrentCulture), 17, Negro, true);
        Centro(col, subtitulo, subtituloNegrita ? 12 : 11, Gris, subtituloNegrita);
        // Optional extra centred lines, such as order number and date, printed in the order given;
        // with none, only the name and subtitle appear.
        foreach (var (texto, color) in lineas)
            Centro(col, texto, 11, color);
        // The header always ends with a separator, so the content begins below a dashed rule.
        Separador(col);
    }

    // ------------------------------------------------------------------
    //  Redes sociales (códigos QR y logotipos)
    // ------------------------------------------------------------------

    private static void RedesSociales(ColumnDescriptor col, DatosEmpresaDocumento empresa, string titulo)
    {
        // Keeps only networks marked for the ticket that have a full URL, sorted by their
        // configured order.
        var redes = empresa.RedesSociales
            .Where(r => r.IncluirQrEnTicket && !string.IsNullOrWhiteSpace(r.UrlCompleta))
            .OrderBy(r => r.Orden)
            .ToList();
        // With nothing to show, the whole block is skipped, including its title and closing
        // separator.
        if (redes.Count == 0) return;

        // The title is bold; the optional intro text is trimmed and printed under it.
        Centro(col, titulo, 11, Gris, true);
        if (!string.IsNullOrWhiteSpace(empresa.TextoIntroSocial))
            Centro(col, empresa.TextoIntroSocial.Trim(), 11, Gris);

        // Cada red: su código QR y, a su derecha, el logotipo de la red.
        foreach (RedSocialNegocio[] fila in redes.Chunk(P.QrPorFila))
        {
            // Each row holds P.QrPorFila networks. Both profiles set this to 1, so every network
            // gets its own centred row, with 8 points of spacing.
            col.Item().PaddingVertical(3).AlignCenter().Row(row =>
            {
                row.Spacing(8);
                foreach (RedSocialNegocio red in fila)
                {
                    row.AutoItem().Row(r =>
                    {
                        // The QR is generated from the network URL and drawn P.Qr square (106
                        // points on 58 mm, 150 on 80 mm), followed by a 4-point gap.
                        r.ConstantItem(P.Qr).Height(P.Qr).Image(ImagenHelper.QrPng(red.UrlCompleta)).FitArea();
                        r.ConstantItem(4);
                        // Platform icon from IconosMarca.SvgOWeb, drawn in black, vertically
                        // centred beside the QR at P.Icono size (20 or 26 points).
                        r.ConstantItem(P.Icono).AlignMiddle().Height(P.Icono)
                            .Svg(IconosMarca.SvgOWeb(red.Plataforma, Negro)).FitArea();
                    });
                }
            });
        }
        Separador(col);
    }

    /// <summary>
    /// Closing lines: the business thank-you text obtained from Gracias with the default phrase,
    /// then the business name in small print.
    /// </summary>
    private static void Pie(ColumnDescriptor col, DatosEmpresaDocumento empresa)
    {
        col.Item().Height(4);
        Centro(col, empresa.Gracias("¡Gracias por su preferencia!"), 12, Gris);
        Centro(col, empresa.NombreEmpresa, 10, GrisClaro);
    }

    /// <summary>
    /// Genera un documento de rollo (ancho según el papel configurado): guarda el PDF y su
    /// vista previa PNG, y devuelve la ruta del PDF.
    /// </summary>
    private static string Generar(string ruta, string? ticketAncho, Action<ColumnDescriptor> contenido)
    {
        // Keeps the previous profile so the finally block can restore it, even when a build is
        // nested or throws.
        Papel? anterior = _papel;
        // Picks the profile from the configured roll width. Text that starts with 58 after
        // trimming, such as "58mm", selects 58 mm; null, "80" or anything else selects 80 mm.
        _papel = PapelDe(ticketAncho);
        try
        {
            Document documento = Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    // Continuous size fixes the width to the roll and lets the page grow as tall
                    // as its content, so the ticket is one long page instead of being split.
                    page.ContinuousSize(P.Ancho, Unit.Point);
                    page.MarginHorizontal(P.Margen, Unit.Point);
                    page.MarginVertical(6, Unit.Point);
                    page.PageColor(Colors.White);
                    // Default style for every text the content adds. The 12 points pass through F
                    // here as well, giving 9.6 on 58 mm.
                    page.DefaultTextStyle(t => t.FontFamily(Fuente).FontSize(F(12)).FontColor(Oscuro));
                    page.Content().Column(contenido);
                });
            });

            // The PDF is written first. If writing it fails, no PNG is produced and the exception
            // still passes through the finally block.
            documento.GeneratePdf(ruta);
            // Rasterizes at the thermal DPI and keeps the first image, which for a continuous page
            // holds the whole ticket.
            byte[] png = documento.GenerateImages(new ImageGenerationSettings
            {
                ImageFormat = ImageFormat.Png,
                RasterDpi = DpiTermica
            }).First();
            // The preview goes beside the PDF with the same name and a .png extension, overwriting
            // any earlier preview.
            File.WriteAllBytes(RutaImagen(ruta), png);
        }
        finally
        {
            // After this, later work on the thread sees the previous profile again, normally null
            // and therefore 80 mm.
            _papel = anterior;
        }
        return ruta;
    }

    // ====================================================================
    //  NOTA DE RECEPCIÓN — tipografía Inter
    // ====================================================================

    private static string RegistrarInter()
    {
        // Any exception while loading or registering the embedded fonts falls back to Lato instead
        // of surfacing from the type's static initialization.
        try
        {
            // Registers the four weights one after another. A missing resource stops the loop and
            // returns Lato, but weights already registered stay registered.
            foreach (string estilo in new[] { "Regular", "Medium", "SemiBold", "Bold" })
            {
                StreamResourceInfo? recurso = System.Windows.Application.GetResourceStream(
                    new Uri($"pack://application:,,,/Assets/Fonts/Inter-{estilo}.ttf"));
                if (recurso == null) return "Lato";
                using Stream stream = recurso.Stream;
                FontManager.RegisterFontFromStream(stream);
            }
            // Reached only when all four resources were found and registered.
            return "Inter";
        }
        catch
        {
            return "Lato";
        }
    }

    /// <summary>Paleta de la nota de recepción: azul corporativo, acento dorado y tonos de apoyo.</summary>
    private const string NotaAzul = "#0F2A4A";
    /// <summary>
    /// Gold accent used for the thin rule under the header, the folio text and the left bars of the
    /// data boxes and warranty strip.
    /// </summary>
    private const string NotaDorado = "#C9A227";
    /// <summary>
    /// Light tint behind the fault and accessories boxes, the equipment icon, the photo slots and
    /// the warranty strip.
    /// </summary>
    private const string NotaTinte = "#EEF3F9";
    private const string NotaTinta = "#1A1A1A";
    /// <summary>
    /// Muted colour for labels, captions and small print.
    /// </summary>
    private const string NotaTenue = "#5B6675";
    /// <summary>
    /// Colour of the dotted row rules, box borders and tracking card frame.
    /// </summary>
    private const string NotaLinea = "#D5DCE5";
    /// <summary>
    /// Registered during type initialization, after Fuente, and used only as the note's default
    /// font family.
    /// </summary>
    private static readonly string FuenteNota = RegistrarInter();

    /// <summary>Barra de sección: franja azul con el título en blanco.</summary>
    private static void NotaBarra(IContainer contenedor, string titulo)
    {
        // Fixed 14-point rounded bar. The title is upper-cased, set in white at 7 points and cut
        // to one line with an ellipsis, so a long title never pushes the layout down.
        contenedor.Height(14).CornerRadius(3).Background(NotaAzul)
            .AlignCenter().AlignMiddle().Text(titulo.ToUpper(CultureInfo.CurrentCulture))
            .FontSize(7).Bold().FontColor(Colors.White).LetterSpacing(0.08f).ClampLines(1, "…");
    }

    /// <summary>Bloque de datos por renglones: etiqueta y valor en la misma línea, con un renglón punteado debajo.</summary>
    private static void NotaFilas(IContainer contenedor, string titulo,
        IReadOnlyList<(string Etiqueta, string Valor)> filas, int nFilas, string? iconoSvg = null)
    {
        // Layout: title bar, a 2-point gap, then the rows on the left and the optional icon on the
        // right.
        contenedor.Column(col =>
        {
            col.Item().Element(e => NotaBarra(e, titulo));
            col.Item().Height(2);
            col.Item().Row(fila =>
            {
                fila.RelativeItem().Column(lista =>
                {
                    // Always draws exactly nFilas rows. Short lists are padded with empty pairs
                    // and entries past nFilas are ignored, so two blocks side by side can be given
                    // the same height.
                    for (int i = 0; i < nFilas; i++)
                    {
                        (string etiqueta, string valor) = i < filas.Count ? filas[i] : (string.Empty, string.Empty);
                        // Each row is 14 points: a 13-point band with the text sitting on its
                        // bottom, then the dotted rule.
                        lista.Item().Height(14).Column(f =>
                        {
                            f.Item().Height(13).PaddingLeft(2).AlignBottom().PaddingBottom(2).Row(r =>
                            {
                                // Labels get a fixed 58-point column and values the rest; both are
                                // cut to one line with an ellipsis rather than wrapping.
                                r.ConstantItem(58).AlignBottom().Text(etiqueta).FontSize(7).FontColor(NotaTenue).ClampLines(1, "…"); // etiqueta corta, a tamaño de nota
                                r.RelativeItem().AlignBottom().Text(valor).FontSize(8.5f).Bold().FontColor(NotaTinta).ClampLines(1, "…");
                            });
                            f.Item().LineHorizontal(0.6f).LineColor(NotaLinea).LineDashPattern(new[] { 2f, 2f });
                        });
                    }
                });
                // Icono del tipo de equipo.
                if (iconoSvg != null)
                    fila.ConstantItem(32).PaddingTop(2).PaddingLeft(6)
                        .Height(26).Background(NotaTinte).CornerRadius(5).Padding(3).Svg(iconoSvg).FitArea();
            });
        });
    }

    /// <summary>Bloque con un texto corrido (p. ej. la falla) en caja de acento.</summary>
    private static void NotaTexto(IContainer contenedor, string titulo, string texto)
    {
        // Title bar above a fixed 50-point tinted text box.
        contenedor.Column(col =>
        {
            col.Item().Element(e => NotaBarra(e, titulo));
            // Line breaks become spaces and the text is cut to four lines, so the box keeps its
            // height however long the text is.
            col.Item().Height(50).Background(NotaTinte).PaddingHorizontal(6).PaddingVertical(4)
                .Text(texto.Replace("\n", " ")).FontSize(8).FontColor(NotaTinta).LineHeight(1.25f).ClampLines(4, "…");
        });
    }

    /// <summary>
    /// Nota de recepción en una sola página horizontal (8.5 × 5.5 pulgadas):
    ///
    ///   IZQ: [Cliente + Equipo] · [Falla + Accesorios] · [Garantía, cotización y entrega
    ///        estimada, si existen] · [fotos del equipo].
    ///   DER: código de seguimiento (con QR si hay enlace) y, debajo, hasta tres redes
    ///        sociales con su QR, la frase de invitación y el logotipo de cada plataforma.
    ///   Abajo: política de garantía (si se incluye en la nota) y las firmas.
    /// Solo se guarda el PDF.
    /// </summary>
    public static string NotaRecepcion(Dispositivo d, Cliente c, string tipoBloqueo,
        IReadOnlyList<byte[]> fotosPng, byte[]? firmaPng, DatosEmpresaDocumento empresa,
        string codigoSeguimiento, string? enlaceSeguimiento)
    {
        // Same naming rule as the roll documents, using the nota_recepcion prefix.
        string ruta = Archivo("nota_recepcion", d.NumeroOrden);
        DateTime? fechaRecepcion = Fecha(d.FechaIngreso);
        // Maps the lock code to its printed form. NINGUNO yields null, so no Bloqueo row is added.
        // The two known codes get Spanish labels, and any other code is printed as it arrives.
        string? bloqueo = tipoBloqueo switch
        {
            "NINGUNO" => null,
            "CONTRASENA" => "Contraseña",
            "PATRON" => "Patrón",
            _ => tipoBloqueo
        };
        // The name is always listed; the phone row only when the phone has text.
        var filasCliente = new List<(string, string)> { ("Nombre", c.Nombre) };
        if (!string.IsNullOrWhiteSpace(c.Telefono)) filasCliente.Add(("Teléfono", c.Telefono));
        var filasEquipo = new List<(string, string)>();
        if (!string.IsNullOrWhiteSpace(d.Tipo)) filasEquipo.Add(("Tipo", TiposEquipo.Etiqueta(d.Tipo)));
        // Testing the concatenation keeps the row when either part is present. The trim drops the
        // joining space when one side is empty, so a brand alone prints as just the brand.
        if (!string.IsNullOrWhiteSpace(d.Marca + d.Modelo)) filasEquipo.Add(("Marca/Modelo", (d.Marca + " " + d.Modelo).Trim()));
        if (!string.IsNullOrWhiteSpace(d.ImeiSerie)) filasEquipo.Add(("IMEI/Serie", d.ImeiSerie));
        if (bloqueo != null) filasEquipo.Add(("Bloqueo", bloqueo));
        // Both blocks get the row count of the longer list, never fewer than 2. For example, name
        // plus phone against type, model, serial and lock gives 4 rows each, so the Cliente and
        // Equipo blocks line up.
        int nFilas = Math.Max(2, Math.Max(filasCliente.Count, filasEquipo.Count));
        // Símbolo del tipo de equipo, pintado en azul corporativo.
        string iconoEquipo = TiposEquipo.Svg(d.Tipo, NotaAzul);

        // The stored list is semicolon-separated and prints comma-separated, so a;b becomes "a,
        // b". An empty list prints Ninguno.
        string accesorios = string.IsNullOrWhiteSpace(d.ListaAccesorios)
            ? "Ninguno" : d.ListaAccesorios.Replace(";", ", ").Trim();
        // Datos comerciales que solo aparecen cuando están registrados.
        var datos = new List<(string, string)>();
        // Each optional entry becomes one box in a shared row, so with all three present each box
        // takes a third of the width.
        if (d.DiasGarantia > 0) datos.Add(("Garantía", $"{d.DiasGarantia} días de garantía"));
        if (!string.IsNullOrWhiteSpace(d.CotizacionAproximada)) datos.Add(("Cotización aproximada", d.CotizacionAproximada));
        // The estimated delivery date appears only when the stored text parses; the pattern match
        // skips it otherwise.
        if (Fecha(d.FechaEstimadaEntrega) is DateTime estEntrega) datos.Add(("Entrega estimada", estEntrega.ToString("dd/MM/yyyy")));
        // Hasta TRES redes sociales con su código QR.
        var redesQr = empresa.RedesSociales
            .Where(r => r.IncluirQrEnTicket && !string.IsNullOrWhiteSpace(r.UrlCompleta))
            .OrderBy(r => r.Orden).Take(3).ToList();
        // Invitation phrase printed under every social QR on the note; it defaults to Síguenos en.
        string frase = string.IsNullOrWhiteSpace(empresa.TextoIntroSocial) ? "Síguenos en" : empresa.TextoIntroSocial.Trim();

        Document documento = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(612, 396, Unit.Point); // carta horizontal exacto (8.5 × 5.5 pulgadas)
                // Zero margin lets the blue bands reach the paper edges; the blocks below add
                // their own 20-point horizontal padding instead.
                page.Margin(0, Unit.Point);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(t => t.FontFamily(FuenteNota).FontSize(8).FontColor(NotaTinta));

                // Franja corporativa en el borde inferior con el agradecimiento.
                page.Footer().Height(12).Background(NotaAzul).AlignCenter().AlignMiddle()
                    .Text(empresa.Gracias("¡Gracias por su preferencia!"))
                    .FontSize(6.5f).FontColor(Colors.White).Bold().LetterSpacing(0.06f).ClampLines(1, "…");

                page.Content().Column(col =>
                {
                    // Franja delgada en el borde superior.
                    col.Item().Height(6).Background(NotaAzul);
                    // Encabezado: logo, nombre del negocio y fecha de recepción; a la derecha,
                    // el título y el folio sobre fondo azul.
                    col.Item().Height(48).Row(row =>
                    {
                        row.RelativeItem().PaddingLeft(20).PaddingTop(6).Row(r =>
                        {
                            if (empresa.LogoPng != null)
                            {
                                r.ConstantItem(38).Height(38).Image(empresa.LogoPng).FitArea();
                                r.ConstantItem(8);
                            }
                            r.RelativeItem().PaddingRight(12).AlignMiddle().Column(t =>
                            {
                                t.Item().Text(empresa.NombreEmpresa)
                                    .FontSize(14).Bold().FontColor(NotaAzul).ClampLines(1, "…");
                                // A null reception date leaves the text after the colon empty,
                                // because a null interpolated value formats as nothing.
                                t.Item().PaddingTop(2).Text($"Fecha de recepción: {fechaRecepcion:dd/MM/yyyy HH:mm}")
                                    .FontSize(7.5f).FontColor(NotaTenue);
                            });
                        });
                        row.ConstantItem(272).PaddingTop(6).PaddingBottom(2)
                            .CornerRadiusTopLeft(14).CornerRadiusBottomLeft(14).Background(NotaAzul)
                            .PaddingLeft(16).AlignMiddle()
                            .Column(t =>
                            {
                                // Una sola línea bien visible; el folio baja a su propia línea.
                                t.Item().Text("NOTA DE RECEPCIÓN").FontSize(16).Bold().FontColor(Colors.White)
                                    .LetterSpacing(0.04f).ClampLines(1, "…");
                                t.Item().Text("Folio: " + d.NumeroOrden).FontSize(9).Bold().FontColor(NotaDorado);
                            });
                    });

                    // Body layout: the left column takes the width left after the fixed 150-point
                    // right column and 12 points of spacing.
                    col.Item().Height(2).Background(NotaDorado);
                    // CUERPO: columna izquierda (datos, falla, accesorios y fotos) y columna
                    // derecha (seguimiento y redes sociales).
                    col.Item().Height(240).PaddingHorizontal(20).PaddingTop(8).Row(row =>
                    {
                        row.Spacing(12);

                        row.RelativeItem().Column(izq =>
                        {
                            izq.Item().Row(r =>
                            {
                                r.Spacing(10);
                                r.RelativeItem().Element(e => NotaFilas(e, "Cliente", filasCliente, nFilas));
                                // Only the equipment block carries the icon, so its rows are
                                // narrower than the client's by the 32-point icon column.
                                r.RelativeItem().Element(e => NotaFilas(e, "Equipo", filasEquipo, nFilas, iconoEquipo));
                            });
                            izq.Item().Height(8);
                            izq.Item().Row(r =>
                            {
                                r.Spacing(10);
                                // Fault and accessories share the row 6 to 4, so the fault text
                                // gets 60 percent of the width.
                                r.RelativeItem(6).Element(e => NotaTexto(e, "Falla", d.FallaReportada));
                                r.RelativeItem(4).Element(e => NotaTexto(e, "Accesorios entregados", accesorios));
                            });

                            // The whole row and the gap before it are omitted when no warranty,
                            // estimate or delivery date is registered.
                            if (datos.Count > 0)
                            {
                                izq.Item().Height(8);
                                izq.Item().Row(r =>
                                {
                                    r.Spacing(8);
                                    foreach (var (etiqueta, valor) in datos)
                                    {
                                        // Each box is 30 points high with a thin border, a gold
                                        // bar on the left, and the label above the value, both cut
                                        // to one line.
                                        r.RelativeItem().Height(30).CornerRadius(4).Border(0.8f)
                                            .BorderColor(NotaLinea).Row(caja =>
                                            {
                                                caja.ConstantItem(2.5f).PaddingVertical(3).Background(NotaDorado);
                                                caja.RelativeItem().AlignMiddle()
                                                    .PaddingLeft(6).PaddingRight(6).Column(t =>
                                                    {
                                                        // Etiqueta pequeña arriba y valor debajo.
                                                        t.Item().Text(etiqueta.ToUpper(CultureInfo.CurrentCulture)).FontSize(6.5f).Bold()
                                                            .FontColor(NotaTenue).LetterSpacing(0.06f).ClampLines(1, "…");
                                                        t.Item().Text(valor).FontSize(9.5f).Bold()
                                                            .FontColor(NotaAzul).ClampLines(1, "…");
                                                    });
                                            });
                                    }
                                });
                            }

                            // Hasta tres fotos del equipo.
                            if (fotosPng.Count > 0)
                            {
                                izq.Item().Height(8);
                                // 40-point strip with a caption and at most three 54-point photo
                                // slots; extra photos are ignored, and each image is fitted inside
                                // its slot on the tint.
                                izq.Item().Height(40).Row(r =>
                                {
                                    r.ConstantItem(62).AlignMiddle().Text("FOTOS DEL EQUIPO").FontSize(6.5f).Bold()
                                        .FontColor(NotaTenue).LetterSpacing(0.06f);
                                    r.ConstantItem(6);
                                    foreach (byte[] foto in fotosPng.Take(3))
                                    {
                                        r.ConstantItem(54).Background(NotaTinte)
                                            .AlignCenter().AlignMiddle()
                                            .Image(foto).FitArea();
                                        r.ConstantItem(6);
                                    }
                                });
                            }
                        });

                        // Fixed 150-point right column: tracking card first, then the social QR
                        // codes.
                        row.ConstantItem(150).Column(der =>
                        {
                            // The tracking card, with the 8-point gap after it, appears only when
                            // a code is given. The QR and the printed link additionally require
                            // the link.
                            if (!string.IsNullOrWhiteSpace(codigoSeguimiento))
                            {
                                der.Item().Border(0.8f).BorderColor(NotaLinea).CornerRadius(4).Column(card =>
                                {
                                    // Recuadro con marco fino, barra de título, QR y código.
                                    card.Item().Element(e => NotaBarra(e, "Código de seguimiento"));
                                    if (!string.IsNullOrWhiteSpace(enlaceSeguimiento))
                                        card.Item().PaddingTop(3).AlignCenter().Width(70).Height(70)
                                            .Image(ImagenHelper.QrPng(enlaceSeguimiento)).FitArea();
                                    card.Item().PaddingTop(3).AlignCenter().Text(codigoSeguimiento)
                                        .FontSize(12).Bold().FontColor(NotaAzul).LetterSpacing(0.08f);
                                    card.Item().PaddingHorizontal(6).PaddingTop(1)
                                        .Text("Consulta el estado de tu equipo con este código")
                                        .FontSize(6).FontColor(NotaTenue).AlignCenter().ClampLines(2, "…");
                                    if (!string.IsNullOrWhiteSpace(enlaceSeguimiento))
                                        card.Item().PaddingHorizontal(6).PaddingTop(1)
                                            .Text(enlaceSeguimiento)
                                            .FontSize(5.5f).FontColor(NotaAzul).AlignCenter().ClampLines(2, "…");
                                    card.Item().Height(5);
                                });
                                der.Item().Height(8);
                            }
                            // Cada red: su QR, la frase de invitación y el logotipo de la
                            // plataforma; si no hay logotipo, el texto personalizado o "Web".
                            if (redesQr.Count > 0)
                            {
                                der.Item().AlignCenter().Row(r =>
                                {
                                    r.Spacing(8);
                                    // At most three 44-point QR columns with 8-point spacing take
                                    // 148 points, which fits the 150-point column.
                                    foreach (RedSocialNegocio red in redesQr)
                                    {
                                        r.ConstantItem(44).Column(c2 =>
                                        {
                                            c2.Item().Width(44).Height(44).Image(ImagenHelper.QrPng(red.UrlCompleta)).FitArea();
                                            c2.Item().PaddingTop(1).Text(frase).FontSize(5.5f).Bold()
                                                .FontColor(NotaTenue).AlignCenter().ClampLines(2, "…");
                                            // Brand mark in the platform's own colour, 9 points
                                            // square. When IconosMarca returns null, the network's
                                            // custom text, or Web, is printed instead.
                                            string? marca = IconosMarca.Svg(red.Plataforma, IconosMarca.Color(red.Plataforma));
                                            if (marca != null)
                                                c2.Item().PaddingTop(2).AlignCenter()
                                                    .Width(9).Height(9)
                                                    .Svg(marca).FitArea();
                                            else
                                                c2.Item().PaddingTop(1)
                                                    .Text(string.IsNullOrWhiteSpace(red.TextoPersonalizado) ? "Web" : red.TextoPersonalizado)
                                                    .FontSize(5.5f).FontColor(NotaAzul).AlignCenter().ClampLines(1, "…");
                                        });
                                    }
                                });
                            }
                        });
                    });

                    // Política de garantía, si el negocio la incluye en la nota.
                    string garantiaNota = empresa.GarantiaEnNota ? empresa.PoliticaGarantia : string.Empty;
                    // Warranty strip only when the business chooses to show the policy on the note
                    // and the policy has text. Line breaks become spaces and the text is cut to
                    // three lines.
                    if (!string.IsNullOrWhiteSpace(garantiaNota))
                    {
                        col.Item().Height(30).PaddingHorizontal(20).PaddingVertical(2)
                            .CornerRadius(3).Background(NotaTinte).Row(row =>
                        {
                            row.ConstantItem(2.5f).PaddingVertical(3).Background(NotaDorado);
                            row.RelativeItem().PaddingVertical(3).PaddingHorizontal(6).Text(t =>
                            {
                                t.ClampLines(3, "…");
                                t.Span("POLÍTICA DE GARANTÍA  ").FontSize(6).Bold().LetterSpacing(0.04f).FontColor(NotaAzul);
                                t.Span(garantiaNota.Trim().ReplaceLineEndings(" ")).FontSize(5.8f).FontColor(NotaTenue);
                            });
                        });
                    }

                    // Signature height trades off with the 30-point warranty strip so the content
                    // height stays fixed: 6 + 48 + 2 + 240 + 30 + 56 = 382 with it, and 6 + 48 + 2
                    // + 240 + 86 = 382 without. Adding the 12-point footer uses 394 of the 396
                    // points.
                    int altoFirmas = string.IsNullOrWhiteSpace(garantiaNota) ? 86 : 56;
                    col.Item().Height(altoFirmas).PaddingHorizontal(20).Row(row =>
                    {
                        row.Spacing(12);
                        row.RelativeItem().Column(f =>
                        {
                            // The signature box is the row height minus 26 points reserved for the
                            // line and captions, so 60 or 30 points high; it is centred and 200
                            // wide.
                            IContainer areaFirma = f.Item().Height(altoFirmas - 26).AlignCenter().AlignBottom().Width(200);
                            // Without a captured signature, the box stays empty for a handwritten
                            // one.
                            if (firmaPng != null) areaFirma.Image(firmaPng).FitArea();
                            f.Item().PaddingHorizontal(26).LineHorizontal(0.7f).LineColor(NotaTenue);
                            f.Item().PaddingTop(2).AlignCenter().Text("Firma del cliente").FontSize(7.5f).Bold().FontColor(NotaAzul);
                            f.Item().AlignCenter().Text("Confirmo haber entregado mi equipo con los datos descritos.")
                                .FontSize(6f).FontColor(NotaTenue).ClampLines(1, "…");
                        });
                        row.RelativeItem().Column(f =>
                        {
                            // Empty spacer of the same height keeps the Recibió line level with
                            // the client's line.
                            f.Item().Height(altoFirmas - 26);
                            f.Item().PaddingHorizontal(26).LineHorizontal(0.7f).LineColor(NotaTenue);
                            f.Item().PaddingTop(2).AlignCenter().Text("Recibió").FontSize(7.5f).Bold().FontColor(NotaAzul);
                            f.Item().AlignCenter().Text(empresa.NombreEmpresa).FontSize(6f).FontColor(NotaTenue).ClampLines(1, "…");
                        });
                    });
                });
            });
        });

        // Unlike the roll documents, only the PDF is written; no PNG preview is produced.
        documento.GeneratePdf(ruta);
        return ruta;
    }

    // ====================================================================
    //  COMPROBANTE DE SERVICIO Y COTIZACIÓN — rollo térmico 58/80 mm
    // ====================================================================

    /// <summary>
    /// Comprobante de servicio de la orden: cliente, equipo, falla, piezas, cotización,
    /// impuestos, pagos, firma de entrega, garantía y redes sociales.
    /// </summary>
    public static string Ticket(Dispositivo d, Cliente c, IReadOnlyList<PiezaOrden> piezas,
                                byte[]? firmaPng, DatosEmpresaDocumento empresa,
                                bool cotizacionDesglosada = true)
    {
        // Currency symbol that Dinero prefixes to every amount on this ticket.
        string sim = TaxCalculator.SimboloMoneda(empresa.Moneda);
        // Parts total is price times quantity summed over all parts; 2 × 15.00 plus 1 × 20.00
        // gives 50.00. It is added to labour even when the ticket does not list the parts.
        double totalPiezas = piezas.Sum(p => p.PrecioVenta * p.Cantidad);
        // Tax is computed on labour plus parts; the TOTAL line and the pending balance both come
        // from this result.
        TaxCalculator.TaxResult tax = TaxCalculator.Calcular(d.CostoReparacion + totalPiezas,
            empresa.ImpuestoPorcentaje, empresa.PreciosIncluyenImpuesto);
        // Whether tax lines are printed at all depends on TaxCalculator.Activo for the configured
        // percentage.
        bool taxActivo = TaxCalculator.Activo(empresa.ImpuestoPorcentaje);
        // The tax label falls back to Impuesto when the business has no tax name configured.
        string etqImp = string.IsNullOrWhiteSpace(empresa.ImpuestoNombre) ? "Impuesto" : empresa.ImpuestoNombre;
        // Amounts of a cent or less count as absent, so the cash and change rows are hidden for
        // them.
        double? efectivo = d.EfectivoEntregado > 0.01 ? d.EfectivoEntregado : null;
        double? cambio = d.CambioEntregado > 0.01 ? d.CambioEntregado : null;
        // The delivery signature is printed only once the order is delivered and an image was
        // passed.
        bool tieneFirma = d.Estado == "ENTREGADO" && firmaPng != null;

        // The content is laid out inside Generar, which fixes the paper profile before this lambda
        // runs.
        return Generar(Archivo("ticket", d.NumeroOrden), empresa.TicketAncho, col =>
        {
            // Unknown state codes fall back to the raw code through GetValueOrDefault. The date
            // line is the printing time, not the order date.
            Encabezado(col, empresa, "Comprobante de Servicio", false,
                ($"Orden: {d.NumeroOrden}   {EtiquetasEstado.GetValueOrDefault(d.Estado, d.Estado)}", Gris),
                ($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}", GrisClaro));

            Seccion(col, "Cliente");
            Fila(col, "Nombre", c.Nombre);
            if (!string.IsNullOrWhiteSpace(c.Telefono)) Fila(col, "Teléfono", c.Telefono);
            if (!string.IsNullOrWhiteSpace(c.TelefonoAlterno)) Fila(col, "Tel. alterno", c.TelefonoAlterno);
            if (!string.IsNullOrWhiteSpace(c.Direccion))
                Fila(col, "Dirección", c.Direccion);
            Separador(col);

            Seccion(col, "Equipo");
            Fila(col, "Marca", d.Marca);
            Fila(col, "Modelo", d.Modelo);
            Fila(col, "Tipo", TiposEquipo.Etiqueta(d.Tipo));
            if (!string.IsNullOrWhiteSpace(d.ImeiSerie))
                Fila(col, "IMEI / Serie", d.ImeiSerie);
            // The fault report is always printed as a wrapping paragraph, since it may be long.
            col.Item().PaddingTop(3).Text("Falla:").FontColor(Gris);
            Parrafo(col, d.FallaReportada);
            if (!string.IsNullOrWhiteSpace(d.Observaciones))
            {
                Separador(col);
                // The section title changes for unrepaired orders, where the observations hold the
                // reason.
                Seccion(col, d.Estado == "SIN_REPARACION" ? "Motivo sin reparación" : "Observaciones");
                Parrafo(col, d.Observaciones);
            }

            Separador(col);
            // Piezas (solo con la cotización desglosada); los cargos van en letra normal y el TOTAL en negrita.
            if (piezas.Count > 0 & cotizacionDesglosada)
            {
                // Each part row shows name × quantity, Inv. for DEL_INVENTARIO or Comprada for any
                // other type, and its line total.
                Seccion(col, "Piezas");
                foreach (PiezaOrden p in piezas)
                {
                    string origen = p.TipoPieza == "DEL_INVENTARIO" ? "Inv." : "Comprada";
                    Fila(col, $"{p.Nombre} × {p.Cantidad} ({origen})", Dinero(p.PrecioVenta * p.Cantidad, sim));
                }
                Separador(col);
            }
            Seccion(col, "Cotización");
            if (cotizacionDesglosada)
            {
                // Labour is shown before the points discount by adding the discount back, so the
                // breakdown adds up. With CostoReparacion 80, DescuentoPuntos 20 and parts 50, it
                // prints 100 + 50 − 20 and taxes 130.
                Fila(col, "Mano de obra", Dinero(d.CostoReparacion + d.DescuentoPuntos, sim),
                     Negro, false);
                if (totalPiezas > 0)
                    Fila(col, "+ Piezas", Dinero(totalPiezas, sim), Negro, false);
            }
            // The points line shows the count without decimals and the discount as a negative
            // amount; it appears even when the breakdown is turned off.
            if (d.DescuentoPuntos > 0.01)
                Fila(col, $"Puntos canjeados ({d.PuntosCanjeados:0})", "-" + Dinero(d.DescuentoPuntos, sim),
                     Negro, false);
            if (taxActivo)
            {
                // With tax included, only the included amount is shown, under a note. Otherwise
                // the subtotal and the added tax are listed before TOTAL.
                if (empresa.PreciosIncluyenImpuesto)
                {
                    Centro(col, "Precios con IVA incluido", 10, Gris);
                    Fila(col, etqImp + " (incluido)", Dinero(tax.Impuesto, sim), Negro, false);
                }
                else
                {
                    Fila(col, "Subtotal", Dinero(tax.Subtotal, sim), Negro, false);
                    Fila(col, etqImp, "+" + Dinero(tax.Impuesto, sim), Negro, false);
                }
            }
            // Total row at 14 points, which Fila renders with a bold label in the value colour.
            Fila(col, "TOTAL", Dinero(tax.Total, sim), Negro, true, 14);
            if (d.Anticipo > 0.01) Fila(col, "Anticipo", Dinero(d.Anticipo, sim), Negro, false);
            if (efectivo != null)
            {
                Fila(col, "Efectivo recibido", Dinero(efectivo.Value, sim), Negro, false);
                if (cambio != null) Fila(col, "Cambio", Dinero(cambio.Value, sim));
            }
            // Delivered orders print the stored delivery debt. Otherwise the balance is total
            // minus advance minus cash, never below zero; 150 − 50 − 0 gives 100.
            double pendiente = d.Estado == "ENTREGADO"
                ? d.DeudaEntrega
                : Math.Max(0, tax.Total - d.Anticipo - (efectivo ?? 0));
            // Balances of a cent or less print TOTAL PAGADO instead.
            if (pendiente > 0.01)
                Fila(col, "Saldo pendiente", Dinero(pendiente, sim));
            else
                col.Item().PaddingTop(3).AlignCenter().Text("TOTAL PAGADO")
                    .FontSize(F(13)).FontColor(Negro).Bold();

            Separador(col);
            if (tieneFirma)
            {
                Seccion(col, "Firma de entrega");
                // Signature height follows the paper profile: 90 points on 58 mm and 130 on 80 mm.
                col.Item().PaddingVertical(2).Height(P.FirmaAlto).Image(firmaPng!).FitArea();
                Separador(col);
            }

            // Warranty policy only when the business enables it for tickets and the policy has
            // text.
            if (empresa.GarantiaEnTicket && !string.IsNullOrWhiteSpace(empresa.PoliticaGarantia))
            {
                Seccion(col, "Garantía");
                Parrafo(col, empresa.PoliticaGarantia, 11, Gris);
                Separador(col);
            }
            // Social QR block, skipped entirely when no network qualifies, followed by the closing
            // lines.
            RedesSociales(col, empresa, "─── SÍGUENOS EN ───");
            Pie(col, empresa);
        });
    }

    /// <summary>Cotización aproximada de la orden, con el mismo sistema de secciones del comprobante.</summary>
    public static string Cotizacion(Dispositivo d, Cliente c, double manoObra, double piezasEstimadas,
                                    DatosEmpresaDocumento empresa, bool cotizacionDesglosada = true)
    {
        string sim = TaxCalculator.SimboloMoneda(empresa.Moneda);
        // Same naming as the ticket with the cotizacion prefix, so each order has one quote file,
        // replaced on every regeneration.
        return Generar(Archivo("cotizacion", d.NumeroOrden), empresa.TicketAncho, col =>
        {
            Encabezado(col, empresa, "COTIZACIÓN APROXIMADA", false,
                ($"Orden: {d.NumeroOrden}", Gris),
                ($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}", GrisClaro));

            Seccion(col, "Cliente");
            Fila(col, "Nombre", c.Nombre);
            if (!string.IsNullOrWhiteSpace(c.Telefono)) Fila(col, "Teléfono", c.Telefono);
            if (!string.IsNullOrWhiteSpace(c.Direccion)) Fila(col, "Dirección", c.Direccion);
            Separador(col);

            Seccion(col, "Equipo");
            Fila(col, "Marca", d.Marca);
            Fila(col, "Modelo", d.Modelo);
            Fila(col, "Tipo", TiposEquipo.Etiqueta(d.Tipo));
            if (!string.IsNullOrWhiteSpace(d.ImeiSerie)) Fila(col, "IMEI / Serie", d.ImeiSerie);
            col.Item().PaddingTop(3).Text("Falla:").FontColor(Gris);
            Parrafo(col, d.FallaReportada);

            Separador(col);
            Seccion(col, "Cotización");
            // Without the breakdown, only the estimated total is shown.
            if (cotizacionDesglosada)
            {
                Fila(col, "Mano de obra", Dinero(manoObra, sim), Negro, false);
                if (piezasEstimadas > 0)
                    Fila(col, "Piezas (estimado)", Dinero(piezasEstimadas, sim), Negro, false);
            }
            // The estimated total is the plain sum of labour and parts, with no tax applied; 80 +
            // 45 gives 125.00.
            Fila(col, "TOTAL ESTIMADO", Dinero(manoObra + piezasEstimadas, sim), Negro, true, 14);
            Centro(col, "* Precio sujeto a cambios previo aviso", 10, GrisClaro);

            Separador(col);
            RedesSociales(col, empresa, "─── SÍGUENOS EN ───");
            Pie(col, empresa);
        });
    }

    // ====================================================================
    //  RECIBO DE VENTA (productos)
    // ====================================================================

    /// <summary>Partida que se muestra en el recibo (e informe) de venta.</summary>
    public sealed record ItemRecibo(string Nombre, int Cantidad, double PrecioUnitario)
    {
        /// <summary>
        /// Line amount; 3 × 2.50 gives 7.50. The receipt prints it beside the name, with the unit
        /// price underneath.
        /// </summary>
        public double Subtotal => Cantidad * PrecioUnitario;
    }

    /// <summary>Comprobante de venta de productos — mismo estilo que la cotización (PDF + imagen).</summary>
    public static string ReciboVenta(long ventaId, DateTime fechaVenta, string? clienteNombre,
                                     IReadOnlyList<ItemRecibo> items, double subtotal, double descuento,
                                     double impuestoMonto, double total, DatosEmpresaDocumento empresa,
                                     double? efectivoRecibido = null, double? cambio = null,
                                     bool aCredito = false)
    {
        // Totals arrive already computed; this method only formats them and does not recompute
        // them from the items.
        string sim = TaxCalculator.SimboloMoneda(empresa.Moneda);
        // Tax and discount count only above a cent, and together they decide whether the subtotal
        // block is printed.
        bool mostrarImpuesto = impuestoMonto > 0.01;
        bool hayDescuento = descuento > 0.01;
        // Named by sale id, so reprinting the same sale replaces its PDF and PNG.
        return Generar(Path.Combine(ConfiguracionLocal.CarpetaDocumentos(),
                                    $"recibo_venta_{ventaId}.pdf"), empresa.TicketAncho, col =>
        {
            // The header has only the business name and subtitle; folio, date and the optional
            // customer follow as rows.
            Encabezado(col, empresa, "Recibo de Venta", false);
            Fila(col, "Folio", $"#{ventaId}");
            Fila(col, "Fecha", fechaVenta.ToString("dd/MM/yyyy HH:mm"));
            if (!string.IsNullOrWhiteSpace(clienteNombre))
                Fila(col, "Cliente", clienteNombre);
            Separador(col);
            Seccion(col, "Productos");
            foreach (ItemRecibo item in items)
            {
                // Names longer than 40 characters are cut to the first 39 plus an ellipsis, 40
                // characters in all.
                string nombre = item.Nombre.Length > 40 ? item.Nombre[..39] + "…" : item.Nombre;
                col.Item().PaddingTop(2).Row(row =>
                {
                    row.RelativeItem().Text(nombre).FontSize(F(13)).FontColor(Oscuro);
                    row.AutoItem().PaddingLeft(4).AlignRight().Text(Dinero(item.Subtotal, sim))
                        .FontSize(F(13)).FontColor(Negro).Bold();
                });
                // Indented quantity × unit price line under each product.
                col.Item().Text($"  {item.Cantidad} × {Dinero(item.PrecioUnitario, sim)}")
                    .FontSize(F(11)).FontColor(Gris);
            }
            Separador(col);
            // The subtotal block is shown only when there is a discount or tax to explain;
            // otherwise TOTAL follows the products directly.
            if (hayDescuento || mostrarImpuesto)
            {
                Fila(col, "Subtotal", Dinero(subtotal, sim), Negro, false);
                if (hayDescuento)
                    Fila(col, "Descuento", "-" + Dinero(descuento, sim), Negro, false);
                if (mostrarImpuesto)
                {
                    if (empresa.PreciosIncluyenImpuesto)
                        Centro(col, "Precios con IVA incluido", 10, Gris);
                    string etqImp = string.IsNullOrWhiteSpace(empresa.ImpuestoNombre) ? "Impuesto" : empresa.ImpuestoNombre;
                    // The tax amount is printed with a plus sign in both modes; only the
                    // included-tax note distinguishes them.
                    Fila(col, etqImp, "+" + Dinero(impuestoMonto, sim), Negro, false);
                }
                Separador(col);
            }
            // The total is larger here than on the other documents, 17 points before scaling.
            Fila(col, "TOTAL", Dinero(total, sim), Negro, true, 17);
            if (efectivoRecibido.HasValue && efectivoRecibido.Value > 0.01)
            {
                Fila(col, "Efectivo recibido", Dinero(efectivoRecibido.Value, sim), Negro, false);
                // Change shows whenever a value is given, including zero, but only together with a
                // cash amount above a cent.
                if (cambio.HasValue)
                    Fila(col, "Cambio", Dinero(cambio.Value, sim));
            }
            // Credit sales add the payment form and an explanatory note under it.
            if (aCredito)
            {
                Fila(col, "Forma de pago", "A CRÉDITO");
                Centro(col, "Importe cargado a la cuenta del cliente", 10, Gris);
            }

            Separador(col);
            RedesSociales(col, empresa, "─── SÍGUENOS EN ───");
            col.Item().Height(4);
            Centro(col, empresa.Gracias("¡Gracias por su compra!"), 12, Gris);
            Centro(col, empresa.NombreEmpresa, 10, GrisClaro);
        });
    }

    // ====================================================================
    //  GUÍA DE ENVÍO (apartado enviado)
    // ====================================================================

    /// <summary>Guía para el transportista: la dirección y los datos del cliente.</summary>
    public static string GuiaEnvio(long apartadoId, DateTime fecha, string clienteNombre,
                                   string? clienteTelefono, string direccionEnvio, double monto,
                                   string nombreEmpresa, string moneda, string? ticketAncho = null)
    {
        // Takes the currency, business name and width directly instead of the business data, so
        // this document has no logo, social block or thank-you footer.
        string sim = TaxCalculator.SimboloMoneda(moneda);
        // Named by the layaway id; a null width selects the 80 mm profile.
        return Generar(Path.Combine(ConfiguracionLocal.CarpetaDocumentos(),
                                    $"guia_envio_{apartadoId}.pdf"), ticketAncho, col =>
        {
            // Encabezado mínimo: el nombre comercial y el título de la guía.
            Centro(col, nombreEmpresa.ToUpper(CultureInfo.CurrentCulture), 17, Negro, true);
            Centro(col, "GUÍA DE ENVÍO", 13, Gris, true);
            Separador(col);

            Fila(col, "Folio", $"#{apartadoId}");
            Fila(col, "Fecha", fecha.ToString("dd/MM/yyyy HH:mm"));
            // The amount is printed as a bold total row at 14 points.
            Fila(col, "Total", Dinero(monto, sim), Negro, true, 14);
            Separador(col);

            Centro(col, "── CLIENTE ──", 11, Gris, true);
            Fila(col, "Nombre", clienteNombre);
            if (!string.IsNullOrWhiteSpace(clienteTelefono)) Fila(col, "Teléfono", clienteTelefono);
            Separador(col);

            // Each non-blank address line becomes its own paragraph, trimmed so that a trailing
            // carriage return from Windows line endings is removed.
            Centro(col, "── ENVIAR A ──", 11, Gris, true);
            // La dirección puede traer varias líneas libres (se guarda con \n).
            foreach (string linea in direccionEnvio.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
                Parrafo(col, linea.Trim(), 13);

            Separador(col);
            Centro(col, "Verifica el paquete antes de entregar", 11, GrisClaro);
        });
    }

}

/*
 * Lays out a delivery note as a Letter-size PDF with QuestPDF, writes it to a timestamped file
 * under the user's temp folder and returns that path. Generar is the single entry point: it sets
 * the library license, declares header, body and footer inside one Document.Create call, then
 * renders with GeneratePdf. Line items come from r.LeerItems, totals and status from the Remision,
 * the payment rows from abonos, and the business block from EmpresaRemision, whose blank optional
 * fields are skipped. FechaLocal, Metodo and M format dates, payment methods and money for the
 * text cells, and are also visible outside the class.
 */
using PelriVik.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PelriVik.Windows.App.Services;

/// <summary>Nota de remisión en PDF, con los datos del
/// negocio (logo, dirección, teléfono…) configurados en el sistema.</summary>
public static class RemisionPdf
{
    /// <summary>
    /// Shared palette: Azul marks the folio and section titles, Gris secondary text, Linea rules
    /// and cell borders.
    /// </summary>
    private const string Azul = "#1E3A8A";
    private const string Gris = "#64748B";
    private const string Linea = "#E2E8F0";

    /// <summary>
    /// Returns the full path of the written file; nothing here deletes it, so the caller decides
    /// what happens to it afterwards.
    /// </summary>
    public static string Generar(Remision r, IReadOnlyList<RemisionAbono> abonos,
        EmpresaRemision empresa)
    {
        // QuestPDF needs a license type configured before it renders; setting it on every call
        // simply repeats the same value.
        QuestPDF.Settings.License = LicenseType.Community;

        string carpeta = Path.Combine(Path.GetTempPath(), "PelriVik", "Remisiones");
        // CreateDirectory does nothing when the folder already exists, so repeated calls are fine.
        Directory.CreateDirectory(carpeta);
        // The name is unique only to the second: two notes for the same folio generated within one
        // second get the same path and the later one overwrites the earlier.
        string ruta = Path.Combine(carpeta,
            $"Remision_{r.FolioTexto}_{DateTime.Now:yyyyMMddHHmmss}.pdf");

        // Items are read once here and reused by the table closure below.
        var items = r.LeerItems();

        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(36);
                page.DefaultTextStyle(t => t.FontSize(10).FontColor("#1A1A1A"));

                // ── Encabezado: logo + negocio | folio ───────────────────
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // A null or empty logo skips both the 70pt image slot and the 12pt gap, so
                        // the business name starts at the left margin.
                        if (empresa.LogoPng is { Length: > 0 } logo)
                        {
                            row.ConstantItem(70).Height(60).AlignMiddle()
                               .Image(logo).FitArea();
                            row.ConstantItem(12);
                        }
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(empresa.Nombre).FontSize(16).Bold()
                                .FontColor("#1E3A8A");
                            // The legal name is printed only when it adds something, i.e. it is
                            // non-blank and differs from the display name.
                            if (!string.IsNullOrWhiteSpace(empresa.RazonSocial)
                                && empresa.RazonSocial != empresa.Nombre)
                                c.Item().Text(empresa.RazonSocial).FontColor(Gris);
                            if (!string.IsNullOrWhiteSpace(empresa.Rfc))
                                c.Item().Text("RFC: " + empresa.Rfc).FontColor(Gris);
                            if (!string.IsNullOrWhiteSpace(empresa.Direccion))
                                c.Item().Text(empresa.Direccion).FontColor(Gris);
                            // Blank parts are dropped before joining: phone and mail give "phone
                            // ·  mail", one of them gives just that one, neither gives an empty
                            // string and no line.
                            var contacto = string.Join("  ·  ",
                                new[] { empresa.Telefono, empresa.Correo }
                                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (contacto.Length > 0)
                                c.Item().Text(contacto).FontColor(Gris);
                        });
                        row.ConstantItem(170).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text("NOTA DE REMISIÓN")
                                .FontSize(13).Bold();
                            c.Item().AlignRight().Text(r.FolioTexto)
                                .FontSize(18).Bold().FontColor(Azul);
                            c.Item().AlignRight().Text("Fecha: " + FechaLocal(r.Fecha))
                                .FontColor(Gris);
                            // FechaLocal returns an empty string for an unparseable date, in which
                            // case this line still prints "Vence: " with nothing after it.
                            if (!string.IsNullOrEmpty(r.Vence))
                                c.Item().AlignRight()
                                    .Text("Vence: " + FechaLocal(r.Vence))
                                    .FontColor(Gris);
                            // The status check is an exact, case-sensitive comparison with
                            // "CANCELADA".
                            if (r.Estado == "CANCELADA")
                                c.Item().AlignRight().Text("CANCELADA")
                                    .Bold().FontColor("#B91C1C");
                        });
                    });
                    col.Item().PaddingTop(8).PaddingBottom(10)
                       .LineHorizontal(1).LineColor(Linea);
                });

                // ── Cuerpo ───────────────────────────────────────────────
                page.Content().Column(col =>
                {
                    // Cliente
                    col.Item().Background("#F8FAFC").Border(0.5f)
                       .BorderColor(Linea).Padding(10).Column(c =>
                    {
                        c.Item().Text("CLIENTE").FontSize(8).Bold().FontColor(Gris);
                        // A blank client name prints a dash so the box never looks empty.
                        c.Item().Text(string.IsNullOrWhiteSpace(r.ClienteNombre)
                            ? "—" : r.ClienteNombre).FontSize(12).SemiBold();
                        if (!string.IsNullOrWhiteSpace(r.ClienteTelefono))
                            c.Item().Text("Tel. " + r.ClienteTelefono).FontColor(Gris);
                    });

                    // Productos
                    col.Item().PaddingTop(14).Table(t =>
                    {
                        // Quantity gets a fixed 55pt; the remaining width is shared 5 : 1.5 : 1.5,
                        // so the description takes 5/8 of it and price and amount 3/16 each.
                        t.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(55);
                            c.RelativeColumn(5);
                            c.RelativeColumn(1.5f);
                            c.RelativeColumn(1.5f);
                        });
                        t.Header(h =>
                        {
                            // Header cell helper; derecha right-aligns the labels over the two
                            // money columns so they line up with the values.
                            static void H(TableCellDescriptor h, string txt, bool derecha = false)
                            {
                                var cella = h.Cell().Background("#F1F5F9")
                                    .PaddingVertical(6).PaddingHorizontal(6);
                                (derecha ? cella.AlignRight() : cella)
                                    .Text(txt).FontSize(8).Bold().FontColor(Gris);
                            }
                            H(h, "CANT."); H(h, "DESCRIPCIÓN");
                            H(h, "PRECIO", true); H(h, "IMPORTE", true);
                        });
                        // Cells fill the table left to right, so adding exactly four cells per
                        // item keeps each item on one row under the four columns.
                        foreach (var it in items)
                        {
                            static IContainer Celda(IContainer c) =>
                                c.BorderBottom(0.5f).BorderColor(Linea)
                                 .PaddingVertical(6).PaddingHorizontal(6);
                            // The quantity uses the current culture's default number format,
                            // unlike the money cells, which go through M.
                            t.Cell().Element(Celda).Text(it.Cantidad.ToString());
                            t.Cell().Element(Celda).Text(it.Nombre);
                            t.Cell().Element(Celda).AlignRight().Text(M(it.Precio));
                            t.Cell().Element(Celda).AlignRight()
                                .Text(M(it.Importe)).SemiBold();
                        }
                    });

                    // Totales
                    col.Item().PaddingTop(10).AlignRight().Width(230)
                       .Column(c =>
                    {
                        // Writes one label/value line: label on the left, value right-aligned in
                        // 110pt; fuerte makes it bold and larger, and color, when given, replaces
                        // the default text color of the value.
                        static void Fila(ColumnDescriptor c, string etiqueta,
                                         string valor, bool fuerte = false,
                                         string? color = null)
                        {
                            c.Item().PaddingVertical(2).Row(row =>
                            {
                                row.RelativeItem().Text(etiqueta)
                                    .Bold()
                                    .FontColor(fuerte ? "#1A1A1A" : Gris);
                                var v = row.ConstantItem(110).AlignRight().Text(valor);
                                if (fuerte) v.Bold().FontSize(13);
                                if (color != null) v.FontColor(color);
                            });
                        }
                        Fila(c, "Subtotal", M(r.Subtotal));
                        // Amounts of 0.005 or less count as zero, so a tiny discount left by
                        // double rounding is hidden while 0.01 is shown.
                        if (r.Descuento > 0.005)
                            Fila(c, "Descuento", "−" + M(r.Descuento));
                        Fila(c, "Total", M(r.Total), fuerte: true);
                        // A cancelled note shows only subtotal, discount and total; paid amount
                        // and balance are omitted.
                        if (r.Estado != "CANCELADA")
                        {
                            if (r.Pagado > 0.005)
                                Fila(c, "Abonado", M(r.Pagado), color: "#15803D");
                            // Balance is red while more than 0.005 is owed and green at zero or
                            // below.
                            Fila(c, "Saldo", M(r.Saldo), fuerte: true,
                                color: r.Saldo > 0.005 ? "#B91C1C" : "#15803D");
                        }
                    });

                    // Abonos
                    if (abonos.Count > 0)
                    {
                        col.Item().PaddingTop(14)
                           .Text("Abonos").Bold().FontColor(Azul);
                        // Payments are listed in the order the caller passed them; no sorting
                        // happens here.
                        foreach (var a in abonos)
                            col.Item().PaddingVertical(1).Row(row =>
                            {
                                // Each line reads like "dd/MM/yyyy · Efectivo · note", with the
                                // note part dropped when blank.
                                row.RelativeItem()
                                   .Text(FechaLocal(a.Fecha) + " · " +
                                         Metodo(a.Metodo) +
                                         (string.IsNullOrWhiteSpace(a.Nota) ? ""
                                             : " · " + a.Nota))
                                   .FontColor(Gris);
                                row.ConstantItem(110).AlignRight().Text(M(a.Monto));
                            });
                    }

                    if (!string.IsNullOrWhiteSpace(r.Notas))
                    {
                        col.Item().PaddingTop(14).Text("Notas")
                           .Bold().FontColor(Azul);
                        col.Item().Text(r.Notas);
                    }

                    // Firma
                    col.Item().PaddingTop(50).Row(row =>
                    {
                        row.RelativeItem();
                        row.ConstantItem(260).Column(c =>
                        {
                            c.Item().LineHorizontal(0.8f)
                                    .LineColor("#1A1A1A");
                            c.Item().PaddingTop(4).AlignCenter()
                                    .Text("Recibí de conformidad").SemiBold();
                            c.Item().AlignCenter()
                                    .Text("Nombre y firma").FontColor(Gris)
                                    .FontSize(9);
                        });
                        row.RelativeItem();
                    });
                });

                // ── Pie ──────────────────────────────────────────────────
                page.Footer().Column(c =>
                {
                    c.Item().AlignCenter().Text(
                        "Este documento no es un comprobante fiscal.")
                        .FontSize(8).FontColor(Gris);
                    // Page number and total are filled in by QuestPDF during rendering, so the
                    // footer stays correct when the item list spans several pages.
                    c.Item().AlignCenter().Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(8).FontColor(Gris));
                        t.Span(r.FolioTexto + " · Página ");
                        t.CurrentPageNumber();
                        t.Span(" de ");
                        t.TotalPages();
                    });
                });
            });
        }).GeneratePdf(ruta);

        return ruta;
    }

    /// <summary>
    /// RoundtripKind keeps a "Z" or offset as a UTC or local kind so ToLocalTime converts
    /// correctly; a string without zone info is treated as UTC by ToLocalTime; null or unparseable
    /// input yields an empty string, and the "/" in the format becomes the current culture's date
    /// separator.
    /// </summary>
    public static string FechaLocal(string iso) =>
        DateTime.TryParse(iso, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToLocalTime().ToString("dd/MM/yyyy") : string.Empty;

    /// <summary>
    /// Known payment codes map to Spanish labels; any other code is shown unchanged.
    /// </summary>
    public static string Metodo(string metodo) => metodo switch
    {
        "CASH" => "Efectivo",
        "CARD" => "Tarjeta",
        "TRANSFER" => "Transferencia",
        _ => metodo
    };

    /// <summary>
    /// "C2" gives two decimals with currency symbol, grouping and negative style taken from the
    /// current culture.
    /// </summary>
    internal static string M(double v) => v.ToString("C2");
}

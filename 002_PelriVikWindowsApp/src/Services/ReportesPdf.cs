using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// El PDF del reporte del período, armado con las mismas líneas que el CSV de Reportes: cada
/// "=== SECCIÓN ===" es un título, y cada bloque entre líneas vacías una tabla (la primera fila de
/// un bloque sin título es su encabezado).
/// </summary>
public static class ReportesPdf
{
    // Los colores del reporte de auditoría.
    private const string Azul = "#1E3A8A", Gris = "#64748B", Linea = "#E2E8F0";

    /// <returns>La ruta del PDF, en la carpeta temporal de PelriVik.</returns>
    public static string Generar(IReadOnlyList<string> lineas, DateTime desde, DateTime hasta)
    {
        QuestPDF.Settings.License = LicenseType.Community;

        string carpeta = Path.Combine(Path.GetTempPath(), "PelriVik", "Reportes");
        Directory.CreateDirectory(carpeta);
        string ruta = Path.Combine(carpeta, $"Reporte_{desde:yyyyMMdd}_{hasta:yyyyMMdd}_{DateTime.Now:HHmmss}.pdf");

        // Las líneas de cabecera del CSV (título, período, fecha) las pinta el encabezado.
        var bloques = new List<List<string[]>>();
        var actual = new List<string[]>();
        foreach (var linea in lineas.SkipWhile(l => !l.StartsWith("===", StringComparison.Ordinal)))
        {
            if (linea.Length == 0)
            {
                if (actual.Count > 0) bloques.Add(actual);
                actual = new List<string[]>();
            }
            else actual.Add(Campos(linea));
        }
        if (actual.Count > 0) bloques.Add(actual);

        Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.Letter);
            page.Margin(36);
            page.DefaultTextStyle(t => t.FontSize(10).FontColor("#1A1A1A"));

            page.Header().Column(col =>
            {
                col.Item().Text("Reporte PelriVik").FontSize(18).Bold().FontColor(Azul);
                col.Item().Text($"Período: {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}").FontColor(Gris);
                col.Item().Text($"Generado: {DateTime.Now:dd/MM/yyyy HH:mm}").FontColor(Gris);
                col.Item().PaddingTop(6).PaddingBottom(8).LineHorizontal(1).LineColor(Linea);
            });

            page.Content().Column(col =>
            {
                foreach (var bloque in bloques)
                {
                    var filas = bloque;
                    var conTitulo = filas[0].Length == 1 && filas[0][0].StartsWith("===", StringComparison.Ordinal);
                    if (conTitulo)
                    {
                        col.Item().PaddingTop(12).PaddingBottom(4)
                            .Text(filas[0][0].Trim('=', ' ')).FontSize(13).Bold().FontColor(Azul);
                        filas = filas.Skip(1).ToList();
                    }
                    if (filas.Count == 0) continue;
                    var columnas = filas.Max(f => f.Length);
                    col.Item().PaddingBottom(6).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            for (var i = 1; i < columnas; i++) c.RelativeColumn(1);
                        });
                        for (var f = 0; f < filas.Count; f++)
                        {
                            // Un bloque sin título es una tabla: su primera fila son los nombres.
                            var encabezado = !conTitulo && f == 0 && filas.Count > 1;
                            for (var i = 0; i < columnas; i++)
                            {
                                var texto = i < filas[f].Length ? filas[f][i] : string.Empty;
                                var celda = t.Cell().Element(Celda);
                                if (encabezado) celda.Background("#F1F5F9").Text(texto).FontSize(8).Bold().FontColor(Gris);
                                else if (i == 0) celda.Text(texto);
                                else celda.AlignRight().Text(texto).SemiBold();
                            }
                        }

                        static IContainer Celda(IContainer c) =>
                            c.BorderBottom(0.5f).BorderColor(Linea).PaddingVertical(3).PaddingHorizontal(4);
                    });
                }
            });

            page.Footer().Row(row => PiePagina(row, "PelriVik LC · Reportes"));
        })).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Pie de cada hoja: el nombre del reporte y "Página n de m" (también lo usa AuditoriaPdf).</summary>
    internal static void PiePagina(RowDescriptor row, string texto)
    {
        row.RelativeItem().Text(texto).FontSize(8).FontColor(Gris);
        // Page number and total are filled in by QuestPDF at layout time, for example
        // "Página 2 de 5".
        row.RelativeItem().AlignRight().Text(t =>
        {
            t.DefaultTextStyle(s => s.FontSize(8).FontColor(Gris));
            t.Span("Página ");
            t.CurrentPageNumber();
            t.Span(" de ");
            t.TotalPages();
        });
    }

    /// <summary>Los campos de una línea CSV; las comillas agrupan un campo que lleva comas.</summary>
    private static string[] Campos(string linea)
    {
        var campos = new List<string>();
        var campo = new System.Text.StringBuilder();
        var entreComillas = false;
        foreach (var ch in linea)
        {
            if (ch == '"') entreComillas = !entreComillas;
            else if (ch == ',' && !entreComillas) { campos.Add(campo.ToString()); campo.Clear(); }
            else campo.Append(ch);
        }
        campos.Add(campo.ToString());
        return campos.ToArray();
    }
}

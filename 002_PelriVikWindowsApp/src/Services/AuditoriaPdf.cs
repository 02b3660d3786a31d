/*
 * Builds a landscape Letter-size PDF audit report from a list of audit events and writes it to the
 * given path. Generar first groups the events by action label and by user to fill two summary
 * cards. It then lays out a header with the period, filter text and event count, a table with one
 * row per event, and a footer. Resumen draws each card from name/count pairs. The incluirCambios
 * flag decides whether up to twelve field details appear under each event's title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelriVik.Windows.App.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PelriVik.Windows.App.Services;

/// <summary>Arma el PDF del reporte de auditoría (una sola función = más fácil de mantener).</summary>
public static class AuditoriaPdf
{
    /// <summary>
    /// Shared hex colours: Azul for titles, Gris for secondary text, and Linea for rules and cell
    /// borders.
    /// </summary>
    private const string Azul = "#1E3A8A";
    private const string Gris = "#64748B";
    private const string Linea = "#E2E8F0";

    /// <param name="incluirCambios">
    /// True: muestra antes → después en los campos que cambian y el valor actual en
    /// los que no. False = resumen compacto.
    /// </param>
    public static void Generar(string ruta, IReadOnlyList<EventoAuditoria> eventos,
        DateTime desde, DateTime hasta, string filtros, bool incluirCambios)
    {
        // QuestPDF requires a license type to be set before a document is generated.
        QuestPDF.Settings.License = LicenseType.Community;

        // Sorting by descending count lists the most frequent action first: 5 "Editar" and 3
        // "Crear" give Editar, then Crear. Ties keep GroupBy's first-appearance order because
        // OrderByDescending is stable, and every action group is kept.
        var porAccion = eventos.GroupBy(e => e.AccionEtiqueta)
            .OrderByDescending(g => g.Count()).ToList();
        // Only the eight busiest users reach the card; any others still appear in the table below.
        var porUsuario = eventos.GroupBy(e => e.Usuario)
            .OrderByDescending(g => g.Count()).Take(8).ToList();

        // A single Page definition is enough, because QuestPDF flows the content over as many
        // pages as it needs and repeats the header and footer on each one.
        Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.Letter.Landscape());
            page.Margin(30);
            page.DefaultTextStyle(t => t.FontSize(9).FontColor("#1A1A1A"));

            page.Header().Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text("Reporte de auditoría")
                            .FontSize(18).Bold().FontColor(Azul);
                        // Only the date part of desde and hasta is printed, so any time-of-day
                        // bounds are not visible.
                        c.Item().Text($"Período: {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}")
                            .FontColor(Gris);
                        c.Item().Text(filtros).FontColor(Gris);
                    });
                    row.ConstantItem(200).AlignRight().Column(c =>
                    {
                        // N0 adds culture-dependent thousands separators, so 1234 prints as
                        // "1,234" or "1.234".
                        c.Item().AlignRight().Text($"{eventos.Count:N0} eventos")
                            .FontSize(14).Bold();
                        c.Item().AlignRight().Text($"Generado: {DateTime.Now:dd/MM/yyyy HH:mm}")
                            .FontColor(Gris);
                    });
                });
                col.Item().PaddingTop(6).PaddingBottom(8).LineHorizontal(1).LineColor(Linea);
            });

            page.Content().Column(col =>
            {
                // Resumen en dos tarjetas
                col.Item().PaddingBottom(10).Row(row =>
                {
                    // Both RelativeItems split the width left after the 16-point spacer equally.
                    row.RelativeItem()
                        .Element(c => Resumen(c, "Por tipo de acción",
                            porAccion.Select(g => (g.Key, g.Count()))));
                    row.ConstantItem(16);
                    row.RelativeItem()
                        .Element(c => Resumen(c, "Por usuario",
                            porUsuario.Select(g => (g.Key, g.Count()))));
                });

                col.Item().Table(t =>
                {
                    // The date column is fixed at 78 points, and the remaining width is shared
                    // 1.3:1:1:4, so Evento gets about 4/7.3 ≈ 55% of it.
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(78);   // Fecha
                        c.RelativeColumn(1.3f); // Usuario
                        c.RelativeColumn(1f);   // Acción
                        c.RelativeColumn(1f);   // Módulo
                        c.RelativeColumn(4);    // Evento
                    });

                    // The table header repeats on each page the table spans.
                    t.Header(h =>
                    {
                        foreach (var n in new[] { "FECHA", "USUARIO", "ACCIÓN", "MÓDULO", "EVENTO" })
                            h.Cell().Background("#F1F5F9").PaddingVertical(5).PaddingHorizontal(4)
                                .Text(n).FontSize(8).Bold().FontColor(Gris);
                    });

                    // Each event adds exactly five cells, matching the five defined columns, so
                    // the cells fill the rows in order. Adding a column needs a matching cell
                    // here, or every later row shifts.
                    foreach (var e in eventos)
                    {
                        t.Cell().Element(Celda).Column(c =>
                        {
                            c.Item().Text(e.Fecha.ToString("dd/MM/yyyy")).SemiBold();
                            c.Item().Text(e.Fecha.ToString("HH:mm:ss")).FontColor(Gris);
                        });
                        t.Cell().Element(Celda).Column(c =>
                        {
                            c.Item().Text(e.Usuario).SemiBold();
                            // The role line is skipped when Rol is null or empty, which leaves a
                            // single-line user cell.
                            if (!string.IsNullOrEmpty(e.Rol))
                                c.Item().Text(e.Rol).FontColor(Gris);
                        });
                        t.Cell().Element(Celda).Text(e.AccionEtiqueta);
                        t.Cell().Element(Celda).Text(e.Modulo);
                        t.Cell().Element(Celda).Column(c =>
                        {
                            c.Item().Text(e.Titulo);
                            if (!string.IsNullOrEmpty(e.Resumen))
                                c.Item().Text(e.Resumen).FontColor(Gris);
                            if (incluirCambios)
                            {
                                // At most twelve details are rendered per event, and any further
                                // details are dropped.
                                foreach (var d in e.Detalles.Take(12))
                                    c.Item().Text(txt =>
                                    {
                                        txt.Span(d.Campo + ": ").SemiBold().FontSize(8);
                                        // A changed field shows its old value in red with a
                                        // strikethrough, an arrow, and the new value in green. An
                                        // unchanged field shows only Despues.
                                        if (d.EsCambio)
                                        {
                                            txt.Span(d.Antes).FontSize(8)
                                                .FontColor("#B91C1C").Strikethrough();
                                            txt.Span(" → ").FontSize(8);
                                            txt.Span(d.Despues).FontSize(8).FontColor("#15803D");
                                        }
                                        else txt.Span(d.Despues).FontSize(8);
                                    });
                            }
                        });
                    }

                    // This static local function is passed to Element so every body cell gets the
                    // same thin bottom border and padding.
                    static IContainer Celda(IContainer c) =>
                        c.BorderBottom(0.5f).BorderColor(Linea).PaddingVertical(4)
                         .PaddingHorizontal(4);
                });
            });

            page.Footer().Row(row => ReportesPdf.PiePagina(row, "PelriVik LC · Auditoría"));
        })).GeneratePdf(ruta);
    }

    /// <summary>Tarjeta de totales.</summary>
    private static void Resumen(IContainer c, string titulo,
        IEnumerable<(string Nombre, int Cuenta)> filas)
    {
        // The card has a 0.5-point border and 8 points of padding. Each pair becomes a row with
        // the name on the left and the N0-formatted count right-aligned in a 50-point slot.
        c.Border(0.5f, Unit.Point).BorderColor(Linea).Padding(8).Column(col =>
        {
            col.Item().PaddingBottom(4).Text(titulo).Bold().FontColor(Azul);
            // With no pairs, the card shows only its title.
            foreach (var (nombre, cuenta) in filas)
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text(nombre);
                    r.ConstantItem(50).AlignRight().Text(cuenta.ToString("N0")).SemiBold();
                });
        });
    }
}

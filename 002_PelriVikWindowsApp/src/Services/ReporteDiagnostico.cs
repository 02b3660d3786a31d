/*
 * Builds a PDF report of a USB software diagnosis with QuestPDF, writes it to the local documents
 * folder and returns the file path. Generar lays out a letter-size page with a header, a content
 * column and a footer, and QuestPDF flows the content across pages. Each card comes from Tarjeta
 * as a two-column table, filled one row per Par call. Estilo maps a finding level to a color,
 * background and text icon; it styles both the overall result banner and each finding. The
 * findings section and the extended tables appear only when their lists are non-empty.
 */
using System.Globalization;
using System.IO;
using PelriVik.Core.Models;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Proveedores;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Reporte PDF del diagnóstico USB por software (ADB/Fastboot). Mismo formato base que las órdenes:
/// QuestPDF, papel carta, tipografía Lato, colores azules, bloques con fondo e iconos de estado.
/// </summary>
public static class ReporteDiagnostico
{
   /// <summary>
   /// Hex colors shared by the header, the cards and the footer; Azul is also the color Estilo
   /// falls back to for informative findings.
   /// </summary>
   const string Azul = "#1D4ED8";
   const string Texto = "#111827";
   const string Tenue = "#6B7280";
   const string Linea = "#E5E7EB";

   /// <summary>
   /// The static constructor runs before the first use of the class, so the license is set before
   /// Generar reaches Document.Create.
   /// </summary>
   static ReporteDiagnostico() => QuestPDF.Settings.License = LicenseType.Community;

   /// <summary>Genera el PDF y devuelve la ruta del archivo.</summary>
   public static string Generar(
      RegistroDiagnostico r,
      Dispositivo? d,
      Cliente? c,
      DatosEmpresaDocumento empresa,
      string? tecnico)
   {
      // The same local time feeds both the file name and the header, so the two always match.
      var fecha = r.FechaUtc.ToLocalTime();
      // Hyphens in the order number become underscores, so order "A-12" gives
      // "diagnostico_usb_A_12_<yyyyMMdd_HHmmss>.pdf". Without an order the file uses "sin_orden".
      var carpeta = ConfiguracionLocal.CarpetaDocumentos();
      // Nombre con el número de orden para identificarlo al instante.
      var ruta = Path.Combine(
         carpeta,
         $"diagnostico_usb_{(d is null ? "sin_orden" : d.NumeroOrden.Replace("-", "_"))}_{fecha:yyyyMMdd_HHmmss}.pdf");

      // Document.Create only describes the layout; nothing is written to disk until
      // GeneratePdf(ruta) runs at the end of the chain.
      Document.Create(doc =>
      {
         doc.Page(page =>
         {
            page.Size(PageSizes.Letter);
            page.Margin(36);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(t => t.FontFamily("Lato").FontSize(9.5f).FontColor(Texto));

            page.Header().Column(col =>
            {
               col.Item().Row(row =>
               {
                  // The logo is optional; when it is absent, the left padding of the name column
                  // drops to 0 so the company name starts at the margin.
                  if (empresa.LogoPng is not null)
                     row.ConstantItem(46).Height(46).Image(empresa.LogoPng).FitArea();
                  row.RelativeItem().PaddingLeft(empresa.LogoPng is null ? 0 : 10).Column(c2 =>
                  {
                     c2.Item().Text(empresa.NombreEmpresa).FontSize(15).Bold();
                     c2.Item().Text("Reporte de Diagnóstico USB").FontSize(11).SemiBold().FontColor(Azul);
                  });
                  row.ConstantItem(170).AlignRight().Column(c2 =>
                  {
                     c2.Item().AlignRight().Text(d is null ? "Sin orden" : "Orden " + d.NumeroOrden).Bold();
                     c2.Item().AlignRight().Text(fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)).FontColor(Tenue);
                     // The technician line is added only for a non-blank name, so the right header
                     // block can have two or three lines.
                     if (!string.IsNullOrWhiteSpace(tecnico))
                        c2.Item().AlignRight().Text($"Técnico: {tecnico}").FontColor(Tenue);
                  });
               });
               col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Linea);
            });

            page.Content().PaddingTop(10).Column(col =>
            {
               col.Spacing(10);

               // Orden y equipo de la orden (si vino con orden).
               col.Item().Row(row =>
               {
                  // "—" marks data that came without an order or client. Trim drops the stray
                  // space when Marca or Modelo is empty, so Marca "Moto" with an empty Modelo
                  // shows "Moto".
                  row.RelativeItem().Element(e => Tarjeta(e, "Cliente y equipo en la orden", t =>
                  {
                     Par(t, "Cliente", c is null ? "—" : $"{c.Nombre}".Trim());
                     Par(t, "Equipo", d is null ? "—" : $"{d.Marca} {d.Modelo}".Trim());
                     // The null-forgiving d! relies on the preceding check: a non-blank
                     // FallaReportada can only come from a non-null d.
                     Par(t, "Falla reportada", string.IsNullOrWhiteSpace(d?.FallaReportada) ? "—" : d!.FallaReportada);
                  }));
                  // A fixed 10-point spacer keeps the two cards apart while both share the
                  // remaining width equally.
                  row.ConstantItem(10);
                  row.RelativeItem().Element(e => Tarjeta(e, "Dispositivo detectado", t =>
                  {
                     Par(t, "Dispositivo", r.Dispositivo);
                     Par(t, "Modo", ModoTexto(r.Modo));
                     Par(t, "Estado", r.Estado);
                     Par(t, "Serial", string.IsNullOrEmpty(r.SerialEnmascarado) ? Textos.NoDisponible : r.SerialEnmascarado);
                     Par(t, "Versión de ADB", r.VersionAdb ?? Textos.NoDisponible);
                  }));
               });

               // Resultado general con icono de estado.
               var (color, fondo, icono) = Estilo(r.Resultado.NivelGeneral);
               // The banner border, icon and title all take their color from Estilo for the
               // overall level, so they stay consistent with the finding blocks below.
               col.Item().Background(fondo).Border(1).BorderColor(color).Padding(10).Row(row =>
               {
                  row.ConstantItem(30).AlignMiddle().Text(icono).FontSize(16).Bold().FontColor(color);
                  row.RelativeItem().Column(c2 =>
                  {
                     c2.Item().Text($"Resultado: {NivelTexto(r.Resultado.NivelGeneral)}").Bold().FontColor(color).FontSize(11);
                     c2.Item().Text(r.Resultado.Resumen);
                  });
               });

               // Alcance del diagnóstico.
               col.Item().Background("#FEF3C7").Border(1).BorderColor("#F59E0B").Padding(10).Column(c2 =>
               {
                  c2.Item().Text("Alcance de este diagnóstico").Bold().FontColor("#92400E");
                  c2.Item().Text(r.Limitacion).FontColor("#92400E");
               });

               // Pruebas realizadas.
               col.Item().Element(e => Tarjeta(e, "Pruebas realizadas", t =>
               {
                  // Each test is optional in the record; a null result prints "No realizada"
                  // instead of its figures.
                  Par(t, "Comunicación ADB", r.Comunicacion is { } com
                     ? $"{com.Exitosos} de {com.Intentos} respuestas · latencia prom. {Ms(com.LatenciaPromedioMs)} · máx. {Ms(com.LatenciaMaximaMs)}"
                     : "No realizada");
                  // Bytes are converted through two divisions by 1024, so 2,621,440 bytes prints
                  // "2.5 MB". A transfer that did not complete shows only its error text.
                  Par(t, "Transferencia", r.Transferencia is { } tr
                     ? tr.Completada
                        ? $"{tr.Bytes / 1024d / 1024d:0.#} MB · integridad {(tr.HashCoincide ? "correcta (SHA-256)" : "con diferencias")} · subida {tr.VelocidadSubidaMBs:0.0} MB/s · bajada {tr.VelocidadBajadaMBs:0.0} MB/s"
                        : $"No completada: {tr.Error}"
                     : "No realizada");
                  // Duration is shown in whole seconds. The "(cancelada)" suffix appears only when
                  // the stability run was cancelled.
                  Par(t, "Estabilidad", r.Estabilidad is { } es
                     ? $"{es.Duracion.TotalSeconds:0} s · {es.Muestras} consultas · {es.Desconexiones} desconexiones · {es.Reconexiones} reconexiones · {es.Errores} errores{(es.Cancelada ? " (cancelada)" : string.Empty)}"
                     : "No realizada");
               }));

               // Interpretación con colores por nivel.
               if (r.Resultado.Hallazgos.Count > 0)
               {
                  // The heading and the blocks are emitted only when at least one finding exists.
                  // Each finding gets its own Estilo colors and, when present, a bulleted list of
                  // possible causes.
                  col.Item().Text("Interpretación").Bold().FontSize(11);
                  foreach (var h in r.Resultado.Hallazgos)
                  {
                     var (hc, hf, hi) = Estilo(h.Nivel);
                     col.Item().BorderLeft(3).BorderColor(hc).Background(hf).PaddingVertical(6).PaddingHorizontal(10).Column(c2 =>
                     {
                        c2.Item().Text($"{hi}  {h.Titulo}").Bold().FontColor(hc);
                        c2.Item().Text(h.Detalle);
                        if (h.PosiblesCausas.Count > 0)
                        {
                           c2.Item().PaddingTop(3).Text("Posibles causas:").SemiBold().FontColor(Tenue);
                           foreach (var causa in h.PosiblesCausas)
                              c2.Item().Text("•  " + causa).FontColor(Tenue);
                        }
                     });
                  }
               }

               // Tablas técnicas extendidas.
               if (r.Informacion.Count > 0 || r.Fastboot.Count > 0)
               {
                  col.Item().Row(row =>
                  {
                     if (r.Informacion.Count > 0)
                     {
                        row.RelativeItem().Element(e => Tarjeta(e, "Información del equipo (reportada por Android)", t =>
                        {
                           foreach (var dato in r.Informacion) Par(t, dato.Nombre, dato.Mostrar);
                        }));
                     }

                     if (r.Fastboot.Count > 0)
                     {
                        // The spacer is added only when the information card already sits to its
                        // left, so a lone Fastboot card starts flush.
                        if (r.Informacion.Count > 0) row.ConstantItem(10);
                        row.RelativeItem().Element(e => Tarjeta(e, "Fastboot (solo lectura)", t =>
                        {
                           foreach (var dato in r.Fastboot) Par(t, dato.Nombre, dato.Mostrar);
                        }));
                     }
                  });
               }
            });

            // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in per page
            // while rendering.
            page.Footer().AlignCenter().Text(t =>
            {
               t.DefaultTextStyle(s => s.FontSize(8).FontColor(Tenue));
               t.Span($"{empresa.NombreEmpresa} · Diagnóstico USB por software (ADB/Fastboot) · Página ");
               t.CurrentPageNumber();
               t.Span(" de ");
               t.TotalPages();
            });
         });
      }).GeneratePdf(ruta);

      return ruta;
   }

   /// <summary>
   /// Draws a bordered card with a title and a table whose label column is fixed at 118 points and
   /// whose value column takes the rest. The filas callback adds the cells.
   /// </summary>
   static void Tarjeta(IContainer e, string titulo, Action<TableDescriptor> filas)
   {
      e.Border(1).BorderColor(Linea).Padding(10).Column(c =>
      {
         c.Item().PaddingBottom(4).Text(titulo).Bold().FontColor(Azul);
         c.Item().Table(t =>
         {
            t.ColumnsDefinition(cd =>
            {
               cd.ConstantColumn(118);
               cd.RelativeColumn();
            });
            filas(t);
         });
      });
   }

   /// <summary>
   /// Adds exactly two cells, which fill one row of the two-column table, so rows appear in the
   /// order Par is called.
   /// </summary>
   static void Par(TableDescriptor t, string nombre, string valor)
   {
      t.Cell().PaddingVertical(1.5f).Text(nombre).FontColor(Tenue);
      t.Cell().PaddingVertical(1.5f).Text(valor);
   }

   /// <summary>
   /// A null latency prints Textos.NoDisponible; otherwise the value is rounded to whole
   /// milliseconds, so 12.6 prints "13 ms".
   /// </summary>
   static string Ms(double? v) => v is { } x ? $"{x:0} ms" : Textos.NoDisponible;

   /// <summary>Etiqueta del nivel del hallazgo.</summary>
   public static string NivelTexto(NivelHallazgo n) => n switch
   {
      NivelHallazgo.Correcto => "Correcto",
      NivelHallazgo.Advertencia => "Revisar",
      NivelHallazgo.Problema => "Problema detectado",
      _ => "Informativo",
   };

   /// <summary>Etiqueta del modo de comunicación.</summary>
   public static string ModoTexto(string modo) => modo switch
   {
      "Adb" => "ADB",
      "Fastboot" => "Fastboot",
      "SoloUsb" => "Solo USB",
      _ => "Sin comunicación",
   };

   /// <summary>
   /// Any level other than Correcto, Advertencia or Problema falls to the blue "i" style. The icons
   /// are plain text, so they need no glyph support from the font.
   /// </summary>
   static (string color, string fondo, string icono) Estilo(NivelHallazgo n) => n switch
   {
      NivelHallazgo.Correcto => ("#15803D", "#F0FDF4", "OK"),
      NivelHallazgo.Advertencia => ("#B45309", "#FFFBEB", "!"),
      NivelHallazgo.Problema => ("#B91C1C", "#FEF2F2", "X"),
      _ => ("#1D4ED8", "#EFF6FF", "i"),
   };
}

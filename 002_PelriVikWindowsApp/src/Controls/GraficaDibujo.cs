/*
 * Static helpers the chart controls call while rendering: they build FormattedText with a shared
 * font and es-MX culture, centre an empty-state message, draw a boxed multi-line tooltip beside an
 * anchor point, and round axis steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PelriVik.Windows.App.Controls;

/// <summary>Auxiliares de dibujo compartidos por las gráficas (tooltip, etiquetas, paso bonito).</summary>
internal static class GraficaDibujo
{
    private static readonly CultureInfo EsMx = new("es-MX");
    private static FontFamily? _fuente;
    /// <summary>
    /// Resolved once and cached in a static field; falls back to Segoe UI when there is no
    /// Application or the resource is missing.
    /// </summary>
    private static FontFamily Fuente() => _fuente ??=
        Application.Current?.TryFindResource("Fs.Font.Text") as FontFamily ?? new FontFamily("Segoe UI");

    /// <summary>
    /// PixelsPerDip comes from the visual's DPI so the text is sized correctly on scaled displays.
    /// </summary>
    public static FormattedText Texto(System.Windows.Media.Visual v, string s, double tam, Brush color, bool negrita = false) =>
        new(s, EsMx, System.Windows.FlowDirection.LeftToRight,
            new Typeface(Fuente(), FontStyles.Normal, negrita ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            tam, color, VisualTreeHelper.GetDpi(v).PixelsPerDip);

    /// <summary>Texto centrado cuando no hay datos suficientes.</summary>
    public static void MensajeVacio(FrameworkElement e, DrawingContext dc, string texto, Brush color)
    {
        var t = Texto(e, texto, 12.5, color);
        dc.DrawText(t, new Point((e.ActualWidth - t.Width) / 2, (e.ActualHeight - t.Height) / 2));
    }

    public static void Tooltip(System.Windows.Media.Visual v, DrawingContext dc, List<(string Texto, Brush? Color)> lineas,
        Point ancla, Rect area, Brush fondo, Brush texto, Brush borde)
    {
        // Every line after the first is semi-bold.
        var compilados = lineas.Select((l, i) => Texto(v, l.Texto, 12, texto, negrita: i > 0)).ToList();
        // Width is the widest line plus 12 for the colour dot on lines after the first, plus 10 px
        // padding on each side.
        var ancho = compilados.Max(t => t.Width + (compilados.IndexOf(t) > 0 ? 12 : 0)) + 20;
        // Height is each line plus a 2 px gap, minus the last gap, plus 10 px padding top and
        // bottom.
        var alto = compilados.Sum(t => t.Height + 2) + 20 - 2;
        var x = ancla.X + 14;
        // The box sits 14 px right of the anchor and flips to the left side if it would pass the
        // plot's right edge.
        if (x + ancho > area.Right) x = ancla.X - 14 - ancho;
        // Centred vertically on the anchor and clamped inside the plot; the Max pins a box taller
        // than the plot to the top.
        var y = Math.Clamp(ancla.Y - alto / 2, area.Top, Math.Max(area.Top, area.Bottom - alto));
        var caja = new Rect(x, y, ancho, alto);
        dc.DrawRoundedRectangle(fondo, new Pen(borde, 1), caja, 8, 8);

        var cursorY = y + 10;
        for (var i = 0; i < compilados.Count; i++)
        {
            var cursorX = x + 10;
            var colorLinea = lineas[i].Color;
            if (colorLinea != null)
            {
                dc.DrawEllipse(colorLinea, null, new Point(cursorX + 4, cursorY + compilados[i].Height / 2), 4, 4);
                cursorX += 12;
            }
            dc.DrawText(compilados[i], new Point(cursorX, cursorY));
            cursorY += compilados[i].Height + 2;
        }
    }

    /// <summary>Redondea un intervalo crudo a 1, 2, 2.5 o 5 × 10ⁿ.</summary>
    public static double PasoBonito(double bruto)
    {
        // Non-positive input returns 1. For example 230 gives a power of 100 and a ratio of 2.3,
        // which rounds up to 2.5, so 250; 9.25 rounds up to 10.
        if (bruto <= 0) return 1;
        var potencia = Math.Pow(10, Math.Floor(Math.Log10(bruto)));
        var b = bruto / potencia;
        return (b <= 1 ? 1 : b <= 2 ? 2 : b <= 2.5 ? 2.5 : b <= 5 ? 5 : 10) * potencia;
    }
}

namespace PelriVik.Windows.App.Controls;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Rejilla responsive UNIFICADA de los formulario del ERP. Sustituye a <c>WrapPanel</c> y
/// a <c>UniformGrid</c>, que no servían: una <c>WrapPanel</c> desborda por la derecha
/// (cuenta por defecto <c>double.MaxValue</c>, y un campo más alto que una fila se comía a
/// sus vecinos) y un <c>UniformGrid</c> es rígido y no reparte.
///
/// Usa el ancho ASIGNADO a la rejilla y reparte en columnas según
/// (ancho + espaciado) / (ancho de columna + espaciado). Un campo puede OCUPAR VARIAS
/// COLUMNAS con <see cref="AnchoProperty"/> (p. ej. <c>Doble</c>/<c>Completo</c>): así caben
/// varios campos pequeños juntos y también uno largo (email, dirección) sin desbordar.
///
/// Un campo no se parte: entra entero o baja a una fila nueva. Las pilas de campos grandes
/// (stock, precios, clasificación) metidas en un único <c>Border</c> sí cuentan como UN
/// campo, para que no se partan entre columnas ni filas.
/// </summary>
public class RejillaForm : Panel
{
    /// <summary>Ancho base de una columna de campo.</summary>
    public static readonly DependencyProperty AnchoColumnaProperty = DependencyProperty.Register(
        nameof(AnchoColumna), typeof(double), typeof(RejillaForm),
        new FrameworkPropertyMetadata(200d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Máximo de columnas aunque quepan más (en un Hueco no interesa más de 4).</summary>
    public static readonly DependencyProperty MaxColumnasProperty = DependencyProperty.Register(
        nameof(MaxColumnas), typeof(int), typeof(RejillaForm),
        new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Espaciado horizontal entre columnas.</summary>
    public static readonly DependencyProperty EspacioHProperty = DependencyProperty.Register(
        nameof(EspacioH), typeof(double), typeof(RejillaForm),
        new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Espaciado vertical entre filas.</summary>
    public static readonly DependencyProperty EspacioVProperty = DependencyProperty.Register(
        nameof(EspacioV), typeof(double), typeof(RejillaForm),
        new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Ancho de cada campo en columnas: <see cref="AnchoCampo"/>.</summary>
    public static readonly DependencyProperty AnchoProperty = DependencyProperty.RegisterAttached(
        "Ancho", typeof(AnchoCampo), typeof(RejillaForm),
        new FrameworkPropertyMetadata(AnchoCampo.Normal, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public double AnchoColumna
    {
        get { return (double)GetValue(AnchoColumnaProperty); }
        set { SetValue(AnchoColumnaProperty, value); }
    }
    public int MaxColumnas
    {
        get { return (int)GetValue(MaxColumnasProperty); }
        set { SetValue(MaxColumnasProperty, value); }
    }
    public double EspacioH
    {
        get { return (double)GetValue(EspacioHProperty); }
        set { SetValue(EspacioHProperty, value); }
    }
    public double EspacioV
    {
        get { return (double)GetValue(EspacioVProperty); }
        set { SetValue(EspacioVProperty, value); }
    }

    public static AnchoCampo GetAncho(DependencyObject o) { return (AnchoCampo)o.GetValue(AnchoProperty); }
    public static void SetAncho(DependencyObject o, AnchoCampo v) { o.SetValue(AnchoProperty, v); }

    /// <summary>Columnas que caben en un ancho dado (espacios incluidos entre ellas).</summary>
    private int Columnas(double ancho)
    {
        // Sin límite (MeasureOverride con +Infinito) no se tiene en cuenta.
        if (double.IsInfinity(ancho) || ancho <= 0) return Math.Max(1, MaxColumnas);
        // Example: width 648, column 200, gap 16 gives (648+16)/(200+16) = 3.07, so 3 columns. The
        // count is clamped to at least 1, and a MaxColumnas of zero or less acts as 1.
        return Math.Clamp((int)((ancho + EspacioH) / (AnchoColumna + EspacioH)), 1,
            Math.Max(1, MaxColumnas));
    }

    /// <summary>Distribución por filas: cada campo con su columna y su ancho en columnas.
    /// Un campo pegado al borde pasa a la fila siguiente.</summary>
    private List<(UIElement c, int fila, int col, int span)> Distribuir(int columnas)
    {
        var lista = new List<(UIElement c, int fila, int col, int span)>();
        int fila = 0, col = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children take no cell and do not push the others along.
            if (c.Visibility == Visibility.Collapsed) continue;

            // Doble is capped at the column count, so a one-column grid never gets a span of 2.
            // Completo always fills a whole row.
            int span = GetAncho(c) switch
            {
                AnchoCampo.Doble => Math.Min(2, columnas),
                AnchoCampo.Completo => columnas,
                _ => 1
            };
            // A field that does not fit starts a new row. Wrapping only happens when col > 0, so
            // no row is ever left empty and row numbers stay contiguous from 0. ArrangeOverride
            // depends on this.
            if (col + span > columnas) { fila++; col = 0; }

            lista.Add((c, fila, col, span));
            col += span;
            // A full row closes at once, so the next field starts at column 0.
            if (col >= columnas) { fila++; col = 0; }
        }
        return lista;
    }

    /// <summary>Ancho de una columna suelto de los espacios.</summary>
    private double AnchoCelda(double ancho, int columnas) => (ancho - EspacioH * (columnas - 1)) / columnas;

    /// <summary>Posición y ancho de un campo: el de sus columnas MÁS los espacios que caen
    /// en medio, para que los de un mismo fila se toquen sin encimarse.</summary>
    private (double x, double ancho) Celda(double celda, int col, int span)
    {
        // Se redondean los BORDES, no el ancho: redondear el ancho dejaba huecos de hasta un
        // píxel entre campos según la distancia a la que cae cada uno, y unos se pegaban a
        // los paneles y otros no.
        double x = Math.Round(col * (celda + EspacioH));
        // Example: cell 205.33 at col 1 with span 2 gives x = round(221.33) = 221 and end =
        // round(648) = 648, so the width is 427. It includes the one gap it spans.
        double fin = Math.Round(col * (celda + EspacioH) + celda * span + EspacioH * (span - 1));
        return (x, Math.Max(0, fin - x));
    }

    protected override Size MeasureOverride(Size disponible)
    {
        // Sin ancho acotado (dentro de un ScrollViewer o un auto) no se puede deducir el
        // número de columnas; se asume lo que pide como máximo habitual y se mide.
        var ancho = double.IsInfinity(disponible.Width)
            ? (AnchoColumna + EspacioH) * MaxColumnas - EspacioH
            : disponible.Width;

        // Example: width 648 and 3 columns give a cell of (648 - 2·16)/3 = 205.33.
        int columnas = Columnas(ancho);
        double celda = AnchoCelda(ancho, columnas);

        var campos = Distribuir(columnas);
        var filas = new Dictionary<int, double>();

        foreach (var (c, fila, col, span) in campos)
        {
            // The height is unbounded, so each field reports its natural height. The row takes the
            // height of its tallest field.
            c.Measure(new Size(Celda(celda, col, span).ancho, double.PositiveInfinity));
            filas[fila] = Math.Max(filas.GetValueOrDefault(fila), c.DesiredSize.Height);
        }

        double alto = 0;
        foreach (double f in filas.Values) alto += f;
        // Gaps go only between rows. With no visible children the height is 0.
        alto += Math.Max(0, filas.Count - 1) * EspacioV;

        return new Size(ancho, alto);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // The layout is worked out again from the final width. Row heights still come from the
        // DesiredSize values found in Measure.
        int columnas = Columnas(final.Width);
        double celda = AnchoCelda(final.Width, columnas);

        var campos = Distribuir(columnas);
        var filas = new Dictionary<int, double>();
        foreach (var (c, fila, _, _) in campos)
            filas[fila] = Math.Max(filas.GetValueOrDefault(fila), c.DesiredSize.Height);

        // Top acumulado por fila.
        var tops = new Dictionary<int, double>();
        double y = 0;
        // This loop walks indexes 0..Count-1, which is only valid because Distribuir never skips a
        // row number.
        for (int i = 0; i < filas.Count; i++)
        {
            // Only the top edges are rounded, so rounding errors do not add up down the rows.
            tops[i] = Math.Round(y);
            y += filas[i] + EspacioV;
        }

        foreach (var (c, fila, col, span) in campos)
        {
            var (x, ancho) = Celda(celda, col, span);
            // A field wider than its cell keeps its desired width instead of being squeezed. Every
            // field in a row gets the full row height, rounded up.
            c.Arrange(new Rect(x, tops[fila], Math.Max(ancho, c.DesiredSize.Width),
                Math.Ceiling(filas[fila])));
        }

        return final;
    }
}

/*
 * Draws a trend line without axes for a sequence of numbers, straight in OnRender. Setting Valores
 * hooks the collection's change notifications and calls Animar. Animar either animates Progreso
 * from 0 to 1 or just invalidates, and each Progreso frame re-renders because the property affects
 * rendering. OnRender reads the values with Leer, maps them inside a margin, clips to the revealed
 * width and draws the optional fill and then the stroke through Trazo. Once the reveal is nearly
 * done it also marks the last point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Sparkline: línea mínima de tendencia sin ejes, dibujada directamente en <see cref="OnRender"/>
/// con una <see cref="System.Windows.Media.StreamGeometry"/> congelada.
/// </summary>
public sealed class Sparkline : System.Windows.FrameworkElement
{
    /// <summary>
    /// Its default value lies far in the past, so the first Animar call animates unless client-area
    /// animation is off.
    /// </summary>
    private DateTime _ultimaAnimacion;

    public static readonly System.Windows.DependencyProperty ValoresProperty =
        System.Windows.DependencyProperty.Register(nameof(Valores), typeof(IEnumerable), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, AlCambiarValores));

    public static readonly System.Windows.DependencyProperty StrokeProperty =
        System.Windows.DependencyProperty.Register(nameof(Stroke), typeof(System.Windows.Media.Brush), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(System.Windows.Media.Brushes.DodgerBlue,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly System.Windows.DependencyProperty FillProperty =
        System.Windows.DependencyProperty.Register(nameof(Fill), typeof(System.Windows.Media.Brush), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(null,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly System.Windows.DependencyProperty SuaveProperty =
        System.Windows.DependencyProperty.Register(nameof(Suave), typeof(bool), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(false,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly System.Windows.DependencyProperty DegradadoProperty =
        System.Windows.DependencyProperty.Register(nameof(Degradado), typeof(bool), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(false,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly System.Windows.DependencyProperty GrosorProperty =
        System.Windows.DependencyProperty.Register(nameof(Grosor), typeof(double), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(2.0,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// This is the revealed fraction of the line. The default of 1 shows the whole line when no
    /// animation runs.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ProgresoProperty =
        System.Windows.DependencyProperty.Register(nameof(Progreso), typeof(double), typeof(Sparkline),
            new System.Windows.FrameworkPropertyMetadata(1.0,
                System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Valores
    {
        get => (IEnumerable?)GetValue(ValoresProperty);
        set => SetValue(ValoresProperty, value);
    }

    public System.Windows.Media.Brush Stroke
    {
        get => (System.Windows.Media.Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public System.Windows.Media.Brush? Fill
    {
        get => (System.Windows.Media.Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public bool Suave
    {
        get => (bool)GetValue(SuaveProperty);
        set => SetValue(SuaveProperty, value);
    }

    public bool Degradado
    {
        get => (bool)GetValue(DegradadoProperty);
        set => SetValue(DegradadoProperty, value);
    }

    public double Grosor
    {
        get => (double)GetValue(GrosorProperty);
        set => SetValue(GrosorProperty, value);
    }

    public double Progreso
    {
        get => (double)GetValue(ProgresoProperty);
        set => SetValue(ProgresoProperty, value);
    }

    private static void AlCambiarValores(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        var spark = (Sparkline)d;
        // The old collection is unhooked before the new one is hooked, so a replaced collection no
        // longer triggers redraws of this control.
        if (e.OldValue is INotifyCollectionChanged nCola)
            nCola.CollectionChanged -= spark.Redibujar;
        if (e.NewValue is INotifyCollectionChanged nuevaCola)
            nuevaCola.CollectionChanged += spark.Redibujar;

        spark.Animar();
    }

    /// <summary>
    /// Each change posts one Animar call. Animar's 200 ms window turns every call of a burst after
    /// the first into a plain InvalidateVisual.
    /// </summary>
    private void Redibujar(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Se agrupan los cambios de la colección y se redibuja en segundo plano del dispatcher.
        Dispatcher.BeginInvoke(new Action(Animar), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Animar()
    {
        // Sin animaciones globales o ante una ráfaga de actualizaciones basta con un dibujo puntual;
        // se anima solo la primera de cada ventana corta.
        if (!System.Windows.SystemParameters.ClientAreaAnimation || (DateTime.Now - _ultimaAnimacion).TotalMilliseconds < 200)
        {
            // A Progreso animation already running is left untouched here, so a burst does not
            // restart the reveal.
            InvalidateVisual();
            return;
        }

        _ultimaAnimacion = DateTime.Now;
        // Starting a new animation on Progreso restarts the reveal from an empty line.
        BeginAnimation(ProgresoProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
        });
    }

    /// <summary>Convierte los valores a double; sin colección devuelve una lista vacía.</summary>
    internal static List<double> Leer(IEnumerable? valores) => valores?.Cast<object>().Select(v => Convert.ToDouble(v)).ToList() ?? [];

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        var puntos = Leer(Valores);
        // Fewer than two points cannot form a segment, and a zero-sized control has no room, so
        // nothing is drawn.
        if (puntos.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;

        // Margen mínimo para que el grosor no salga del marco.
        double margen = Math.Max(3, Grosor + 1.5);
        double max = puntos.Max();
        // Taking the smaller of zero and the data minimum scales all-positive data from a zero
        // baseline. A zero range, as with equal non-positive values, becomes 1 so the division
        // below stays finite.
        double min = Math.Min(0, puntos.Min());
        double rango = max - min <= 0 ? 1 : max - min;

        // Example: with values 2, 4 and 6 in a 100 by 50 control and Grosor 2, margen is 3.5, min
        // is 0 and rango is 6. That gives paso (100 − 7) / 2 = 46.5 and alto 43. The value 6 lands
        // at y 3.5, the top margin, and the value 2 lands at 3.5 + 43 − 43/3 ≈ 32.2.
        double paso = (ActualWidth - margen * 2) / (puntos.Count - 1);
        double alto = ActualHeight - margen * 2;

        var trazo = puntos.Select((v, i) => new System.Windows.Point(
            margen + i * paso,
            margen + alto - ((v - min) / rango) * alto)).ToList();

        // El recorte revela la línea según el progreso de la animación.
        dc.PushClip(new System.Windows.Media.RectangleGeometry(
            new System.Windows.Rect(0, 0, (ActualWidth * Math.Clamp(Progreso, 0, 1)) + 4, ActualHeight)));

        // Relleno bajo la línea: el Fill o, si se pide, un degradado del color del trazo.
        System.Windows.Media.Brush? relleno = Fill ?? (Degradado ? DegradadoDe(Stroke, 0.32) : null);
        if (relleno is not null)
        {
            // The fill is closed down to the control's bottom edge, below the bottom margin. It is
            // drawn before the stroke so the line sits on top.
            var geomBajo = Trazo(trazo, Suave, cerrarHasta: ActualHeight, arriba: margen, abajo: margen + alto);
            dc.DrawGeometry(relleno, null, geomBajo);
        }

        var geom = Trazo(trazo, Suave, cerrarHasta: null, arriba: margen, abajo: margen + alto);
        var pen = new System.Windows.Media.Pen(Stroke, Grosor)
        {
            LineJoin = System.Windows.Media.PenLineJoin.Round,
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
        };
        dc.DrawGeometry(null, pen, geom);
        // The pop ends the clip after the fill and the stroke, so the end-point marks below are
        // never clipped. At Progreso 1 the clip reaches 4 pixels past the right edge.
        dc.Pop();

        // Al terminar de revelarse la línea se marca el último punto con un halo.
        if (Progreso >= 0.99)
        {
            // With Grosor 2, the halo has radius 6.4 and the solid dot has radius 3.2, both
            // centred on the last mapped point.
            var ult = trazo[^1];
            dc.DrawEllipse(DegradadoRadial(Stroke), null, ult, Grosor * 3.2, Grosor * 3.2);
            dc.DrawEllipse(Stroke, null, ult, Grosor * 1.6, Grosor * 1.6);
        }
    }

    /// <summary>Trazo congelado a partir de las posiciones interiores: recto o con curva de Catmull‑Rom.</summary>
    internal static System.Windows.Media.StreamGeometry Trazo(IReadOnlyList<System.Windows.Point> p, bool suave, double? cerrarHasta, double arriba, double abajo)
    {
        var geom = new System.Windows.Media.StreamGeometry();
        using (var ctx = geom.Open())
        {
            // A closed figure starts on the cerrarHasta baseline below the first point and rises
            // to it with an unstroked line. It then follows the series, drops to the baseline
            // below the last point and closes along it. An open figure starts at the first point
            // and is neither filled nor closed.
            bool cerrada = cerrarHasta is not null;
            ctx.BeginFigure(cerrada ? new System.Windows.Point(p[0].X, cerrarHasta!.Value) : p[0], cerrada, cerrada);
            if (cerrada) ctx.LineTo(p[0], isStroked: false, isSmoothJoin: false);

            for (int i = 1; i < p.Count; i++)
            {
                if (!suave)
                {
                    ctx.LineTo(p[i], isStroked: true, isSmoothJoin: true);
                    continue;
                }
                // En los extremos se repite el punto propio.
                var t0 = p[Math.Max(0, i - 2)];
                var t1 = p[i - 1];
                var t2 = p[i];
                var t3 = p[Math.Min(p.Count - 1, i + 1)];

                // These are Catmull-Rom tangents turned into Bézier control points a sixth of the
                // neighbouring chord away. Their Y is clamped to the band between arriba and
                // abajo. A Bézier curve stays inside its control points' hull, so the smoothed
                // line cannot leave the band. At i = 1, t0 and t1 are both the first point.
                var c1 = new System.Windows.Point(t1.X + ((t2.X - t0.X) / 6), Math.Clamp(t1.Y + ((t2.Y - t0.Y) / 6), arriba, abajo));
                var c2 = new System.Windows.Point(t2.X - ((t3.X - t1.X) / 6), Math.Clamp(t2.Y - ((t3.Y - t1.Y) / 6), arriba, abajo));

                ctx.BezierTo(c1, c2, t2, isStroked: true, isSmoothJoin: true);
            }

            if (cerrada) ctx.LineTo(new System.Windows.Point(p[^1].X, cerrarHasta!.Value), isStroked: false, isSmoothJoin: false);
        }
        ((System.Windows.Freezable)geom).Freeze();
        return geom;
    }

    /// <summary>Color representativo del <see cref="System.Windows.Media.Brush"/> dado.</summary>
    internal static System.Windows.Media.Color ColorDe(System.Windows.Media.Brush b) =>
        b is System.Windows.Media.SolidColorBrush sb ? sb.Color :
        b is System.Windows.Media.GradientBrush gb && gb.GradientStops is { Count: > 0 } ? gb.GradientStops[0].Color :
        System.Windows.Media.Colors.DodgerBlue;

    internal static System.Windows.Media.Brush DegradadoDe(System.Windows.Media.Brush stroke, double opacidad)
    {
        var c = ColorDe(stroke);
        // An opacity of 0.32 gives alpha (byte)(255 × 0.32) = 81. At angle 90 the gradient runs
        // from the top, with that alpha, down to fully transparent at the bottom.
        var bg = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromArgb((byte)(255 * opacidad), c.R, c.G, c.B),
            System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B),
            90);
        ((System.Windows.Freezable)bg).Freeze();
        return bg;
    }

    private static System.Windows.Media.Brush DegradadoRadial(System.Windows.Media.Brush stroke)
    {
        var c = ColorDe(stroke);
        // The halo fades from alpha 110 at its centre to transparent at the rim of the ellipse it
        // fills.
        var bg = new System.Windows.Media.RadialGradientBrush(
            System.Windows.Media.Color.FromArgb(110, c.R, c.G, c.B),
            System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B));
        ((System.Windows.Freezable)bg).Freeze();
        return bg;
    }
}

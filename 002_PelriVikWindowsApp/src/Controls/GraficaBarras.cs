using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Grafica de barras para serie única, o de barras agrupadas cuando llega
/// <see cref="Valores2"/>. Arriba del eje las barras <see cref="Valores"/>
/// usan <see cref="Color1"/>; abajo del mismo eje, las de <see cref="Valores2"/>
/// usan <see cref="Color2"/>. Sin serie secundaria (por defecto) sólo hay
/// barras hacia arriba.
/// </summary>
public sealed class GraficaBarras : FrameworkElement
{
    private int? _indiceHover;
    private DateTime _ultimaAnimacion;
    private const double IzquierdaEje = 56;
    private const double AbajoEje = 26;
    private const double Arriba = 12;
    private const double Derecha = 8;
    /// <summary>
    /// This culture supplies the digit grouping used by the "N0" tooltip format for non-money
    /// values.
    /// </summary>
    private static readonly CultureInfo EsMx = new("es-MX");

    public static readonly DependencyProperty ValoresProperty =
        Reg(nameof(Valores), typeof(IEnumerable), null, AlCambiarSerie);
    public static readonly DependencyProperty Valores2Property =
        Reg(nameof(Valores2), typeof(IEnumerable), null, AlCambiarSerie);
    public static readonly DependencyProperty Valores3Property =
        Reg(nameof(Valores3), typeof(IEnumerable), null, AlCambiarSerie);
    public static readonly DependencyProperty Nombre3Property =
        Reg(nameof(Nombre3), typeof(string), "Serie 3");
    public static readonly DependencyProperty Color3Property =
        Reg(nameof(Color3), typeof(Brush), Brushes.SeaGreen);
    public static readonly DependencyProperty EtiquetasProperty =
        Reg(nameof(Etiquetas), typeof(IEnumerable), null, AlCambiarSerie);
    public static readonly DependencyProperty EsMonedaProperty =
        Reg(nameof(EsMoneda), typeof(bool), true);
    public static readonly DependencyProperty Color1Property =
        Reg(nameof(Color1), typeof(Brush), Brushes.DodgerBlue);
    public static readonly DependencyProperty Color2Property =
        Reg(nameof(Color2), typeof(Brush), Brushes.IndianRed);
    public static readonly DependencyProperty Nombre1Property =
        Reg(nameof(Nombre1), typeof(string), "Serie 1");
    public static readonly DependencyProperty Nombre2Property =
        Reg(nameof(Nombre2), typeof(string), "Serie 2");
    public static readonly DependencyProperty TextoProperty =
        Reg(nameof(Texto), typeof(Brush), Brushes.Gray);
    public static readonly DependencyProperty RejillaProperty =
        Reg(nameof(Rejilla), typeof(Brush), Brushes.LightGray);
    public static readonly DependencyProperty FondoTooltipProperty =
        Reg(nameof(FondoTooltip), typeof(Brush), Brushes.White);
    public static readonly DependencyProperty TextoTooltipProperty =
        Reg(nameof(TextoTooltip), typeof(Brush), Brushes.Black);
    public static readonly DependencyProperty TextoVacioProperty =
        Reg(nameof(TextoVacio), typeof(string), "Sin movimientos en este periodo");
    public static readonly DependencyProperty ProgresoProperty =
        Reg(nameof(Progreso), typeof(double), 1.0);

    private static DependencyProperty Reg(string nombre, Type tipo, object defecto, PropertyChangedCallback? cb = null) =>
        DependencyProperty.Register(nombre, tipo, typeof(GraficaBarras),
            new FrameworkPropertyMetadata(defecto, FrameworkPropertyMetadataOptions.AffectsRender, cb));

    public IEnumerable? Valores
    {
        get => (IEnumerable?)GetValue(ValoresProperty);
        set => SetValue(ValoresProperty, value);
    }
    public IEnumerable? Valores2
    {
        get => (IEnumerable?)GetValue(Valores2Property);
        set => SetValue(Valores2Property, value);
    }
    public IEnumerable? Valores3
    {
        get => (IEnumerable?)GetValue(Valores3Property);
        set => SetValue(Valores3Property, value);
    }
    public string? Nombre3
    {
        get => (string?)GetValue(Nombre3Property);
        set => SetValue(Nombre3Property, value);
    }
    public Brush? Color3
    {
        get => (Brush?)GetValue(Color3Property);
        set => SetValue(Color3Property, value);
    }
    public IEnumerable? Etiquetas
    {
        get => (IEnumerable?)GetValue(EtiquetasProperty);
        set => SetValue(EtiquetasProperty, value);
    }
    /// <summary>false para series que no son dinero (p. ej. cantidad de ventas).</summary>
    public bool EsMoneda
    {
        get => (bool)GetValue(EsMonedaProperty);
        set => SetValue(EsMonedaProperty, value);
    }
    /// <summary>Color de la serie principal (arriba del eje).</summary>
    public Brush? Color1
    {
        get => (Brush?)GetValue(Color1Property);
        set => SetValue(Color1Property, value);
    }
    /// <summary>Color de la serie secundaria (debajo del eje). Sólo aplica con <see cref="Valores2"/>.</summary>
    public Brush? Color2
    {
        get => (Brush?)GetValue(Color2Property);
        set => SetValue(Color2Property, value);
    }
    /// <summary>Nombre de la serie arriba del eje, para la línea de leyenda del tooltip.</summary>
    public string? Nombre1
    {
        get => (string?)GetValue(Nombre1Property);
        set => SetValue(Nombre1Property, value);
    }
    public string? Nombre2
    {
        get => (string?)GetValue(Nombre2Property);
        set => SetValue(Nombre2Property, value);
    }
    public Brush? Texto
    {
        get => (Brush?)GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }
    public Brush? Rejilla
    {
        get => (Brush?)GetValue(RejillaProperty);
        set => SetValue(RejillaProperty, value);
    }
    public Brush? FondoTooltip
    {
        get => (Brush?)GetValue(FondoTooltipProperty);
        set => SetValue(FondoTooltipProperty, value);
    }
    public Brush? TextoTooltip
    {
        get => (Brush?)GetValue(TextoTooltipProperty);
        set => SetValue(TextoTooltipProperty, value);
    }
    public string? TextoVacio
    {
        get => (string?)GetValue(TextoVacioProperty);
        set => SetValue(TextoVacioProperty, value);
    }
    /// <summary>0 a 1: crecimiento de las barras desde la base. No lo fijar a mano.</summary>
    public double Progreso
    {
        get => (double)GetValue(ProgresoProperty);
        set => SetValue(ProgresoProperty, value);
    }

    public GraficaBarras()
    {
        ClipToBounds = true;
    }

    private static void AlCambiarSerie(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var g = (GraficaBarras)d;
        // Detach from the old collection before attaching to the new one, so a replaced collection
        // can no longer trigger redraws of this chart.
        if (e.OldValue is INotifyCollectionChanged viejo)
            viejo.CollectionChanged -= g.AlCambiarColeccion;
        if (e.NewValue is INotifyCollectionChanged nuevo)
            nuevo.CollectionChanged += g.AlCambiarColeccion;

        // Al llegar una serie la gráfica «crece» desde el eje en vez
        // de aparecer de golpe.
        g.Animar();
    }

    private void AlCambiarColeccion(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Las colecciones se rellenan de a poco; esperar que asiente antes de
        // redibujar evita animaciones encadenadas.
        Dispatcher.BeginInvoke(new Action(Animar), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Animar()
    {
        // When system client-area animations are off, or another animation started less than 200
        // ms ago, this only redraws. A burst of changes therefore never restarts the bars from
        // zero more than once.
        if (!SystemParameters.ClientAreaAnimation || (DateTime.Now - _ultimaAnimacion).TotalMilliseconds < 200)
        {
            InvalidateVisual();
            return;
        }

        _ultimaAnimacion = DateTime.Now;
        // The animation holds Progreso at 1 when it ends, and it takes precedence over any locally
        // set value. That is why setting Progreso by hand has no visible effect after the first
        // animation.
        BeginAnimation(ProgresoProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private Rect AreaDatos() =>
        new(IzquierdaEje, Arriba, Math.Max(1, ActualWidth - IzquierdaEje - Derecha),
            Math.Max(1, ActualHeight - Arriba - AbajoEje));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover slots come from Valores alone; other series do not change the count.
        var total = Sparkline.Leer(Valores).Count;
        if (total == 0) return;

        var area = AreaDatos();
        var punto = e.GetPosition(this);
        // The slot index is the X offset divided by the slot width. For example, with a 600 px
        // area and 30 values, each slot is 20 px, and X = Left + 45 gives index 2. The clamp
        // handles X exactly at Right, which would otherwise give total.
        int? indice = punto.X < area.Left || punto.X > area.Right
            ? null
            : Math.Clamp((int)((punto.X - area.Left) / (area.Width / total)), 0, total - 1);

        if (indice != _indiceHover)
        {
            _indiceHover = indice;
            Cursor = indice.HasValue ? Cursors.Hand : null;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _indiceHover = null;
        InvalidateVisual();
    }

    private string EtiquetaEje(double v) => EsMoneda ? GraficaArea.MonedaCorta(v) : GraficaArea.NumeroCorto(v);
    private string ValorTooltip(double v) => EsMoneda ? Converters.MonedaMxConverter.Formatear(v) : v.ToString("N0", EsMx);

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole control makes every point hit-testable for mouse
        // moves, even where nothing else is drawn or the control is too small to draw.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // Below 80×60 there is no room for the axes and margins, so nothing else is drawn.
        if (ActualWidth < 80 || ActualHeight < 60) return;

        var valores = Sparkline.Leer(Valores);
        var valores2 = Sparkline.Leer(Valores2);
        int n = valores.Count;
        // La serie secundaria sólo vale si tiene un punto por cada primaria.
        var valores2Ok = valores2.Count == n ? valores2 : [];
        bool doble = valores2Ok.Count == n && n > 0;
        // Con 31 días de ventas la rejilla se cubre de letras aunque cada letra
        // pida poco ancho: las etiquetas se muestran cada N y el resto cabe sólo en tooltip.
        var etiquetas = Etiquetas?.Cast<object>().Select(o => o?.ToString() ?? string.Empty).ToList() ?? [];

        // Values under half a cent count as zero. A period with only such values shows the empty
        // message instead of a flat chart.
        if (n == 0 || (valores.All(v => Math.Abs(v) < 0.005) && valores2Ok.All(v => Math.Abs(v) < 0.005)))
        {
            GraficaDibujo.MensajeVacio(this, dc, TextoVacio, Texto);
            return;
        }

        var area = AreaDatos();

        double maxRaw = Math.Max(0, valores.Max());
        // Sin serie secundaria la escala incluye siempre el 0. Con ella, la base
        // baja al máximo de la serie secundaria y todas las barras crecen
        // desde la misma recta de cero.
        double min = doble
            ? -Math.Max(0, valores2Ok.Max())
            : Math.Min(0, valores.Min());
        double max = maxRaw;
        // A zero range would divide by zero in Y, so it is widened to one unit.
        if (max - min < 0.0001) max = min + 1;

        // Worked example: max 950, min 0, with a nice step of 250. Then max becomes
        // ceil(950/250)*250 = 1000, min stays 0 and rango = 1000. Non-money steps are rounded up
        // to whole numbers so count labels stay integral.
        double paso = GraficaDibujo.PasoBonito((max - min) / 4);
        paso = EsMoneda ? Math.Max(1, paso) : Math.Max(1, Math.Ceiling(paso));
        max = Math.Ceiling(max / paso) * paso;
        min = Math.Floor(min / paso) * paso;
        // rango is at least one step, so Y never divides by zero.
        double rango = Math.Max(paso, max - min);

        // min maps to area.Bottom and max to area.Top. Base() is the pixel row of the zero line.
        double Y(double v) => area.Bottom - (v - min) / rango * area.Height;
        double Base() => Y(0);

        var rejilla = new Pen(Rejilla, 1) { DashStyle = new DashStyle([2, 4], 0) };
        rejilla.Freeze();
        var ejeBase = new Pen(Rejilla, 1);
        ejeBase.Freeze();
        // The half-step slack in the bound absorbs floating-point drift from repeated addition, so
        // the top line at max is still drawn.
        for (double v = min; v <= max + paso / 2; v += paso)
        {
            // Rounding and adding .5 puts a 1 px line on a pixel center so it renders crisp
            // instead of blurred across two rows.
            double y = Math.Round(Y(v)) + .5;
            // The line nearest zero is drawn solid as the axis; all others are dashed.
            dc.DrawLine(Math.Abs(v) < paso / 2 ? ejeBase : rejilla,
                new Point(area.Left, y), new Point(area.Right, y));
            var lbl = GraficaDibujo.Texto(this, EtiquetaEje(v), 11, Texto);
            dc.DrawText(lbl, new Point(area.Left - 10 - lbl.Width, y - lbl.Height / 2));
        }

        double ranura = area.Width / n;
        // Si cada día tuviera su ranura entera saldrían barras enormes; se deja
        // un espacio entre ranuras.
        double ancho = Math.Clamp(ranura * .56, 4, 40);
        double CentroX(int i) => area.Left + ranura * (i + .5);

        // The h < n check guards against a hover index left from a longer series.
        if (_indiceHover is int h && h < n)
        {
            // Faja completa del día bajo el cursor: señala el tramo aunque la barra no ocupe toda la ranura.
            var faja = Rejilla.Clone();
            faja.Opacity = .35;
            faja.Freeze();
            dc.DrawRoundedRectangle(faja, null,
                new Rect(area.Left + ranura * h + 2, area.Top, Math.Max(1, ranura - 4), area.Height), 6, 6);
        }

        // Axis labels are drawn only when there is exactly one label per value.
        if (etiquetas.Count == n)
        {
            // Paso que mantiene un margen entre letras vecinas.
            double anchoMax = etiquetas.Max(e => GraficaDibujo.Texto(this, e, 11, Texto).Width) + 8;
            // For example, with a widest label of 40 px plus 8 px margin = 48 and a 20 px slot,
            // cada = 3, so labels appear at indices 0, 3, 6 and so on.
            int cada = Math.Max(1, (int)Math.Ceiling(anchoMax / ranura));
            for (int i = 0; i < n; i += cada)
            {
                var lbl = GraficaDibujo.Texto(this, etiquetas[i], 11, Texto);
                // Clamping keeps the first and last labels inside the control instead of being cut
                // off at its edges.
                dc.DrawText(lbl, new Point(Math.Clamp(CentroX(i) - lbl.Width / 2, 0, Math.Max(0, ActualWidth - lbl.Width)), area.Bottom + 7));
            }
        }

        // Bars are scaled by progress, so at 0 they all sit on the zero line.
        double progreso = Math.Clamp(Progreso, 0, 1);
        double baseY = Base();
        for (int i = 0; i < n; i++)
        {
            // While hovering, every other bar is dimmed. Each PushOpacity is matched by the Pop
            // below.
            bool apagado = _indiceHover is int hover && hover != i;
            if (apagado) dc.PushOpacity(.45);

            double x = CentroX(i) - ancho / 2;

            // Only positive primary values get a bar. Zero and negative values leave the slot
            // empty. The height is at least 1 px.
            if (valores[i] > 0)
            {
                double arriba = Y(valores[i] * progreso);
                dc.DrawGeometry(Color1, null, Barra(new Rect(x, arriba, ancho, Math.Max(1, baseY - arriba)), true));
            }

            if (doble && valores2Ok[i] > 0)
            {
                // The secondary value is negated so its bar grows downward from the zero line by
                // the same scale.
                double abajo = Y(-valores2Ok[i] * progreso);
                dc.DrawGeometry(Color2, null, Barra(new Rect(x, baseY, ancho, Math.Max(1, abajo - baseY)), false));
            }

            if (apagado) dc.Pop();
        }

        // La tercera serie no se dibuja como barra: sólo aparece en el tooltip,
        // con Color2 si es negativa y Color3 si no. El tooltip se muestra una vez
        // terminada la animación.
        if (_indiceHover is int hv && hv < n && progreso >= .99)
        {
            var columnas = new List<(string Texto, Brush? Color)>
            {
                (hv < etiquetas.Count ? etiquetas[hv] : string.Empty, null),
                (Nombre1 + ": " + ValorTooltip(valores[hv]), Color1),
            };
            if (doble) columnas.Add((Nombre2 + ": " + ValorTooltip(valores2Ok[hv]), Color2));
            var valores3 = Sparkline.Leer(Valores3);
            if (valores3.Count == n)
                columnas.Add((Nombre3 + ": " + ValorTooltip(valores3[hv]), valores3[hv] < 0 ? Color2 : Color3));

            // The tooltip is anchored at the top of the hovered bar, or at the zero line when the
            // value is zero or negative.
            double topeX = Math.Min(Y(Math.Max(0, valores[hv])), baseY);
            GraficaDibujo.Tooltip(this, dc, columnas,
                new Point(CentroX(hv) + ancho / 2 - 8, topeX),
                area, FondoTooltip, TextoTooltip, Rejilla);
        }
    }

    private static Geometry Barra(Rect r, bool haciaArriba)
    {
        // Tapa redondeada en un extremo, recta contra el eje.
        double radio = Math.Min(4, Math.Min(r.Width / 2, r.Height));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            if (haciaArriba)
            {
                // The figure is closed and filled. Only the top corners are rounded, and the
                // bottom edge is the closing segment along the axis.
                ctx.BeginFigure(new Point(r.Left, r.Bottom), true, true);
                ctx.LineTo(new Point(r.Left, r.Top + radio), false, false);
                ctx.ArcTo(new Point(r.Left + radio, r.Top), new Size(radio, radio), 0, false, SweepDirection.Clockwise, false, false);
                ctx.LineTo(new Point(r.Right - radio, r.Top), false, false);
                ctx.ArcTo(new Point(r.Right, r.Top + radio), new Size(radio, radio), 0, false, SweepDirection.Clockwise, false, false);
                ctx.LineTo(new Point(r.Right, r.Bottom), false, false);
            }
            else
            {
                // This is the mirror image for downward bars: a flat top on the axis and rounded
                // corners at the bottom.
                ctx.BeginFigure(new Point(r.Left, r.Top), true, true);
                ctx.LineTo(new Point(r.Right, r.Top), false, false);
                ctx.LineTo(new Point(r.Right, r.Bottom - radio), false, false);
                ctx.ArcTo(new Point(r.Right - radio, r.Bottom), new Size(radio, radio), 0, false, SweepDirection.Clockwise, false, false);
                ctx.LineTo(new Point(r.Left + radio, r.Bottom), false, false);
                ctx.ArcTo(new Point(r.Left, r.Bottom - radio), new Size(radio, radio), 0, false, SweepDirection.Clockwise, false, false);
            }
        }
        // Freezing makes the geometry immutable and cheaper to render.
        geo.Freeze();
        return geo;
    }

}

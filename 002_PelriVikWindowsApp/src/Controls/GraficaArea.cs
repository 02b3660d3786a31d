/*
 * Renders an area or line chart straight in OnRender from one or two numeric series read through
 * Sparkline.Leer, with a dashed grid, a vertical axis labelled in round steps, thinned time labels
 * and a hover inspector. Setting Valores, Valores2 or Etiquetas moves the collection-change
 * subscription and calls Animar, which either animates Progreso from 0 to 1 or just invalidates.
 * OnRender clips the series to the left of the Progreso fraction, so the chart is revealed from
 * left to right. OnMouseMove turns the pointer X into the nearest point index kept in
 * _indiceHover, and OnRender draws the guide, markers and tooltip for it only once Progreso
 * reaches 0.99.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Gráfica de áreas con ejes: líneas suaves con rellenos de degradado (o solo
/// líneas con marcadores), eje vertical con rotulado automático, etiquetas a lo
/// largo del eje horizontal y tooltip interactivo al pasar el puntero. <see cref="Progreso"/>
/// (0→1) recorta la revelación horizontal para que la animación dibuje de izquierda
/// a derecha.
/// </summary>
public sealed class GraficaArea : FrameworkElement
{
    /// <summary>
    /// Index of the point nearest the pointer, or null after the pointer leaves; OnMouseMove only
    /// redraws when this value changes.
    /// </summary>
    private int? _indiceHover;
    /// <summary>
    /// Start time of the last reveal animation; changes within 200 ms of it only redraw, so a burst
    /// of collection edits does not restart the reveal each time.
    /// </summary>
    private DateTime _ultimaAnimacion = DateTime.MinValue;
    private static readonly CultureInfo EsMx = new("es-MX");
    /// <summary>
    /// Margins around the plot rectangle in device-independent pixels: 56 on the left holds the
    /// axis labels drawn 10 px left of the plot, and 26 at the bottom holds the time labels drawn 7
    /// px below it.
    /// </summary>
    private const double IzquierdaEje = 56, AbajoEje = 26, Arriba = 12, Derecha = 12;

    /// <summary>
    /// Every property registered here uses AffectsRender, so any change to it, Progreso included,
    /// triggers OnRender.
    /// </summary>
    private static DependencyProperty Reg(string nombre, Type tipo, object? defecto,
        PropertyChangedCallback? cb = null) => DependencyProperty.Register(nombre, tipo, typeof(GraficaArea),
        new FrameworkPropertyMetadata(defecto, FrameworkPropertyMetadataOptions.AffectsRender, cb));

    public static readonly DependencyProperty ValoresProperty = Reg(nameof(Valores), typeof(IEnumerable), null, AlCambiarSerie);
    public static readonly DependencyProperty Valores2Property = Reg(nameof(Valores2), typeof(IEnumerable), null, AlCambiarSerie);

    /// <summary>Si los valores son dinero. False = conteos enteros.</summary>
    public static readonly DependencyProperty EsMonedaProperty = Reg(nameof(EsMoneda), typeof(bool), true);
    public static readonly DependencyProperty EtiquetasProperty = Reg(nameof(Etiquetas), typeof(IEnumerable), null, AlCambiarSerie);
    public static readonly DependencyProperty Color1Property = Reg(nameof(Color1), typeof(Brush), Brushes.DodgerBlue);
    public static readonly DependencyProperty Color2Property = Reg(nameof(Color2), typeof(Brush), Brushes.MediumSeaGreen);
    public static readonly DependencyProperty Nombre1Property = Reg(nameof(Nombre1), typeof(string), "Serie 1");
    public static readonly DependencyProperty Nombre2Property = Reg(nameof(Nombre2), typeof(string), "Serie 2");
    public static readonly DependencyProperty TextoProperty = Reg(nameof(Texto), typeof(Brush), Brushes.Gray);
    public static readonly DependencyProperty RejillaProperty = Reg(nameof(Rejilla), typeof(Brush), Brushes.LightGray);
    public static readonly DependencyProperty FondoTooltipProperty = Reg(nameof(FondoTooltip), typeof(Brush), Brushes.White);
    public static readonly DependencyProperty TextoTooltipProperty = Reg(nameof(TextoTooltip), typeof(Brush), Brushes.Black);
    /// <summary>
    /// The default of 1 shows the whole chart when no animation has run.
    /// </summary>
    public static readonly DependencyProperty ProgresoProperty = Reg(nameof(Progreso), typeof(double), 1.0);

    /// <summary>Dibuja solo líneas con marcadores, sin relleno de área.</summary>
    public static readonly DependencyProperty SoloLineasProperty = Reg(nameof(SoloLineas), typeof(bool), false);
    public static readonly DependencyProperty TextoVacioProperty = Reg(nameof(TextoVacio), typeof(string),
        "Sin datos suficientes en este periodo");

    public IEnumerable? Valores { get => (IEnumerable?)GetValue(ValoresProperty); set => SetValue(ValoresProperty, value); }
    public IEnumerable? Valores2 { get => (IEnumerable?)GetValue(Valores2Property); set => SetValue(Valores2Property, value); }
    public bool EsMoneda { get => (bool)GetValue(EsMonedaProperty); set => SetValue(EsMonedaProperty, value); }

    /// <summary>Forma corta con signo de peso en modo moneda; sin él si son conteos.</summary>
    private string EtiquetaEje(double v) => EsMoneda ? MonedaCorta(v) : NumeroCorto(v);
    private string ValorTooltip(double v) => EsMoneda ? Converters.MonedaMxConverter.Formatear(v) : v.ToString("N0", EsMx);

    /// <summary>"1.2k": quita el signo de peso de la forma corta.</summary>
    public static string NumeroCorto(double v) => MonedaCorta(v).Replace("$", string.Empty);
    public IEnumerable? Etiquetas { get => (IEnumerable?)GetValue(EtiquetasProperty); set => SetValue(EtiquetasProperty, value); }
    public Brush Color1 { get => (Brush)GetValue(Color1Property); set => SetValue(Color1Property, value); }
    public Brush Color2 { get => (Brush)GetValue(Color2Property); set => SetValue(Color2Property, value); }
    public string Nombre1 { get => (string)GetValue(Nombre1Property); set => SetValue(Nombre1Property, value); }
    public string Nombre2 { get => (string)GetValue(Nombre2Property); set => SetValue(Nombre2Property, value); }
    public string TextoVacio { get => (string)GetValue(TextoVacioProperty); set => SetValue(TextoVacioProperty, value); }
    public Brush Texto { get => (Brush)GetValue(TextoProperty); set => SetValue(TextoProperty, value); }
    public Brush Rejilla { get => (Brush)GetValue(RejillaProperty); set => SetValue(RejillaProperty, value); }
    public Brush FondoTooltip { get => (Brush)GetValue(FondoTooltipProperty); set => SetValue(FondoTooltipProperty, value); }
    public Brush TextoTooltip { get => (Brush)GetValue(TextoTooltipProperty); set => SetValue(TextoTooltipProperty, value); }
    public double Progreso { get => (double)GetValue(ProgresoProperty); set => SetValue(ProgresoProperty, value); }
    public bool SoloLineas { get => (bool)GetValue(SoloLineasProperty); set => SetValue(SoloLineasProperty, value); }

    public GraficaArea()
    {
        Cursor = Cursors.Cross;
        ClipToBounds = true;
    }

    /// <summary>
    /// Moves the CollectionChanged handler from the old collection to the new one, so edits made
    /// inside an observable collection also redraw the chart, then starts the reveal.
    /// </summary>
    private static void AlCambiarSerie(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grafica = (GraficaArea)d;
        if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged viejo)
            viejo.CollectionChanged -= grafica.AlCambiarColeccion;
        if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged nuevo)
            nuevo.CollectionChanged += grafica.AlCambiarColeccion;
        grafica.Animar();
    }

    /// <summary>
    /// Cambios dentro de la colección: la animación se difiere al despachador con
    /// prioridad de fondo.
    /// </summary>
    private void AlCambiarColeccion(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(Animar), System.Windows.Threading.DispatcherPriority.Background);

    /// <summary>
    /// Only invalidates, with no reveal, when the system turns client-area animations off or when
    /// the previous reveal started less than 200 ms ago.
    /// </summary>
    private void Animar()
    {
        if (!SystemParameters.ClientAreaAnimation || (DateTime.Now - _ultimaAnimacion).TotalMilliseconds < 200)
        {
            InvalidateVisual();
            return;
        }
        _ultimaAnimacion = DateTime.Now;
        // A 900 ms ease-out from 0 to 1 on Progreso; every frame re-renders because the property
        // is AffectsRender.
        BeginAnimation(ProgresoProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(900))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // With fewer than two points there is no gap to map the pointer onto, and OnRender shows
        // the empty message anyway.
        var n = Sparkline.Leer(Valores).Count;
        if (n < 2) return;
        var area = AreaDatos();
        // Pointer X becomes a fraction of the plot width, scaled to n-1 gaps and rounded to the
        // nearest point; for example width 400, n 5 and X 170 px into the plot give 1.7, which
        // rounds to index 2, and the clamp handles a pointer over the margins.
        var indice = (int)Math.Round((e.GetPosition(this).X - area.Left) / area.Width * (n - 1));
        indice = Math.Clamp(indice, 0, n - 1);
        if (indice != _indiceHover)
        {
            _indiceHover = indice;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _indiceHover = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Width and height are floored at 1, so the pixel mappings and the hover mapping never divide
    /// by zero on a tiny control.
    /// </summary>
    private Rect AreaDatos() => new(IzquierdaEje, Arriba,
        Math.Max(1, ActualWidth - IzquierdaEje - Derecha),
        Math.Max(1, ActualHeight - Arriba - AbajoEje));

    /// <summary>Forma corta de moneda para ejes y etiquetas: "$720k", "$1.3M".</summary>
    public static string MonedaCorta(double v)
    {
        // Formats the absolute value and puts the sign back at the end, so -1500 gives "-$1.5k",
        // 720000 gives "$720k" and 999 gives "$999".
        var a = Math.Abs(v);
        string cuerpo;
        if (a >= 1_000_000)
            cuerpo = (a / 1_000_000).ToString("0.#", EsMx) + "M";
        else if (a >= 1000)
            cuerpo = (a / 1000).ToString("0.#", EsMx) + "k";
        else
            cuerpo = a.ToString("0", EsMx);
        return (v < 0 ? "-$" : "$") + cuerpo;
    }

    private FormattedText Texto_(string s, double tam, Brush color, bool negrita = false) =>
        GraficaDibujo.Texto(this, s, tam, color, negrita);

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole control makes WPF hit-test empty space, so mouse moves
        // register away from the drawn shapes too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var y1 = Sparkline.Leer(Valores);
        var y2 = Sparkline.Leer(Valores2);
        // Null label items become empty strings.
        var etiquetas = Etiquetas?.Cast<object>().Select(o => o?.ToString() ?? string.Empty).ToList() ?? new List<string>();
        var n = y1.Count;

        // Below 80×60 nothing is drawn, not even the empty-state message.
        if (ActualWidth < 80 || ActualHeight < 60) return;
        // Fewer than two points shows TextoVacio; otherwise, if every value in both series is
        // under 0.005 in magnitude, a fixed no-movement message is shown. An empty second series
        // passes All trivially.
        if (n < 2 || (y1.All(v => Math.Abs(v) < 0.005) && y2.All(v => Math.Abs(v) < 0.005)))
        {
            GraficaDibujo.MensajeVacio(this, dc, n < 2 ? TextoVacio : "Sin movimientos en este periodo", Texto);
            return;
        }

        var area = AreaDatos();
        // The second series affects the scale only when its length matches the first; otherwise it
        // is ignored here and puntos2 stays null.
        var todos = y1.Concat(y2 is { Count: var c } && c == n ? y2 : Enumerable.Empty<double>()).ToList();
        var max = todos.Max();
        // The minimum always includes 0, so all-positive data fills down to a zero baseline, while
        // negative values extend the axis below it.
        var min = Math.Min(0, todos.Min());
        // Reached when every value is the same non-positive number, e.g. all -5; this gives a
        // nonzero range of 100 for money or 4 for counts.
        if (max <= min) max = min + (EsMoneda ? 100 : 4);

        // Pasos "bonitos"; en modo conteo el paso es entero.
        double paso = GraficaDibujo.PasoBonito((max - min) / 4);
        // In count mode the step is rounded up to a whole number; both modes use at least 1. For
        // example max 37 and min 0 give a raw 9.25, which PasoBonito turns into 10.
        paso = EsMoneda ? Math.Max(1, paso) : Math.Max(1, Math.Ceiling(paso));
        // Pushes max up and min down to multiples of the step, so the top and bottom gridlines sit
        // on the plot edges; 37 becomes 40, giving lines at 0, 10, 20, 30 and 40.
        max = Math.Ceiling(max / paso) * paso;
        min = Math.Floor(min / paso) * paso;
        var rango = max - min;

        // YDe puts min at area.Bottom and max at area.Top; XDe spaces the n points evenly, with
        // the first at the left edge and the last at the right.
        double YDe(double v) => area.Bottom - (v - min) / rango * area.Height;
        double XDe(int i) => area.Left + i * area.Width / (n - 1);

        // Rejilla + eje vertical.
        var rejilla = new Pen(Rejilla, 1) { DashStyle = new DashStyle([2, 4], 0) }; rejilla.Freeze();
        // The half-step slack absorbs floating-point drift from repeated additions, so the top
        // gridline is not skipped.
        for (double val = min; val <= max + paso / 2; val += paso)
        {
            // Medio píxel para 1px nítido (el borde fino).
            var yLinea = Math.Round(YDe(val)) + 0.5;
            dc.DrawLine(rejilla, new Point(area.Left, yLinea), new Point(area.Right, yLinea));
            var lb = Texto_(EtiquetaEje(val), 11, Texto);
            // The label is right-aligned 10 px left of the plot and centred vertically on its
            // gridline.
            dc.DrawText(lb, new Point(area.Left - 10 - lb.Width, yLinea - lb.Height / 2));
        }

        // Ejes de tiempo: se muestran pocas etiquetas para no encimarse.
        if (etiquetas.Count == n)
        {
            // About six labels at most: the step is ceil(n/6), so n 30 labels indices 0, 5 and so
            // on up to 25. Labels are drawn only when their count equals n.
            var paso_e = Math.Max(1, (int)Math.Ceiling(n / 6.0));
            for (var i = 0; i < n; i += paso_e)
            {
                var tl = Texto_(etiquetas[i], 11, Texto);
                // Centred under its point but clamped inside the control, so the first and last
                // labels are not cut off.
                dc.DrawText(tl, new Point(Math.Clamp(XDe(i) - tl.Width / 2, 0, Math.Max(0, ActualWidth - tl.Width)), area.Bottom + 7));
            }
        }

        var puntos = y1.Select((v, i) => new Point(XDe(i), YDe(v))).ToList();
        var puntos2 = y2.Count == n ? y2.Select((v, i) => new Point(XDe(i), YDe(v))).ToList() : null;

        // El relleno y las líneas solo se muestran a la izquierda de Progreso: la
        // animación revela la gráfica de izquierda a derecha.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0,
            area.Left + area.Width * Math.Clamp(Progreso, 0, 1) + 2, ActualHeight)));
        // The second series is drawn first, so the primary series sits on top of it.
        if (SoloLineas)
        {
            if (puntos2 != null)
                DibujarLinea(dc, puntos2, Color2, n);
            DibujarLinea(dc, puntos, Color1, n);
        }
        else
        {
            if (puntos2 != null)
                DibujarSerie(dc, puntos2, Color2, area, opacidad: 0.14, grosor: 2);
            DibujarSerie(dc, puntos, Color1, area, opacidad: 0.30, grosor: 2.5);
        }
        // Ends the reveal clip, so the inspector and tooltip are not clipped.
        dc.Pop();

        // Inspector: guía vertical + punto sobre la serie + tooltip.
        if (_indiceHover is int i1 && i1 < n && Progreso >= 0.99)
        {
            // The guide uses the Texto brush, dashed 3 on and 3 off, across the full plot height.
            var xGuia = XDe(i1);
            var guia = new Pen(Texto, 1) { DashStyle = new DashStyle([3, 3], 0) };
            dc.DrawLine(guia, new Point(xGuia, area.Top), new Point(xGuia, area.Bottom));
            if (puntos2 != null) Punto(dc, puntos2[i1], Color2);
            Punto(dc, puntos[i1], Color1);

            var lineas = new List<(string Texto, Brush? Color)>
            {
                (i1 < etiquetas.Count ? etiquetas[i1] : string.Empty, null),
                (Nombre1 + ": " + ValorTooltip(y1[i1]), Color1),
            };
            if (puntos2 != null) lineas.Add((Nombre2 + ": " + ValorTooltip(y2![i1]), Color2));
            // Anchors the tooltip at the higher of the two points (the smaller Y); with no second
            // series the MaxValue fallback leaves the primary point.
            DibujarTooltip(dc, lineas, new Point(xGuia, Math.Min(puntos[i1].Y, puntos2?[i1].Y ?? double.MaxValue)), area);
        }
    }

    /// <summary>
    /// Fills the smooth curve, closed down to area.Bottom, with a gradient, then strokes the same
    /// curve unclosed on top, so the fill has no outline along the bottom.
    /// </summary>
    private static void DibujarSerie(DrawingContext dc, List<Point> puntos, Brush color, Rect area,
        double opacidad, double grosor)
    {
        dc.DrawGeometry(Sparkline.DegradadoDe(color, opacidad), null,
            Sparkline.Trazo(puntos, suave: true, cerrarHasta: area.Bottom, area.Top, area.Bottom));
        var pen = new Pen(color, grosor) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, pen, Sparkline.Trazo(puntos, suave: true, cerrarHasta: null, area.Top, area.Bottom));
    }

    /// <summary>Línea quebrada con un marcador por punto (datos discretos).</summary>
    private static void DibujarLinea(DrawingContext dc, List<Point> puntos, Brush color, int n)
    {
        var pen = new Pen(color, 2.2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, pen, Sparkline.Trazo(puntos, suave: false, cerrarHasta: null, 0, 0));
        // Markers are skipped above 40 points.
        if (n > 40) return;
        foreach (var p in puntos)
            dc.DrawEllipse(color, null, p, 3.2, 3.2);
    }

    /// <summary>
    /// A soft gradient halo of radius 9 under a white dot of radius 4.5 with a coloured ring.
    /// </summary>
    private static void Punto(DrawingContext dc, Point p, Brush color)
    {
        dc.DrawEllipse(Sparkline.DegradadoDe(color, 0.35), null, p, 9, 9);
        dc.DrawEllipse(Brushes.White, new Pen(color, 2.5), p, 4.5, 4.5);
    }

    /// <summary>
    /// The grid brush doubles as the tooltip border.
    /// </summary>
    private void DibujarTooltip(DrawingContext dc, List<(string Texto, Brush? Color)> lineas, Point ancla, Rect area) =>
        GraficaDibujo.Tooltip(this, dc, lineas, ancla, area, FondoTooltip, TextoTooltip, Rejilla);
}

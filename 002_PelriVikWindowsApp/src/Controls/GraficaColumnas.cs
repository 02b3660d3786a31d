/*
 * Draws a WPF column chart from numeric series set through dependency properties: one or two bar
 * series side by side, an optional series shown only in the tooltip, per-slot labels, and a dashed
 * grid with scale labels. Replacing a series, or editing a collection that raises
 * CollectionChanged, restarts a 0→1 animation of Progreso. Because every property is registered
 * with AffectsRender, each animation frame redraws through OnRender, which scales the bars to the
 * largest value and grows them one after another. OnMouseMove and OnMouseLeave keep the hovered
 * slot in _indiceHover, which OnRender reads to dim the other bars and to place the tooltip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelriVik.Windows.App.Converters;

namespace PelriVik.Windows.App.Controls
{
    /// <summary>
    /// All drawing happens in OnRender. Slot count, scale and hover all come from the length of
    /// Valores, and the other series are used only when their length matches it.
    /// </summary>
    public sealed class GraficaColumnas : FrameworkElement
    {
        /// <summary>
        /// Slot under the pointer, or null when the pointer is outside the data area or has left
        /// the control; any non-null value dims every other slot.
        /// </summary>
        private int? _indiceHover;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call to Animar always runs a full animation.
        /// </summary>
        private DateTime _ultimaAnimacion;
        /// <summary>
        /// Culture used for the "N0" tooltip format when EsMoneda is false, so digit grouping
        /// follows es-MX.
        /// </summary>
        private static readonly CultureInfo EsMx = new CultureInfo("es-MX");

        // Una serie de barras.
        public static readonly DependencyProperty ValoresProperty = Reg(
            nameof(Valores), typeof(IEnumerable), null, AlCambiarSerie);

        // Serie que no se dibuja: solo aparece en el tooltip, con Nombre2 y Color2.
        public static readonly DependencyProperty Valores2Property = Reg(
            nameof(Valores2), typeof(IEnumerable), null, AlCambiarSerie);

        public static readonly DependencyProperty ColorProperty = Reg(
            nameof(Color), typeof(Brush), Brushes.RoyalBlue);

        public static readonly DependencyProperty PistaProperty = Reg(
            nameof(Pista), typeof(Brush), Brushes.Gainsboro);

        public static readonly DependencyProperty Nombre1Property = Reg(
            nameof(Nombre1), typeof(string), "Serie 1");

        public static readonly DependencyProperty Nombre2Property = Reg(
            nameof(Nombre2), typeof(string), "Serie 2");

        // La segunda serie de barras: otra columna junto a la primera en cada ranura.
        public static readonly DependencyProperty ValoresBProperty = Reg(
            nameof(ValoresB), typeof(IEnumerable), null, AlCambiarSerie);

        public static readonly DependencyProperty ColorBProperty = Reg(
            nameof(ColorB), typeof(Brush), Brushes.IndianRed);

        public static readonly DependencyProperty NombreBProperty = Reg(
            nameof(NombreB), typeof(string), "Serie B");

        /// <summary>
        /// A null default makes the tooltip fall back to the Texto brush for Nombre2, unless that
        /// value is negative.
        /// </summary>
        public static readonly DependencyProperty Color2Property = Reg(
            nameof(Color2), typeof(Brush), null);

        // Etiqueta de cada barra, en orden.
        public static readonly DependencyProperty EtiquetasProperty = Reg(
            nameof(Etiquetas), typeof(IEnumerable), null, AlCambiarSerie);

        // Sin moneda, el eje usa la abreviatura numérica y el tooltip "N0" en vez de
        // la abreviatura de moneda.
        public static readonly DependencyProperty EsMonedaProperty = Reg(
            nameof(EsMoneda), typeof(bool), true);

        // Sin ejes: solo las barras, sin etiquetas ni tooltip.
        public static readonly DependencyProperty MostrarEjesProperty = Reg(
            nameof(MostrarEjes), typeof(bool), true);

        public static readonly DependencyProperty TextoProperty = Reg(
            nameof(Texto), typeof(Brush), Brushes.Gray);

        public static readonly DependencyProperty RejillaProperty = Reg(
            nameof(Rejilla), typeof(Brush), Brushes.LightGray);

        public static readonly DependencyProperty FondoTooltipProperty = Reg(
            nameof(FondoTooltip), typeof(Brush), Brushes.White);

        public static readonly DependencyProperty TextoTooltipProperty = Reg(
            nameof(TextoTooltip), typeof(Brush), Brushes.Black);

        /// <summary>
        /// Shown only with axes, when Valores is empty or every bar is at or below 0.005.
        /// </summary>
        public static readonly DependencyProperty TextoVacioProperty = Reg(
            nameof(TextoVacio), typeof(string), "Sin movimientos en este periodo");

        // 0 → 1 cuando cambia la serie.
        public static readonly DependencyProperty ProgresoProperty = Reg(
            nameof(Progreso), typeof(double), 0d);

        /// <summary>
        /// Animar does nothing before the control is loaded, so the Loaded handler runs the first
        /// animation once the element is in the tree.
        /// </summary>
        public GraficaColumnas()
        {
            // Al encoger la ventana una barra puede salirse por la derecha: el lienzo la recorta.
            ClipToBounds = true;
            Loaded += (_, _) => Animar();
        }

        public IEnumerable Valores
        {
            get => (IEnumerable)GetValue(ValoresProperty);
            set => SetValue(ValoresProperty, value);
        }

        public IEnumerable Valores2
        {
            get => (IEnumerable)GetValue(Valores2Property);
            set => SetValue(Valores2Property, value);
        }

        public IEnumerable ValoresB
        {
            get => (IEnumerable)GetValue(ValoresBProperty);
            set => SetValue(ValoresBProperty, value);
        }

        public Brush ColorB
        {
            get => (Brush)GetValue(ColorBProperty);
            set => SetValue(ColorBProperty, value);
        }

        public string NombreB
        {
            get => (string)GetValue(NombreBProperty);
            set => SetValue(NombreBProperty, value);
        }

        public Brush Color2
        {
            get => (Brush)GetValue(Color2Property);
            set => SetValue(Color2Property, value);
        }

        public IEnumerable Etiquetas
        {
            get => (IEnumerable)GetValue(EtiquetasProperty);
            set => SetValue(EtiquetasProperty, value);
        }

        public bool EsMoneda
        {
            get => (bool)GetValue(EsMonedaProperty);
            set => SetValue(EsMonedaProperty, value);
        }

        public bool MostrarEjes
        {
            get => (bool)GetValue(MostrarEjesProperty);
            set => SetValue(MostrarEjesProperty, value);
        }

        public Brush Color
        {
            get => (Brush)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public Brush Pista
        {
            get => (Brush)GetValue(PistaProperty);
            set => SetValue(PistaProperty, value);
        }

        public string Nombre1
        {
            get => (string)GetValue(Nombre1Property);
            set => SetValue(Nombre1Property, value);
        }

        public string Nombre2
        {
            get => (string)GetValue(Nombre2Property);
            set => SetValue(Nombre2Property, value);
        }

        public Brush Texto
        {
            get => (Brush)GetValue(TextoProperty);
            set => SetValue(TextoProperty, value);
        }

        public Brush Rejilla
        {
            get => (Brush)GetValue(RejillaProperty);
            set => SetValue(RejillaProperty, value);
        }

        public Brush FondoTooltip
        {
            get => (Brush)GetValue(FondoTooltipProperty);
            set => SetValue(FondoTooltipProperty, value);
        }

        public Brush TextoTooltip
        {
            get => (Brush)GetValue(TextoTooltipProperty);
            set => SetValue(TextoTooltipProperty, value);
        }

        public string TextoVacio
        {
            get => (string)GetValue(TextoVacioProperty);
            set => SetValue(TextoVacioProperty, value);
        }

        public double Progreso
        {
            get => (double)GetValue(ProgresoProperty);
            set => SetValue(ProgresoProperty, value);
        }
        /// <summary>
        /// AffectsRender on every property means any change invalidates the drawing, including each
        /// frame of the Progreso animation. Only the four collection properties pass the
        /// AlCambiarSerie callback.
        /// </summary>
        private static DependencyProperty Reg(string nombre, Type tipo, object defecto,
            PropertyChangedCallback cb = null) =>
            DependencyProperty.Register(nombre, tipo, typeof(GraficaColumnas),
                new FrameworkPropertyMetadata(
                    defecto,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    cb));
        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one. Without
        /// this, in-place edits would not animate, and a replaced collection would keep triggering
        /// this chart.
        /// </summary>
        private static void AlCambiarSerie(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var g = (GraficaColumnas)d;
            if (e.OldValue is INotifyCollectionChanged viejo)
                viejo.CollectionChanged -= g.AlCambiarColeccion;
            if (e.NewValue is INotifyCollectionChanged nuevo)
                nuevo.CollectionChanged += g.AlCambiarColeccion;
            g.Animar();
        }

        // Diferido: varios cambios seguidos de la colección terminan en una sola animación.
        private void AlCambiarColeccion(object sender, NotifyCollectionChangedEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(Animar), DispatcherPriority.Background);

        /// <summary>
        /// Restarts Progreso at 0 and eases it to 1 over 900 ms with a quartic ease-out. When
        /// client-area animations are turned off in system settings, it removes any running
        /// animation and jumps straight to 1.
        /// </summary>
        private void Animar()
        {
            if (!IsLoaded) return;
            if (!SystemParameters.ClientAreaAnimation)
            {
                // Sin animaciones del sistema: directo al valor final
                BeginAnimation(ProgresoProperty, null);
                Progreso = 1;
                return;
            }
            // A mitad de una no se inicia otra (se vería temblar): de ahí basta
            // InvalidateVisual para redibujar con el progreso actual
            if ((DateTime.Now - _ultimaAnimacion).TotalMilliseconds < 250)
            {
                InvalidateVisual();
                return;
            }
            // Only a started animation updates the timestamp, so calls within 250 ms of it just
            // redraw at the current progress.
            _ultimaAnimacion = DateTime.Now;

            BeginAnimation(ProgresoProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(900))
            {
                EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut }
            });
        }
        // Lo que el eje de escalas necesita para saber dónde empiezan las barras.
        private double IzquierdaEje => MostrarEjes ? 48 : 0;
        /// <summary>
        /// The 48 px on the left hold the scale labels and these 28 px at the bottom hold the X
        /// labels; without axes both are 0.
        /// </summary>
        private double AbajoEje => MostrarEjes ? 28 : 0;

        /// <summary>
        /// With axes, a 400×200 control gives x 48, y 10, width 352 and height 162 (200−28−10).
        /// Math.Max(1, …) keeps both sizes positive so later divisions by the width or height never
        /// hit zero.
        /// </summary>
        private Rect AreaDatos() => new Rect(
            x: IzquierdaEje,
            y: MostrarEjes ? 10 : 0,
            width: Math.Max(1, ActualWidth - IzquierdaEje),
            height: Math.Max(1, ActualHeight - AbajoEje - (MostrarEjes ? 10 : 0)));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!MostrarEjes) return;   // sin ejes no hay tooltip
            // The slot count comes from Valores alone, matching the layout in OnRender.
            int n = Sparkline.Leer(Valores).Count;
            if (n == 0) return;

            var area = AreaDatos();
            // The slot is the offset into the area divided by the slot width. With Left 48, Width
            // 352 and n = 8, slots are 44 px wide and x = 140 gives 92/44 = 2.09, so slot 2. The
            // clamp turns x == Right, which would give n, into n−1.
            var indice = e.GetPosition(this) is { X: var x } && x >= area.Left && x <= area.Right
                ? (int?)Math.Clamp((int)((x - area.Left) / (area.Width / n)), 0, n - 1)
                : null;
            // Redraws only when the slot changes, not on every pixel the pointer moves.
            if (indice == _indiceHover) return;
            _indiceHover = indice;
            // Setting null returns the cursor to the one inherited from the parent.
            Cursor = indice != null ? Cursors.Hand : null;
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _indiceHover = null;
            InvalidateVisual();
        }

        // El eje de escalas lleva abreviatura para no saturarlo  — la barra sí muestra su
        // valor completo, en el tooltip
        private string EtiquetaEje(double v) => EsMoneda
            ? GraficaArea.MonedaCorta(v)
            : GraficaArea.NumeroCorto(v);

        /// <summary>
        /// Tooltip values are shown in full, either with the currency converter's format or as a
        /// grouped integer.
        /// </summary>
        private string ValorTooltip(double v) => EsMoneda
            ? MonedaMxConverter.Formatear(v)
            : v.ToString("N0", EsMx);

        /// <summary>
        /// The transparent rectangle over the whole control makes every point hit-testable, so
        /// OnMouseMove also fires over empty space between bars.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // Fondo transparente en toda el área.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

            // Below 20 px in either direction, only the background is drawn.
            if (ActualWidth < 20 || ActualHeight < 20) return;

            var v = Sparkline.Leer(Valores);
            var v2 = Sparkline.Leer(Valores2);
            int n = v.Count;
            // The tooltip-only series is dropped unless it has exactly one value per slot.
            var forma = v2.Count == n ? v2 : new List<double>();
            var valoresB = Sparkline.Leer(ValoresB); // una serie de otro largo que Valores se descarta
            var valB = valoresB.Count == n ? valoresB : new List<double>();

            // Only a second series of the same length as Valores, with at least one slot, switches
            // the layout to paired columns.
            bool dosSeries = valB.Count == n && n > 0;
            // Labels become strings, with null items as empty text. A missing Etiquetas gives an
            // empty list, which skips the X labels.
            var lbls = Etiquetas?.Cast<object>().Select(o => o?.ToString() ?? string.Empty).ToList() ?? new List<string>();

            // When valB is empty its All is true, so then only Valores decides. An "empty" chart
            // still draws its tracks and grid, and the message goes on top.
            bool vacia = n == 0 || v.All(x => x <= 0.005 && valB.All(y => y <= 0.005));
            // With no slots there are no tracks to draw, only the message.
            if (n == 0)
            {
                if (MostrarEjes) GraficaDibujo.MensajeVacio(this, dc, TextoVacio, Texto);
                return;
            }

            var area = AreaDatos();
            // Con dos series la escala cubre la mayor de ambas.
            double max = Math.Max(1e-4, Math.Max(v.Max(), dosSeries ? valB.Max() : 0));

            if (MostrarEjes)
            {
                // Líneas discontinuas de la rejilla, cada una con su etiqueta
                double paso = GraficaDibujo.PasoBonito(max / 4);
                // With currency the step is at least 1. Otherwise it is also rounded up to a whole
                // number, so counts never get fractional grid labels.
                paso = EsMoneda ? Math.Max(1d, paso) : Math.Max(1, Math.Ceiling(paso));
                // With max 870 and a step of 250, max becomes ceil(3.48) × 250 = 1000, giving
                // lines at 0, 250, 500, 750 and 1000.
                max = Math.Max(paso, Math.Ceiling(max / paso) * paso);  // la barra más alta siempre alcanza la última señal
                var pluma = new Pen(Rejilla, 1) { DashStyle = new DashStyle(new[] { 2d, 5d }, 0) };
                pluma.Freeze();
                // The paso/2 margin absorbs floating-point drift from repeated addition, so the
                // top line at max is still drawn.
                for (double t = 0; t <= max + paso / 2; t += paso)
                {
                    // Rounding plus 0.5 puts the 1 px line on a pixel centre so it stays sharp.
                    double y = Math.Round(area.Bottom - t / max * area.Height) + 0.5;
                    dc.DrawLine(pluma, new Point(area.Left, y), new Point(area.Right, y));
                    var texto = GraficaDibujo.Texto(this, EtiquetaEje(t), 11, Texto);
                    // Scale labels are right-aligned 10 px to the left of the data area and
                    // vertically centred on their line.
                    dc.DrawText(texto, new Point(area.Left - 10 - texto.Width, y - texto.Height / 2));
                }
            }

            double ranura = area.Width / n;
            // Share of the slot used by a single bar: wider with axes, and wider still past 12
            // slots.
            double fraccion = MostrarEjes ? (n <= 12 ? .62 : .7) : .55;
            // For a 44 px slot, paired columns are 13.2 px each (cap 30). A single bar with axes
            // and n ≤ 12 is 27.28 px (cap 64, or 12 without axes). Neither is ever under 2 px.
            double ancho = dosSeries
                ? Math.Max(2, Math.Min(30, ranura * 0.30))
                : Math.Max(2, Math.Min(MostrarEjes ? 64 : 12, ranura * fraccion));
            // The gap separates the two columns of a pair and is at least 3 px.
            double gap = dosSeries ? Math.Max(3, ancho * 0.2) : 0;
            // Without axes the radius is half the width, so the ends are fully round. With axes it
            // is capped at 12.
            double radio = Math.Min(MostrarEjes ? 12d : ancho / 2, ancho / 2);
            double Centro(int i) => area.Left + ranura * (i + .5);

            // Always draws the full-height track in Pista, then the value bar from the bottom,
            // scaled by this bar's progress p and at half opacity when another slot is hovered.
            void Barra(double x, double valor, Brush color, double p, bool atenuar)
            {
                dc.DrawRoundedRectangle(Pista, null,
                    new Rect(x, area.Top, ancho, area.Height), radio, radio);
                if (valor <= 0 || p <= 0) return;
                // A minimum height of 2×radio keeps small positive values visible as a full
                // rounded cap. For example, 5 against max 1000 in 162 px would be 0.81 px but
                // becomes 2×radio.
                double alto = Math.Max(radio * 2, valor / max * area.Height) * p;
                if (atenuar) dc.PushOpacity(0.5);
                dc.DrawRoundedRectangle(color, null,
                    new Rect(x, area.Bottom - alto, ancho, alto),
                    Math.Min(radio, alto / 2), Math.Min(radio, alto / 2));
                if (atenuar) dc.Pop();
            }

            // Etiquetas del eje X: si no caben todas en su ranura, se salta alguna.
            if (MostrarEjes && lbls.Count == n)
            {
                double mayor = lbls.Max(e => GraficaDibujo.Texto(this, e, 11, Texto).Width) + 10;
                // With the widest label at 60 px plus 10 of padding and 44 px slots, salto is
                // ceil(1.59) = 2, so every other label is drawn.
                int salto = Math.Max(1, (int)Math.Ceiling(mayor / ranura));
                for (int i = 0; i < n; i += salto)
                {
                    var t = GraficaDibujo.Texto(this, lbls[i], 11, Texto);
                    dc.DrawText(t, new Point(
                        Math.Clamp(Centro(i) - t.Width / 2, 0, Math.Max(0, ActualWidth - t.Width)),
                        area.Bottom + 9));
                }
            }

            double k = Math.Clamp(Progreso, 0, 1);
            for (int i = 0; i < n; i++)
            {
                // Cada barra sube un poco después de la anterior
                double a = n > 1 ? (double)i / n * .35 : 0;
                double p = Math.Clamp((k - a) / (1 - a), 0, 1);
                // With no slot hovered, no bar is dimmed.
                bool tenue = _indiceHover is { } h && h != i;
                if (dosSeries)
                {
                    // Serie B a la derecha de la primera — ambas parten de la
                    // misma recta base (area.Bottom), así que se ven como dos columnas hermanas
                    Barra(Centro(i) - gap / 2 - ancho, v[i], Color, p, tenue);
                    Barra(Centro(i) + gap / 2, valB[i], ColorB, p, tenue);
                }
                else
                {
                    // A single bar is centred in its slot.
                    Barra(Centro(i) - ancho / 2, v[i], Color, p, tenue);
                }
            }


            // The message is drawn after the tracks so it sits on top, and the return skips the
            // tooltip.
            if (vacia && MostrarEjes) { GraficaDibujo.MensajeVacio(this, dc, TextoVacio, Texto); return; }

            // Tooltip cuando la animación acabó: si no, el puntero que se asoma tapa la barra que
            // crece.
            if (_indiceHover is { } hov && hov < n && k >= 0.99)
            {
                // The hov < n check covers a Valores that shrank after the hover index was
                // computed. The first line is the slot's label, drawn without a colour swatch.
                var piezas = new List<(string texto, Brush color)>
                {
                    (hov < lbls.Count ? lbls[hov] : string.Empty, null),
                    (Nombre1 + ": " + ValorTooltip(v[hov]), Color),
                };
                if (dosSeries) piezas.Add((NombreB + ": " + ValorTooltip(valB[hov]), ColorB));
                // A negative value in the tooltip-only series is shown in ColorB.
                if (forma.Count == n)
                    piezas.Add((Nombre2 + ": " + ValorTooltip(forma[hov]),
                                forma[hov] < 0 ? ColorB : Color2 ?? Texto));
                // El tooltip se ancla a la barra más alta de la columna.
                double tope = dosSeries ? Math.Max(v[hov], valB[hov]) : v[hov];
                // Uses the same minimum height as Barra but at full scale, since the tooltip only
                // appears once k ≥ 0.99.
                double altoBarra = Math.Max(radio * 2, tope / max * area.Height);
                double baseY = area.Bottom - altoBarra;
                // The anchor sits 6 px inside the right edge of the slot's rightmost bar.
                double txX = dosSeries ? Centro(hov) + gap / 2 + ancho - 6 : Centro(hov) + ancho / 2 - 6;
                GraficaDibujo.Tooltip(this, dc, piezas,
                    new Point(txX, baseY), area, FondoTooltip, TextoTooltip, Rejilla);
            }
        }
    }
}

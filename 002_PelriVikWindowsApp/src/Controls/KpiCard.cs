using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Tarjeta de KPI del Dashboard: rótulo superior con ícono, valor grande y una
/// serie opcional de puntos que la plantilla dibuja como sparkline.
///
/// Hereda de <see cref="Button"/> para que la tarjeta pueda pulsarse.
/// </summary>
public class KpiCard : Button
{
    /// <summary>
    /// Text of the top label, next to the glyph.
    /// </summary>
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(KpiCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Typed as object so numbers or formatted strings can be bound directly.
    /// </summary>
    public static readonly DependencyProperty ValorProperty =
        DependencyProperty.Register(nameof(Valor), typeof(object), typeof(KpiCard));

    /// <summary>Descripción breve que acompaña al valor en el cuerpo de la tarjeta.</summary>
    public static readonly DependencyProperty PieProperty =
        DependencyProperty.Register(nameof(Pie), typeof(string), typeof(KpiCard));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(KpiCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The theme maps it to an accent color; it defaults to Primary, unlike the chips, which
    /// default to Neutral.
    /// </summary>
    public static readonly DependencyProperty TipoProperty =
        DependencyProperty.Register(nameof(Tipo), typeof(TipoEstado), typeof(KpiCard),
            new PropertyMetadata(TipoEstado.Primary));

    /// <summary>
    /// Free text; its color comes from DeltaPositivo, not from parsing this string.
    /// </summary>
    public static readonly DependencyProperty DeltaProperty =
        DependencyProperty.Register(nameof(Delta), typeof(string), typeof(KpiCard));

    /// <summary>true = delta positivo, false = delta negativo, null = sin delta visible.</summary>
    public static readonly DependencyProperty DeltaPositivoProperty =
        DependencyProperty.Register(nameof(DeltaPositivo), typeof(bool?), typeof(KpiCard));

    /// <summary>Puntos de la sparkline (número por punto); null o vacía = sin sparkline.</summary>
    public static readonly DependencyProperty SerieProperty =
        DependencyProperty.Register(nameof(Serie), typeof(IEnumerable), typeof(KpiCard));

    /// <summary>Marca la tarjeta como destacada de la fila.</summary>
    public static readonly DependencyProperty ActivaProperty =
        DependencyProperty.Register(nameof(Activa), typeof(bool), typeof(KpiCard),
            new PropertyMetadata(false));

    /// <summary>Brush opcional del valor grande.</summary>
    public static readonly DependencyProperty ValorBrushProperty =
        DependencyProperty.Register(nameof(ValorBrush), typeof(Brush), typeof(KpiCard));

    static KpiCard()
    {
        // Without this override the card would take the standard Button style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(KpiCard),
            new FrameworkPropertyMetadata(typeof(KpiCard)));
    }

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public object? Valor
    {
        get => GetValue(ValorProperty);
        set => SetValue(ValorProperty, value);
    }

    public string? Pie
    {
        get => (string?)GetValue(PieProperty);
        set => SetValue(PieProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public TipoEstado Tipo
    {
        get => (TipoEstado)GetValue(TipoProperty);
        set => SetValue(TipoProperty, value);
    }

    public string? Delta
    {
        get => (string?)GetValue(DeltaProperty);
        set => SetValue(DeltaProperty, value);
    }

    public bool? DeltaPositivo
    {
        get => (bool?)GetValue(DeltaPositivoProperty);
        set => SetValue(DeltaPositivoProperty, value);
    }

    public IEnumerable? Serie
    {
        get => (IEnumerable?)GetValue(SerieProperty);
        set => SetValue(SerieProperty, value);
    }

    public bool Activa
    {
        get => (bool)GetValue(ActivaProperty);
        set => SetValue(ActivaProperty, value);
    }

    public Brush? ValorBrush
    {
        get => (Brush?)GetValue(ValorBrushProperty);
        set => SetValue(ValorBrushProperty, value);
    }
}

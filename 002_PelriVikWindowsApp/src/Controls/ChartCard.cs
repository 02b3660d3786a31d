/*
 * Declares a content control that only carries data: dependency properties for the card's title,
 * subtitle, glyph, a right-side actions slot and a highlighted panel, with the wrapped content as
 * the body, all laid out by the default style.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Tarjeta que enmarca cada visualización del Dashboard: cabecera con ícono,
/// subtítulo y acciones a la derecha, y la gráfica como contenido.
/// </summary>
public class ChartCard : ContentControl
{
    /// <summary>
    /// Defaults to an empty string, so the non-nullable getter yields null only if a caller sets
    /// null explicitly.
    /// </summary>
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(ChartCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Registered without a default, so Subtitulo, and likewise Glyph, start as null.
    /// </summary>
    public static readonly DependencyProperty SubtituloProperty =
        DependencyProperty.Register(nameof(Subtitulo), typeof(string), typeof(ChartCard));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(ChartCard));

    /// <summary>Contenido en la esquina derecha de la cabecera.</summary>
    public static readonly DependencyProperty AccionesProperty =
        DependencyProperty.Register(nameof(Acciones), typeof(object), typeof(ChartCard));

    /// <summary>Panel destacado entre cabecera y cuerpo.</summary>
    public static readonly DependencyProperty DestacadoProperty =
        DependencyProperty.Register(nameof(Destacado), typeof(object), typeof(ChartCard));

    static ChartCard()
    {
        // Without this override the card would take ContentControl's style and render none of
        // these properties.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ChartCard),
            new FrameworkPropertyMetadata(typeof(ChartCard)));
    }

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public string? Subtitulo
    {
        get => (string?)GetValue(SubtituloProperty);
        set => SetValue(SubtituloProperty, value);
    }

    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>
    /// Typed as object, so either an element or a data item can fill the actions slot.
    /// </summary>
    public object? Acciones
    {
        get => GetValue(AccionesProperty);
        set => SetValue(AccionesProperty, value);
    }

    public object? Destacado
    {
        get => GetValue(DestacadoProperty);
        set => SetValue(DestacadoProperty, value);
    }
}

/*
 * Registers attached properties that any element in a form can carry, with the Get/Set pairs XAML
 * needs to write them as Formulario.Pie, Formulario.Glyph and Formulario.Subtitulo. The values
 * live on the target element, not in this class.
 */
namespace PelriVik.Windows.App.Controls;

using System.Windows;

public static class Formulario
{
    /// <summary>
    /// The registered name "Pie" must match the GetPie/SetPie suffix for XAML to resolve it, and an
    /// element that never sets it reads false.
    /// </summary>
    public static readonly DependencyProperty PieProperty = DependencyProperty.RegisterAttached(
        "Pie", typeof(bool), typeof(Formulario), new PropertyMetadata(false));

    /// <summary>Glifo del título de un panel de sección (tarjeta) de un formulario.</summary>
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached(
        "Glyph", typeof(string), typeof(Formulario), new PropertyMetadata(null));

    /// <summary>Texto secundario del título de un panel de sección.</summary>
    public static readonly DependencyProperty SubtituloProperty = DependencyProperty.RegisterAttached(
        "Subtitulo", typeof(string), typeof(Formulario), new PropertyMetadata(null));

    public static bool GetPie(DependencyObject o) => (bool)o.GetValue(PieProperty);
    public static void SetPie(DependencyObject o, bool v) => o.SetValue(PieProperty, v);

    public static string? GetGlyph(DependencyObject o) => (string?)o.GetValue(GlyphProperty);
    public static void SetGlyph(DependencyObject o, string? v) => o.SetValue(GlyphProperty, v);

    public static string? GetSubtitulo(DependencyObject o) => (string?)o.GetValue(SubtituloProperty);
    public static void SetSubtitulo(DependencyObject o, string? v) => o.SetValue(SubtituloProperty, v);
}

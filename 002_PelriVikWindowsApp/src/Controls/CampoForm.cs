/*
 * Wraps a content element with a label, a required flag and optional help text, all dependency
 * properties the control's default style can bind to. The static constructor links that style to
 * this type and keeps the wrapper itself out of focus and tab order.
 */
namespace PelriVik.Windows.App.Controls;

using System.Windows;
using System.Windows.Controls;

/// <summary>Etiqueta + control + mensaje de ayuda con marca de obligatorio.</summary>
public class CampoForm : ContentControl
{
    static CampoForm()
    {
        // Keying the default style by this type means the label, required mark and help are drawn
        // by a style for CampoForm; the code only supplies the values.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CampoForm),
            new FrameworkPropertyMetadata(typeof(CampoForm)));
        // El componente no es enfocable: el foco se entrega al campo interior.
        FocusableProperty.OverrideMetadata(typeof(CampoForm), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(CampoForm), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Defaults to an empty string, so bindings see text rather than null until a label is set.
    /// </summary>
    public static readonly DependencyProperty EtiquetaProperty = DependencyProperty.Register(
        nameof(Etiqueta), typeof(string), typeof(CampoForm), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty RequeridoProperty = DependencyProperty.Register(
        nameof(Requerido), typeof(bool), typeof(CampoForm), new PropertyMetadata(false));

    public static readonly DependencyProperty AyudaProperty = DependencyProperty.Register(
        nameof(Ayuda), typeof(string), typeof(CampoForm), new PropertyMetadata(null));

    public string Etiqueta { get => (string)GetValue(EtiquetaProperty); set => SetValue(EtiquetaProperty, value); }
    public bool Requerido { get => (bool)GetValue(RequeridoProperty); set => SetValue(RequeridoProperty, value); }
    public string? Ayuda { get => (string?)GetValue(AyudaProperty); set => SetValue(AyudaProperty, value); }
}

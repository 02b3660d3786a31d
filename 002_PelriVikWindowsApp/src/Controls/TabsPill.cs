using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// TabControl con fundido y desplazamiento del contenido en cada cambio de pestaña
/// (200 ms). Las animaciones se omiten si SystemParameters.ClientAreaAnimation es false.
/// </summary>
public class TabsPill : TabControl
{
    /// <summary>
    /// Null when the template has no PART_SelectedContentHost, which disables the animation.
    /// </summary>
    private FrameworkElement? _contenido;

    static TabsPill()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TabsPill),
            new FrameworkPropertyMetadata(typeof(TabsPill)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Looked up again on each template change so the animation targets the current host.
        _contenido = GetTemplateChild("PART_SelectedContentHost") as FrameworkElement;
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);

        // Ignora los cambios de selección que suben desde controles anidados.
        if (e.OriginalSource != this || _contenido is null || !SystemParameters.ClientAreaAnimation)
            return;

        var duracion = new Duration(TimeSpan.FromMilliseconds(200));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        _contenido.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, duracion) { EasingFunction = ease });

        // A new transform each time replaces whatever RenderTransform the host had; both
        // animations start together and end at offset 0 with opacity 1.
        var traslacion = new TranslateTransform(0, 6);
        _contenido.RenderTransform = traslacion;
        traslacion.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(6, 0, duracion) { EasingFunction = ease });
    }
}

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Opción del menú lateral: un <see cref="System.Windows.Controls.Button"/> con icono, estado activo
/// e indicador opcional.
/// </summary>
public class NavItem : System.Windows.Controls.Button
{
    public static readonly System.Windows.DependencyProperty GlyphProperty =
        System.Windows.DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(NavItem), new System.Windows.PropertyMetadata(string.Empty));

    /// <summary>
    /// NavCategoria watches this together with Visibility to work out whether it contains the
    /// active page.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IsActiveProperty =
        System.Windows.DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(NavItem), new System.Windows.PropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty BadgeProperty =
        System.Windows.DependencyProperty.Register(nameof(Badge), typeof(string), typeof(NavItem), new System.Windows.PropertyMetadata(null));

    static NavItem()
    {
        // Makes the implicit theme style lookup use NavItem as its key instead of Button, so the
        // look comes from a style written for this type.
        System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(NavItem), new System.Windows.FrameworkPropertyMetadata(typeof(NavItem)));
    }

    /// <summary>Glifo del icono de la fila.</summary>
    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>Texto de la pastilla de estado de la fila.</summary>
    public string? Badge
    {
        get => (string?)GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

}

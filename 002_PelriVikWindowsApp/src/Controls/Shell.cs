namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Detalles del chasis en dependency properties para enlazar desde fuera de la plantilla.
/// </summary>
public static class Shell
{
    /// <summary>Sidebar contraída (solo iconos) activa; se hereda por el árbol.</summary>
    public static readonly System.Windows.DependencyProperty IsCompactProperty =
        System.Windows.DependencyProperty.RegisterAttached("IsCompact", typeof(bool), typeof(Shell),
            new System.Windows.FrameworkPropertyMetadata(false,
                System.Windows.FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Because the property inherits, calling this on any descendant returns the value from the
    /// nearest ancestor that set it, unless the descendant sets its own value.
    /// </summary>
    public static bool GetIsCompact(System.Windows.DependencyObject o) => (bool)o.GetValue(IsCompactProperty);
    public static void SetIsCompact(System.Windows.DependencyObject o, bool value) => o.SetValue(IsCompactProperty, value);
}

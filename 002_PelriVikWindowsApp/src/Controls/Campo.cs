using System.Windows;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Propiedades adjuntas para campos del formulario. `Campo.Placeholder` guarda un
/// texto de ayuda que el estilo muestra dentro de un campo vacío sin escribir en su
/// Text ni en la fuente.
///
/// Ej: `&lt;TextBox controls:Campo.Placeholder="opcional"/&gt;`.
/// </summary>
public static class Campo
{
    /// <summary>
    /// It only stores text; the style decides when to show it, so the field's Text and its binding
    /// source are never written.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Campo),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Accepts any DependencyObject, not only TextBox.
    /// </summary>
    public static string GetPlaceholder(DependencyObject o) => (string)o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, string v) => o.SetValue(PlaceholderProperty, v);
}

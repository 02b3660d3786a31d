namespace PelriVik.Windows.App.Controls;

using System.Windows;
using System.Windows.Controls;

/// <summary>Agrupador del formulario: cabecera con glifo + título + descripción y,
/// debajo, el contenido (normalmente un <see cref="RejillaForm"/>). Una pantalla puede
/// tener varias secciones para partir campos muchos o espaciados.</summary>
public class SeccionForm : ContentControl
{
    /// <summary>
    /// The static constructor runs once per type, before any instance is created, so every
    /// SeccionForm finds its template through the theme style keyed by this type.
    /// </summary>
    static SeccionForm()
    {
        // Without this override the control would look up the ContentControl style and the header
        // would not be drawn.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SeccionForm),
            new FrameworkPropertyMetadata(typeof(SeccionForm)));
    }

    /// <summary>
    /// The default is an empty string, not null, so the header can bind to it without a null check.
    /// Description and glyph default to null, which lets the template tell whether they were set.
    /// </summary>
    public static readonly DependencyProperty TituloProperty = DependencyProperty.Register(
        nameof(Titulo), typeof(string), typeof(SeccionForm), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescripcionProperty = DependencyProperty.Register(
        nameof(Descripcion), typeof(string), typeof(SeccionForm), new PropertyMetadata(null));

    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(SeccionForm), new PropertyMetadata(null));

    /// <summary>
    /// Primary is the default when a section does not set a type.
    /// </summary>
    public static readonly DependencyProperty TipoProperty = DependencyProperty.Register(
        nameof(Tipo), typeof(TipoEstado), typeof(SeccionForm), new PropertyMetadata(TipoEstado.Primary));

    /// <summary>Zona opcional de la cabecera a la derecha del título (p. ej. el resumen de
    /// la factura), junto a <see cref="Titulo"/>, <see cref="Descripcion"/> y
    /// <see cref="Glyph"/>.</summary>
    public static readonly DependencyProperty AccionesProperty = DependencyProperty.Register(
        nameof(Acciones), typeof(object), typeof(SeccionForm), new PropertyMetadata(null));

    public string Titulo { get => (string)GetValue(TituloProperty); set => SetValue(TituloProperty, value); }
    public string? Descripcion { get => (string?)GetValue(DescripcionProperty); set => SetValue(DescripcionProperty, value); }
    public string? Glyph { get => (string?)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public TipoEstado Tipo { get => (TipoEstado)GetValue(TipoProperty); set => SetValue(TipoProperty, value); }
    public object? Acciones { get => GetValue(AccionesProperty); set => SetValue(AccionesProperty, value); }
}

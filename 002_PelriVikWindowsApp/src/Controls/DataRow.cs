using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Fila de detalle: ícono + etiqueta a la izquierda y el valor a la derecha.
/// Si <see cref="ValorBrush"/> tiene valor, pasa a ser el primer plano de la fila;
/// si es nulo, se conserva el primer plano actual.
/// </summary>
public class DataRow : Control
{
    public static readonly DependencyProperty EtiquetaProperty =
        DependencyProperty.Register(nameof(Etiqueta), typeof(string), typeof(DataRow),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Typed as object so numbers, text or elements can be shown.
    /// </summary>
    public static readonly DependencyProperty ValorProperty =
        DependencyProperty.Register(nameof(Valor), typeof(object), typeof(DataRow));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(DataRow));

    /// <summary>Brush opcional para el valor.</summary>
    public static readonly DependencyProperty ValorBrushProperty =
        DependencyProperty.Register(nameof(ValorBrush), typeof(Brush), typeof(DataRow),
            new PropertyMetadata(null, (d, e) =>
                ((DataRow)d).SetCurrentValue(ForegroundProperty,
                    e.NewValue as Brush ?? ((DataRow)d).Foreground)));

    static DataRow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DataRow),
            new FrameworkPropertyMetadata(typeof(DataRow)));
    }

    public string Etiqueta
    {
        get => (string)GetValue(EtiquetaProperty);
        set => SetValue(EtiquetaProperty, value);
    }

    public object? Valor
    {
        get => GetValue(ValorProperty);
        set => SetValue(ValorProperty, value);
    }

    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public Brush? ValorBrush
    {
        get => (Brush?)GetValue(ValorBrushProperty);
        set => SetValue(ValorBrushProperty, value);
    }
}

using System.Windows;
using System.Windows.Controls;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Color semántico de un chip de estado. El tema mapea cada uno a su par de
/// brushes (fondo + texto).
/// </summary>
public enum TipoEstado
{
    /// <summary>
    /// The theme maps each value to a background and text brush pair.
    /// </summary>
    Success,
    Warning,
    Error,
    Info,
    Primary,
    Purple,
    Neutral
}

/// <summary>
/// Píldora de estado controlada por el tipo de dato. Una sola fuente del mapa
/// de estados evita divergencias entre las vistas.
/// </summary>
public class StatusChip : Control
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusChip),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TipoProperty =
        DependencyProperty.Register(nameof(Tipo), typeof(TipoEstado), typeof(StatusChip),
            new PropertyMetadata(TipoEstado.Neutral));

    /// <summary>Enlazar a la propiedad EstadoTexto de los ViewModels: el chip adopta texto y color del estado.</summary>
    public static readonly DependencyProperty EstadoProperty =
        DependencyProperty.Register(nameof(Estado), typeof(string), typeof(StatusChip),
            new PropertyMetadata(null, AlCambiarEstado));

    static StatusChip()
    {
        // Picks up the StatusChip style from the theme instead of the plain Control template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StatusChip),
            new FrameworkPropertyMetadata(typeof(StatusChip)));
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TipoEstado Tipo
    {
        get => (TipoEstado)GetValue(TipoProperty);
        set => SetValue(TipoProperty, value);
    }

    public string? Estado
    {
        get => (string?)GetValue(EstadoProperty);
        set => SetValue(EstadoProperty, value);
    }

    private static void AlCambiarEstado(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chip = (StatusChip)d;
        // Only the listed uppercase codes are translated. Any other string is shown as-is with
        // Neutral, and null shows empty text. Matching is exact and case-sensitive.
        var (texto, tipo) = e.NewValue as string switch
        {
            "RECIBIDO" => ("Recibido", TipoEstado.Info),
            "DIAGNOSTICO" => ("Diagnóstico", TipoEstado.Purple),
            "REPARANDO" => ("En reparación", TipoEstado.Warning),
            "TERMINADO" => ("Listo", TipoEstado.Success),
            "ENTREGADO" => ("Entregado", TipoEstado.Neutral),
            "SIN_REPARACION" => ("Sin reparación", TipoEstado.Error),
            var otro => (otro ?? string.Empty, TipoEstado.Neutral)
        };
        // Assigns Text and Tipo with local values, so later sets of either override what Estado
        // chose until Estado changes again.
        chip.Text = texto;
        chip.Tipo = tipo;
    }
}

using System.Windows;
using System.Windows.Controls;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Un paso de un <see cref="Asistente"/>. Se usa directamente como ítem del asistente
/// (`&lt;controls:PasoAsistente Titulo="…"&gt;`): el control externo decide qué paso ve el
/// usuario y lo valida antes de avanzar. El contenido del paso se conserva en el visual
/// tree aunque esté oculto.
/// </summary>
public class PasoAsistente : ContentControl
{
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(PasoAsistente),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to true, so a step that never binds Valido never blocks advancing.
    /// </summary>
    public static readonly DependencyProperty ValidoProperty =
        DependencyProperty.Register(nameof(Valido), typeof(bool), typeof(PasoAsistente),
            new PropertyMetadata(true, (d, _) =>
                (ItemsControl.ItemsControlFromItemContainer(d) as Asistente)?.PasoCambioValidez((PasoAsistente)d)));

    /// <summary>
    /// Shown only when Valido is false and an advance is attempted.
    /// </summary>
    public static readonly DependencyProperty MensajeInvalidoProperty =
        DependencyProperty.Register(nameof(MensajeInvalido), typeof(string), typeof(PasoAsistente),
            new PropertyMetadata("Completa los datos obligatorios de este paso."));

    static PasoAsistente()
    {
        // El contenedor del paso no recibe el foco ni es parada de tabulación.
        FocusableProperty.OverrideMetadata(typeof(PasoAsistente),
            new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(PasoAsistente),
            new FrameworkPropertyMetadata(false));
    }

    /// <summary>Título mostrado en la barra de etapas.</summary>
    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    /// <summary>
    /// Condición que la vista mantiene al día. <see cref="Asistente.Mensaje"/> recoge el
    /// intento de avanzar cuando esto es falso.
    /// </summary>
    public bool Valido
    {
        get => (bool)GetValue(ValidoProperty);
        set => SetValue(ValidoProperty, value);
    }

    /// <summary>Texto que verá el usuario al intentar avanzar con un paso incompleto.</summary>
    public string MensajeInvalido
    {
        get => (string)GetValue(MensajeInvalidoProperty);
        set => SetValue(MensajeInvalidoProperty, value);
    }
}

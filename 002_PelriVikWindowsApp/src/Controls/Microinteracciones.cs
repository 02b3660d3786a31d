namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Transición entre páginas: la vista entra desde abajo con un fundido.
/// </summary>
public class TransitionContentControl : System.Windows.Controls.ContentControl
{
    private static readonly System.Windows.Duration Duracion = new(System.TimeSpan.FromMilliseconds(180));

    public TransitionContentControl()
    {
        // The transform is created once here because OnContentChanged casts RenderTransform to
        // TranslateTransform. Assigning another transform type elsewhere would make that cast
        // throw.
        base.RenderTransform = new System.Windows.Media.TranslateTransform();
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);

        // With system client-area animations turned off, content swaps with no fade or slide.
        if (!System.Windows.SystemParameters.ClientAreaAnimation) return;

        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

        // The fade from 0 to 1 and the slide from 8 px down to 0 share the 180 ms duration and
        // easing.
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, Duracion) { EasingFunction = ease });

        ((System.Windows.Media.TranslateTransform)RenderTransform).BeginAnimation(
            System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(8, 0, Duracion) { EasingFunction = ease });
    }
}

/// <summary>
/// Marcador de carga: una barra atenuada con respiración suave.
/// </summary>
public class Skeleton : System.Windows.Controls.Border
{
    public Skeleton()
    {
        CornerRadius = new System.Windows.CornerRadius(6);
        SetResourceReference(BackgroundProperty, "Fs.Brush.SurfaceAlt");

        // Se arranca al entrar en el árbol visual y se para al salir.
        Loaded += (_, _) =>
        {
            var respirar = new System.Windows.Media.Animation.DoubleAnimation(0.55, 1, new System.Windows.Duration(System.TimeSpan.FromMilliseconds(750)))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            };
            BeginAnimation(OpacityProperty, respirar);
        };
        // Passing null removes the endless opacity animation, so it stops running once the control
        // leaves the tree.
        Unloaded += (_, _) => BeginAnimation(OpacityProperty, null);
    }
}

/// <summary>
/// Filas de esqueleto que cada vista muestra mientras su primera carga está en vuelo.
/// </summary>
public static class Microinteracciones
{
    /// <summary>
    /// Four entries yield four placeholder rows.
    /// </summary>
    public static int[] FilasEsqueleto { get; } = [1, 2, 3, 4];
}

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Velo oscuro sobre todas las ventanas visibles de la app mientras hay un diálogo modal abierto.
/// Cada <see cref="Abrir"/> se empareja con un <see cref="Cerrar"/>; el velo se quita con el último.
/// </summary>
public static class ModalOverlay
{
    private static int _abiertos;
    private static readonly List<(AdornerLayer Capa, Adorner Velo)> Velos = new();

    public static void Abrir()
    {
        if (_abiertos++ > 0 || Application.Current is not { } app) return;
        foreach (Window ventana in app.Windows)
        {
            if (!ventana.IsVisible || ventana.Content is not UIElement raiz) continue;
            if (AdornerLayer.GetAdornerLayer(raiz) is not { } capa) continue;
            var velo = new Velo(raiz);
            capa.Add(velo);
            Velos.Add((capa, velo));
        }
    }

    public static void Cerrar()
    {
        if (_abiertos == 0 || --_abiertos > 0) return;
        foreach (var (capa, velo) in Velos) capa.Remove(velo);
        Velos.Clear();
    }

    /// <summary>Rectángulo semitransparente que cubre el contenido y no deja hacer clic debajo.</summary>
    private sealed class Velo(UIElement raiz) : Adorner(raiz)
    {
        private static readonly Brush Fondo = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));

        protected override void OnRender(DrawingContext dc) =>
            dc.DrawRectangle(Fondo, null, new Rect(AdornedElement.RenderSize));
    }
}

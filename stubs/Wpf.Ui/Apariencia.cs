// Stand-in de WPF-UI (ningún registro lo sirve aquí), sobre WPF simple: solo lo que usa la aplicación.
using System.Windows;

namespace Wpf.Ui.Appearance;

/// <summary>Aplica el tema de la aplicación a un elemento.</summary>
public static class ApplicationThemeManager
{
    /// <summary>
    /// En WPF simple el elemento ya resuelve los recursos de <see cref="Application.Current"/> (donde
    /// la aplicación carga su tema), así que no queda nada que copiar.
    /// </summary>
    public static void Apply(FrameworkElement elemento)
    {
    }
}

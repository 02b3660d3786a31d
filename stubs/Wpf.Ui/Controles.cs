// Stand-in de WPF-UI (ningún registro lo sirve aquí), sobre WPF simple: solo lo que usa la aplicación.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>Ventana de la aplicación: una <see cref="Window"/> de WPF con su marco normal.</summary>
public class FluentWindow : Window
{
}

/// <summary>
/// Barra de título: la ventana conserva el marco del sistema, que ya trae título y botones, así que
/// este control no dibuja nada.
/// </summary>
public class TitleBar : System.Windows.Controls.Control
{
}

using System.Windows;
using System.Windows.Controls;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Marca un TextBox como "destino" al que los atajos de teclado llevan el foco,
/// al estilo de un lector de código de barras.
///
/// Basta con el atributo en los XAML: `controls:Escaner.Destino="True"`.
/// </summary>
public static class Escaner
{
    /// <summary>
    /// Only a marker; the code that moves focus on shortcuts reads this value.
    /// </summary>
    public static readonly DependencyProperty DestinoProperty =
        DependencyProperty.RegisterAttached("Destino", typeof(bool), typeof(Escaner),
            new PropertyMetadata(false));

    /// <summary>
    /// The accessors are typed to TextBox, so XAML accepts the attribute only on text boxes.
    /// </summary>
    public static bool GetDestino(TextBox caja) => (bool)caja.GetValue(DestinoProperty);
    public static void SetDestino(TextBox caja, bool valor) => caja.SetValue(DestinoProperty, valor);
}

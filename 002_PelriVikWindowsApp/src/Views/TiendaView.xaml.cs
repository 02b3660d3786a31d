using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// La vista de la tienda en línea. Se recarga cada vez que se muestra.
/// </summary>
public partial class TiendaView : UserControl
{
    public TiendaView()
    {
        InitializeComponent();
    }

    /// <summary>Recarga la tienda en cuanto la vista se muestra con sesión.</summary>
    private void TiendaView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TiendaViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }

    /// <summary>
    /// Clic en un botón de método de pago: lo lleva al ViewModel.
    /// </summary>
    private void MetodoPago_Checked(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string pass a value; the Tag text is the exact method name
        // the ViewModel receives.
        if (sender is RadioButton { Tag: string metodo } && DataContext is TiendaViewModel vm)
            vm.MetodoPago = metodo;
    }

    /// <summary>
    /// Al crearse cada botón, marca el que corresponde al método elegido y se
    /// queda escuchando: si el método cambia desde fuera, el botón refleja si
    /// sigue seleccionado.
    /// </summary>
    private void MetodoPago_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string valor } radio &&
            DataContext is TiendaViewModel vm)
        {
            // Sets the initial state from the ViewModel, since the buttons are not data-bound to
            // MetodoPago.
            radio.IsChecked = vm.MetodoPago == valor;
            // A new handler is added on every Loaded and never removed, so a button loaded again
            // gets another subscription.
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(TiendaViewModel.MetodoPago))
                    radio.IsChecked = vm.MetodoPago == valor;
            };
        }
    }
}

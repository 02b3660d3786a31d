using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class DispositivosView : UserControl
{
    public DispositivosView()
    {
        InitializeComponent();
        // El formulario de la orden (nueva o editar) se muestra en una ventana aparte; es largo,
        // así que la ventana tiene alto fijo y el formulario se desplaza.
        FormularioWindow.Enlazar(this, Formulario, 760, 700);
    }

    private void DispositivosView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is DispositivosViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

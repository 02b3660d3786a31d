/*
 * Suppliers view. It passes its form to FormularioWindow.Enlazar when built and loads data each
 * time it is shown.
 */
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class ProveedoresView : UserControl
{
    public ProveedoresView()
    {
        InitializeComponent();
        FormularioWindow.Enlazar(this, Formulario, 760);
    }

    private void ProveedoresView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Skipped when DataContext isn't a ProveedoresViewModel or the command can't run.
        if (DataContext is ProveedoresViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

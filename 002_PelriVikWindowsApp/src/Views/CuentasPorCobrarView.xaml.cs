using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class CuentasPorCobrarView : UserControl
{
    public CuentasPorCobrarView()
    {
        InitializeComponent();
    }

    // El reporte se recalcula cada vez que se entra a la sección.
    private void CuentasPorCobrarView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is CuentasPorCobrarViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

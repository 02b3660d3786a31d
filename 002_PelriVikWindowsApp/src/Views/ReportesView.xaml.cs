using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Reportes. Carga en cuanto la vista se muestra.
/// </summary>
public partial class ReportesView : UserControl
{
    public ReportesView()
    {
        InitializeComponent();
    }

    private void ReportesView_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs on each Loaded, so the reports are fetched again whenever the view comes back on
        // screen.
        if (DataContext is ReportesViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Pestaña «Finanzas»: se CARGA SOLA al montarse; al entrar se calculan las finanzas.
/// </summary>
public partial class FinanzasView : System.Windows.Controls.UserControl
{
    public FinanzasView() { InitializeComponent(); }

    private void FinanzasView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loading only runs when the command can execute, so reopening the tab while a load is
        // still in progress starts no second load.
        if (DataContext is FinanzasViewModel vm && vm.CargarCommand.CanExecute(null)) vm.CargarCommand.Execute(null);
    }
}

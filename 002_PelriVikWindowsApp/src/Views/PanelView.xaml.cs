/*
 * Panel view that runs the view model's load command on each Loaded, when the command allows it.
 */
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class PanelView : UserControl
{
    public PanelView()
    {
        InitializeComponent();
    }

    private void PanelView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PanelViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Formulario de remisiones. El llenado y el guardado viven en el
/// <see cref="RemisionesViewModel"/>; aquí se enlaza el formulario y se arranca la carga.
/// </summary>
public partial class RemisionesView : UserControl
{
    public RemisionesView()
    {
        InitializeComponent();
        // The 760 goes to FormularioWindow.Enlazar together with this view and its form.
        FormularioWindow.Enlazar(this, Formulario, 760);
    }

    /// <summary>Carga la lista en cuanto la vista se muestra y hay login.</summary>
    private void RemisionesView_Loaded(object sender, RoutedEventArgs e)
    {
        // CanExecute is checked first so that Loaded, which can fire again when the view is shown
        // again, does not start a load the command does not allow.
        if (DataContext is RemisionesViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

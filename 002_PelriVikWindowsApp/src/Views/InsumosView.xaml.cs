using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Sección de insumos: la lista de material y el alta.
/// </summary>
public partial class InsumosView : UserControl
{
    public InsumosView()
    {
        InitializeComponent();
        // El alta como flotante centrado.
        FormularioWindow.Enlazar(this, Formulario, 760);
    }

    /// <summary>
    /// Data loads when the section is shown, and only if the command allows it, avoiding a second
    /// load while one is running.
    /// </summary>
    private void InsumosView_Loaded(object sender, RoutedEventArgs e)
    {
        // Carga perezosa: al mostrarse la sección.
        if (DataContext is InsumosViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

/*
 * Parts view. It hooks its form and its purchase-payment card to helper windows when built, and
 * runs the load command on each Loaded when the command allows it.
 */
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class PiezasView : UserControl
{
    public PiezasView()
    {
        InitializeComponent();
        FormularioWindow.Enlazar(this, Formulario, 760);
        // The predicate and the cancel action both check the view model type: any other type means
        // the card isn't shown and cancelling does nothing.
        DialogoWindow.Enlazar(this, PagoCompraTarjeta, "Pago de la compra",
            "MostrandoPagoCompra", vm => vm is PiezasViewModel pv && pv.MostrandoPagoCompra,
            vm => (vm as PiezasViewModel)?.CancelarPagoCompraCommand.Execute(null));
    }

    private void PiezasView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PiezasViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

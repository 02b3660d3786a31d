using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class AccesoriosView : UserControl
{
    public AccesoriosView()
    {
        InitializeComponent();
        // Modal de registrar accesorio en su propia ventana.
        FormularioWindow.Enlazar(this, Formulario, 760);
        // Modal del pago de la compra en su propia ventana.
        DialogoWindow.Enlazar(this, PagoCompraTarjeta, "Pago de la compra",
            nameof(AccesoriosViewModel.MostrandoPagoCompra),
            vm => (vm as AccesoriosViewModel)?.MostrandoPagoCompra == true,
            vm => (vm as AccesoriosViewModel)?.CancelarPagoCompraCommand.Execute(null));
    }

    private void AccesoriosView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is AccesoriosViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

/*
 * Code-behind for the purchases view: it links the purchase form to a separate window and loads
 * the data when the view appears.
 */
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views
{
    public partial class ComprasView : UserControl
    {
        public ComprasView()
        {
            InitializeComponent();
            // El formulario de compra se muestra en una ventana aparte.
            FormularioWindow.Enlazar(this, Formulario, 820);
        }

        /// <summary>
        /// Runs the load command only if the DataContext is a ComprasViewModel and the command
        /// allows it; otherwise the view stays as it is.
        /// </summary>
        private void ComprasView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is ComprasViewModel vm && vm.CargarCommand.CanExecute(null))
            {
                vm.CargarCommand.Execute(null);
            }
        }
    }
}

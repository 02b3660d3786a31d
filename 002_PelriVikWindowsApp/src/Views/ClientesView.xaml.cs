using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Core.Models;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views
{
    public partial class ClientesView : UserControl
    {
        /// <summary>
        /// The 760 is the width passed for the separate form window.
        /// </summary>
        public ClientesView()
        {
            InitializeComponent();
            // El formulario (nuevo o editar) se muestra en una ventana aparte, no en una tira de campos.
            FormularioWindow.Enlazar(this, Formulario, 760);
        }

        /// <summary>
        /// Loads on each Loaded, so going back to the view reads the list again, as long as the
        /// command allows it.
        /// </summary>
        private void ClientesView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is ClientesViewModel vm && vm.CargarCommand.CanExecute(null))
            {
                vm.CargarCommand.Execute(null);
            }
        }

        // Doble clic sobre una fila → abre la ficha del cliente de esa fila.
        private void Tabla_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not ClientesViewModel vm)
                return;

            // Solo si el clic cayó dentro de una fila (no en el encabezado, la barra de scroll ni vacío).
            if (e.OriginalSource is not System.Windows.DependencyObject origen)
                return;
            // ContainerFromElement climbs from the clicked element up to its row; it is null on
            // the header, the scroll bar or empty space.
            if (System.Windows.Controls.ItemsControl.ContainerFromElement(Tabla, origen) is not DataGridRow fila)
                return;

            if (fila.Item is Cliente c)
                vm.VerDetalleCommand.Execute(c);
        }
    }
}

/*
 * Code-behind for the client detail view; it only builds its markup-defined controls.
 */
using System.Windows.Controls;

namespace PelriVik.Windows.App.Views
{
    public partial class ClienteDetalleView : UserControl
    {
        public ClienteDetalleView()
        {
            InitializeComponent();
        }
    }
}

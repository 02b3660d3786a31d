/*
 * At construction, passes Formulario to FormularioWindow.Enlazar with the value 640.
 */
using System.Windows.Controls;

namespace PelriVik.Windows.App.Views;

public partial class PasswordCardsView : UserControl
{
    public PasswordCardsView()
    {
        InitializeComponent();
        FormularioWindow.Enlazar(this, Formulario, 640);
    }
}

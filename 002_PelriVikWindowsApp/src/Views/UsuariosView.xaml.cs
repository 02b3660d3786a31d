using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Pantalla de usuarios y sus permisos. La contraseña es code-behind porque
/// PasswordBox no se enlaza.
/// </summary>
public partial class UsuariosView : UserControl
{
    public UsuariosView()
    {
        InitializeComponent();
        FormularioWindow.Enlazar(this, Formulario, 640);
        // Cuando el ViewModel vacía su Password, la vista vacía también la caja de
        // contraseña para no seguir mostrando lo tecleado antes.
        DataContextChanged += (_, _) =>
        {
            // The handler is attached only when the new DataContext is a UsuariosViewModel; each
            // change adds one more subscription.
            if (DataContext is UsuariosViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    // Only an empty Password clears the box; other values never go back to it,
                    // because data flows only from the box to the ViewModel.
                    if (e.PropertyName == nameof(UsuariosViewModel.Password) && vm.Password.Length == 0)
                        CajaPassword.Password = string.Empty;
                };
            }
        };
    }

    /// <summary>Carga la lista cuando la vista se muestra con un login ya hecho.</summary>
    private void UsuariosView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is UsuariosViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }

    /// <summary>Pasa la contraseña al ViewModel que la consume al guardar.</summary>
    private void CajaPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Every keystroke copies the full text, so the ViewModel always holds the box's current
        // contents.
        if (DataContext is UsuariosViewModel vm)
            vm.Password = CajaPassword.Password;
    }
}

using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>Configuración: mosaico de secciones y la sección abierta.</summary>
public partial class ConfiguracionView : UserControl
{
    public ConfiguracionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Al montarse abre la sección pedida desde fuera («Mi perfil» pide «Cuenta») y vuelve a cargar
    /// la configuración.
    /// </summary>
    private void ConfiguracionView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not ConfiguracionViewModel vm) return;
        if (!string.IsNullOrEmpty(vm.SeccionAlAbrir))
        {
            vm.SeccionActual = vm.SeccionAlAbrir;
            vm.SeccionAlAbrir = null;
        }
        if (vm.CargarCommand.CanExecute(null)) vm.CargarCommand.Execute(null);
    }
}

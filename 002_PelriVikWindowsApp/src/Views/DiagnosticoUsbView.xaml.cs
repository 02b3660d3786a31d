using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>Diagnóstico USB: vigila las conexiones sólo mientras la pantalla está a la vista.</summary>
public partial class DiagnosticoUsbView : UserControl
{
    /// <summary>
    /// Se guarda al montarse: al salir, el DataContext heredado ya puede ser el de la pantalla
    /// siguiente.
    /// </summary>
    private DiagnosticoUsbViewModel? _vm;

    public DiagnosticoUsbView()
    {
        InitializeComponent();
    }

    /// <summary>Busca ADB (la primera vez), empieza a vigilar el USB y carga las órdenes.</summary>
    private async void DiagnosticoUsbView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        _vm = DataContext as DiagnosticoUsbViewModel;
        if (_vm is not null) await _vm.IniciarAsync();
    }

    /// <summary>Al salir de la pantalla deja de vigilar el USB.</summary>
    private void DiagnosticoUsbView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        _vm?.Detener();
    }
}

/*
 * Code-behind for the audit view. Loaded triggers loading only when CargarCommand can execute.
 * Escape is caught in the preview phase and, only while something is selected, closes the open
 * detail and marks the key handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>Vista de Auditoría. La carga la dispara el Loaded.</summary>
public partial class AuditoriaView : UserControl
{
    public AuditoriaView()
    {
        InitializeComponent();
        // Escape cierra el detalle abierto.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && DataContext is AuditoriaViewModel v && v.HaySeleccion)
            {
                v.CerrarDetalleCommand.Execute(null);
                e.Handled = true;
            }
        };
    }

    private void AuditoriaView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AuditoriaViewModel vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }
}

/*
 * Notifications view that loads data whenever it is shown. Its type and range radio buttons sync
 * both ways with the view model's string filters: on load each radio is checked when its Content
 * equals the stored filter, and checking one writes its label back. Every handler does nothing
 * unless DataContext is a NotificacionesViewModel.
 */
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

public partial class NotificacionesView : UserControl
{
    public NotificacionesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null while DataContext is another type or unset.
    /// </summary>
    private NotificacionesViewModel? Vm => DataContext as NotificacionesViewModel;

    private void NotificacionesView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Runs on every Loaded, so returning to the view reloads it.
        if (Vm is { } vm && vm.CargarCommand.CanExecute(null))
            vm.CargarCommand.Execute(null);
    }

    // Los radios de la tira marcan al cargar el que coincide con el filtro guardado y, al marcarse,
    // lo cambian.
    private void Tipo_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is RadioButton rb && Vm is { } vm)
            rb.IsChecked = Equals(rb.Content, vm.TipoFiltro);
    }

    private void Tipo_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only string Content updates the filter; other content is ignored.
        if (sender is RadioButton rb && rb.Content is string etiqueta && Vm is { } vm)
            vm.TipoFiltro = etiqueta;
    }

    private void Rango_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same matching as the type radios, against RangoFiltro.
        if (sender is RadioButton rb && Vm is { } vm)
            rb.IsChecked = Equals(rb.Content, vm.RangoFiltro);
    }

    private void Rango_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Content is string etiqueta && Vm is { } vm)
            vm.RangoFiltro = etiqueta;
    }
}

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.Services;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App;

/// <summary>
/// Ventana principal: menú lateral, barra superior y la sección actual. Aquí se hace lo que el view
/// model no puede: marcar la opción activa del menú, el atajo Ctrl+K de la búsqueda, el escáner USB y
/// las ventanas del detalle de una orden.
/// </summary>
public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;
    private readonly HashSet<DispositivosViewModel> _listasDeOrdenes = new();

    public MainWindow()
    {
        InitializeComponent();
        // La pistola de códigos escribe en cualquier ventana; en esta, el código va a la sección que se ve.
        EscanerUsb.Iniciar();
        EscanerUsb.PantallaActiva = () => _vm?.CurrentView;
        DataContextChanged += (_, e) => Enganchar(e.NewValue as MainWindowViewModel);
        PreviewKeyDown += AlPresionarTecla;
    }

    private void Enganchar(MainWindowViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= AlCambiarVm;
            _vm.AbrirOrdenSolicitada -= AbrirOrden;
        }
        _vm = vm;
        if (vm is null) return;
        vm.PropertyChanged += AlCambiarVm;
        vm.AbrirOrdenSolicitada += AbrirOrden;
        MarcarSeccionActiva();
    }

    private void AlCambiarVm(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.SeccionActiva)) MarcarSeccionActiva();
        // La lista de órdenes pide abrir el detalle con su propio evento: se escucha la primera vez que se muestra.
        if (e.PropertyName == nameof(MainWindowViewModel.CurrentView)
            && _vm?.CurrentView is DispositivosViewModel lista && _listasDeOrdenes.Add(lista))
            lista.AbrirDetalleSolicitado += AbrirOrden;
    }

    /// <summary>La opción del menú cuyo Tag es la sección activa queda marcada.</summary>
    private void MarcarSeccionActiva()
    {
        foreach (var item in OpcionesDelMenu(Navegacion))
            if (item.Tag is string seccion) item.IsActive = seccion == _vm?.SeccionActiva;
    }

    private static IEnumerable<NavItem> OpcionesDelMenu(DependencyObject raiz)
    {
        foreach (var hijo in LogicalTreeHelper.GetChildren(raiz).OfType<DependencyObject>())
        {
            if (hijo is NavItem item) yield return item;
            else foreach (var interno in OpcionesDelMenu(hijo)) yield return interno;
        }
    }

    /// <summary>
    /// Cada orden se abre en su propia ventana (la plantilla de su view model pone la vista). Se cierra
    /// cuando el detalle lo pide, y al cerrarse el detalle deja de refrescarse.
    /// </summary>
    private void AbrirOrden(object? sender, DispositivoDetalleViewModel detalle)
    {
        var ventana = new Window
        {
            Title = "Detalle de la orden",
            Content = detalle,
            Owner = IsVisible ? this : null,
            Width = 1100,
            Height = 760,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        detalle.CerrarSolicitado += (_, _) => ventana.Close();
        // El formulario de edición vive en la vista de órdenes: se muestra la sección para que lo abra.
        detalle.EditarSolicitado += (_, _) => _vm?.MostrarDispositivosCommand.Execute(null);
        ventana.Closed += (_, _) => detalle.NotificarCerrado();
        ventana.Show();
    }

    private void AlPresionarTecla(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control && _vm?.SesionIniciada == true)
        {
            CajaBusqueda.Focus();
            CajaBusqueda.SelectAll();
            e.Handled = true;
        }
    }

    private void CajaBusqueda_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm?.Busqueda is not { } busqueda) return;
        switch (e.Key)
        {
            case Key.Enter:
                busqueda.ElegirPrimero();
                e.Handled = true;
                break;
            case Key.Escape:
                busqueda.Limpiar();
                e.Handled = true;
                break;
            case Key.Down when ListaResultados.Items.Count > 0:
                ListaResultados.SelectedIndex = 0;
                (ListaResultados.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
                break;
        }
    }

    private void ListaResultados_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ElegirResultado();

    private void ListaResultados_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ElegirResultado();
        e.Handled = true;
    }

    private void ElegirResultado()
    {
        if (ListaResultados.SelectedItem is ResultadoBusqueda resultado)
            _vm?.Busqueda?.ElegirCommand.Execute(resultado);
    }
}

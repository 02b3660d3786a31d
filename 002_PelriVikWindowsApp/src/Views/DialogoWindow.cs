using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Ventana de diálogo para una tarjeta embebida en una vista, como <see cref="FormularioWindow"/> lo
/// hace con los formularios: <see cref="Enlazar"/> saca la tarjeta de la vista y la muestra en una
/// ventana modal mientras la propiedad indicada del view model diga que se muestra.
/// </summary>
public class DialogoWindow : Window
{
    public DialogoWindow()
    {
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Fs.Brush.Bg");
        SetResourceReference(ForegroundProperty, "Fs.Brush.TextPrimary");
        // Igual que los formularios: el velo cubre la app mientras el diálogo está abierto.
        Services.ModalOverlay.Abrir();
        Closed += (_, _) => Services.ModalOverlay.Cerrar();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; }
        };
    }

    /// <summary>
    /// <paramref name="elemento"/> (hijo directo de un Panel, Decorator o ContentControl) se desprende
    /// de la vista. Cuando el view model avisa <paramref name="propiedad"/> y <paramref name="mostrando"/>
    /// da true, se abre la ventana con <paramref name="titulo"/>; cuando da false, se cierra. Cerrar la
    /// ventana mientras sigue mostrándose llama a <paramref name="cancelar"/>.
    /// </summary>
    public static void Enlazar(UserControl vista, FrameworkElement elemento, string titulo, string propiedad,
        Func<object?, bool> mostrando, Action<object?> cancelar)
    {
        if (elemento.Parent is Panel panel) panel.Children.Remove(elemento);
        else if (elemento.Parent is Decorator dec) dec.Child = null;
        else if (elemento.Parent is ContentControl cc) cc.Content = null;

        var enlace = new Enlace(vista, elemento, titulo, propiedad, mostrando, cancelar);
        vista.Loaded += (_, _) => enlace.Reenganchar();
        vista.DataContextChanged += (_, _) => { if (vista.IsLoaded) enlace.Reenganchar(); };
        vista.Unloaded += (_, _) => enlace.Soltar();
    }

    private sealed class Enlace(UserControl vista, FrameworkElement elemento, string titulo, string propiedad,
        Func<object?, bool> mostrando, Action<object?> cancelar)
    {
        private INotifyPropertyChanged? _vm;
        private DialogoWindow? _ventana;

        internal void Reenganchar()
        {
            if (_vm is not null) _vm.PropertyChanged -= AlCambiarPropiedad;
            _vm = vista.DataContext as INotifyPropertyChanged;
            if (_vm is null) return;
            _vm.PropertyChanged += AlCambiarPropiedad;
            Seguir();
        }

        internal void Soltar()
        {
            if (_vm is not null) _vm.PropertyChanged -= AlCambiarPropiedad;
            _vm = null;
            _ventana?.Close();
        }

        private void AlCambiarPropiedad(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == propiedad) Seguir();
        }

        private void Seguir()
        {
            var vm = _vm;
            if (vm is null) return;
            if (mostrando(vm) && _ventana is null)
            {
                var nueva = new DialogoWindow { Title = titulo, DataContext = vm, Content = elemento };
                if (Window.GetWindow(vista) is { IsVisible: true } dueño) nueva.Owner = dueño;
                else nueva.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                nueva.Closed += (_, _) =>
                {
                    nueva.Content = null;
                    _ventana = null;
                    // Cerrada con la X o Escape: el view model vuelve a su estado sin diálogo.
                    if (mostrando(vm)) cancelar(vm);
                };
                _ventana = nueva;
                // ShowDialog bloquea: se deja para después del cambio de propiedad en curso.
                nueva.Dispatcher.BeginInvoke(new Action(() => { if (_ventana == nueva) nueva.ShowDialog(); }));
            }
            else if (!mostrando(vm) && _ventana is not null) _ventana.Close();
        }
    }
}

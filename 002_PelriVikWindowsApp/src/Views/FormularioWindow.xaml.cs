using CommunityToolkit.Mvvm.ComponentModel;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Helper de diálogos: envuelve un formulario embebido en una ventana independiente CON BORDE. El formulario va
/// en la columna del medio y su pie sticky (<c>Formulario.Pie</c>) al fondo de la ventana.
/// </summary>
public partial class FormularioWindow : Wpf.Ui.Controls.FluentWindow
{
    private sealed partial class EnlaceFormulario { public IFormularioDialogo? vm; public FormularioWindow? ventana; public System.Windows.Controls.UserControl vista = null!; public double ancho; public System.Windows.FrameworkElement formulario = null!;
        public System.Windows.FrameworkElement? pie; public double? alto;
        internal void AlCambiarPropiedad(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == "MostrandoFormulario") aqn(); }
        /// <summary>
        /// The handler is removed from the previous vm before the new DataContext is read, so
        /// swapping contexts never leaves two subscriptions behind.
        /// </summary>
        internal void Reenganchar() { if (vm != null) vm.PropertyChanged -= AlCambiarPropiedad; vm = vista.DataContext as IFormularioDialogo; if (vm != null) { vm.PropertyChanged += AlCambiarPropiedad; aqn();
                    } }
        internal void AlCargar(object a, System.Windows.RoutedEventArgs b) { Reenganchar(); }
        /// <summary>
        /// Before the first Loaded the view is ignored here, because AlCargar will hook up the vm
        /// itself.
        /// </summary>
        internal void AlCambiarContexto(object a, System.Windows.DependencyPropertyChangedEventArgs b) { if (vista.IsLoaded) Reenganchar(); }
        /// <summary>
        /// Unloading the view detaches from the vm first, so a later MostrandoFormulario change
        /// cannot reach a link whose window is already closed.
        /// </summary>
        internal void AlDescargar(object a, System.Windows.RoutedEventArgs b) { if (vm != null) { vm.PropertyChanged -= AlCambiarPropiedad; vm = null; } ventana?.Close(); } }


    public FormularioWindow() { InitializeComponent();
        Wpf.Ui.Appearance.ApplicationThemeManager.Apply(this);
        // Tokens del tema: Background/Foreground del sistema se ven mal en oscuro (letra oscura sobre fondo
        // también oscuro).
        SetResourceReference(BackgroundProperty, "Fs.Brush.Bg");
        // El overlay cubre TODAS las ventanas de la app mientras hay un formulario abierto.
        PelriVik.Windows.App.Services.ModalOverlay.Abrir();
        // Every window opens the overlay in its constructor and closes it here, so each Abrir is
        // matched by exactly one Cerrar.
        Closed += (_, _) => PelriVik.Windows.App.Services.ModalOverlay.Cerrar();
        // Escape closes the window. Ctrl+S runs the first of GuardarCommand or
        // RegistrarCompraCommand found on the DataContext that can execute, and stops there, so at
        // most one save runs per key press.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.S && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            { foreach (var n in new[] { "GuardarCommand", "RegistrarCompraCommand" })
                if ((DataContext?.GetType().GetProperty(n)?.GetValue(DataContext) is System.Windows.Input.ICommand c) && c.CanExecute(null)) { c.Execute(null); e.Handled = true; break; } } }; }

    // Cada botón sigue la MISMA medida: alto mínimo de 40 px y relleno de 20/9 px; el resto del árbol se recorre.
    private static void AgrandarBotones(System.Windows.DependencyObject raiz)
    { foreach (var h in System.Windows.LogicalTreeHelper.GetChildren(raiz))
            if (h is System.Windows.Controls.Button b)
            {
                // A MinHeight of 40 sets a floor only, so larger buttons keep their own height.
                b.MinHeight = 40;
                b.Padding = new System.Windows.Thickness(20, 9, 20, 9);
            }
            else if (h is System.Windows.DependencyObject hh) AgrandarBotones(hh); }

    // El pie comparte el árbol con el formulario: Formulario.Pie.
    private static System.Windows.FrameworkElement? BuscarPie(System.Windows.DependencyObject raiz)
    { foreach (var hijo in System.Windows.LogicalTreeHelper.GetChildren(raiz))
        { if (hijo is System.Windows.FrameworkElement fe && Formulario.GetPie(fe)) return fe;
            // Depth-first search that returns the first element marked with Formulario.Pie; when
            // nothing is marked, the result is null and no footer is moved.
            if (hijo is System.Windows.DependencyObject dp && BuscarPie(dp) is { } enc) return enc; }
        return null; }

    public static void Enlazar(System.Windows.Controls.UserControl vista, System.Windows.FrameworkElement formulario,
        double ancho = 760, double? alto = null)
    {
        // El formulario se desacopla de su padre anterior (Panel / Decorator / ContentControl), sin márgenes;
        // su pie sticky embebido (Formulario.Pie) se separa de su panel.
        if (formulario.Parent is System.Windows.Controls.Panel panel) panel.Children.Remove(formulario);
        else if (formulario.Parent is System.Windows.Controls.Decorator dec) dec.Child = null;
        else if (formulario.Parent is System.Windows.Controls.ContentControl cc) cc.Content = null;
        formulario.Margin = new System.Windows.Thickness(0);
        // The pie is located before it is detached, because once removed it is no longer a
        // descendant of the form and BuscarPie would miss it.
        var pie = BuscarPie(formulario);
        if (pie?.Parent is System.Windows.Controls.Panel ppie) ppie.Children.Remove(pie);
        if (pie != null) { pie.Margin = new System.Windows.Thickness(0); pie.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; }

        var enlace = new EnlaceFormulario { vista = vista, ancho = ancho, formulario = formulario, pie = pie, alto = alto };
        // La ventana se libera al DEScargar la vista; el vm se re-engancha al cargarse o cambiar el DataContext.
        enlace.vm = null; enlace.ventana = null;
        vista.Loaded += enlace.AlCargar;
        vista.DataContextChanged += enlace.AlCambiarContexto;
        vista.Unloaded += enlace.AlDescargar;
    }

    private sealed class CierreFormulario { public PelriVik.Windows.App.Views.FormularioWindow nueva = null!; public IFormularioDialogo dueño = null!; public FormularioWindow.EnlaceFormulario enlace = null!;
        /// <summary>
        /// Both presenters are emptied so the form and footer can be hosted again. The owner is
        /// only asked to close when it still shows the form, which avoids closing it twice.
        /// </summary>
        internal void AlCerrar(object? a, System.EventArgs b) { nueva.Contenedor.Content = null; nueva.Pie.Content = null; enlace.ventana = null; if (dueño.MostrandoFormulario) dueño.CerrarFormulario(); }
        /// <summary>
        /// The dialog is shown only while this window is still the link's current one, so a
        /// superseded window never opens.
        /// </summary>
        internal void Mostrar() { if (enlace.ventana == nueva) nueva.ShowDialog(); } }

    private sealed partial class EnlaceFormulario
    {
        /// <summary>
        /// Sigue a <c>MostrandoFormulario</c>: al pasar a true (y sin ventana abierta) crea la ventana con el
        /// formulario y su pie, y la muestra como diálogo; al pasar a false cierra la que esté abierta.
        /// </summary>
        internal void aqn()
        {
            if (vm is null) return;
            if (vm.MostrandoFormulario && ventana is null)
            {
                var nueva = new FormularioWindow { Owner = System.Windows.Window.GetWindow(vista), Width = ancho, DataContext = vm };
                if (alto is { } a) nueva.Height = a; else nueva.SizeToContent = System.Windows.SizeToContent.Height;
                // El título sigue al vm: el mismo formulario sirve para alta y edición.
                nueva.SetBinding(TitleProperty, new System.Windows.Data.Binding(nameof(IFormularioDialogo.TituloFormulario)));
                nueva.TituloEncabezado.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                    new System.Windows.Data.Binding(nameof(IFormularioDialogo.TituloFormulario)));
                var glyph = Formulario.GetGlyph(formulario);
                nueva.GlyphEncabezado.Text = glyph;
                if (string.IsNullOrEmpty(glyph)) nueva.IconoEncabezado.Visibility = System.Windows.Visibility.Collapsed;
                var subtitulo = Formulario.GetSubtitulo(formulario);
                nueva.SubtituloEncabezado.Text = subtitulo;
                if (string.IsNullOrEmpty(subtitulo)) nueva.SubtituloEncabezado.Visibility = System.Windows.Visibility.Collapsed;
                nueva.Contenedor.Content = formulario;
                nueva.Pie.Content = pie;
                if (pie is null) nueva.BarraPie.Visibility = System.Windows.Visibility.Collapsed;
                else AgrandarBotones(pie);
                ventana = nueva;
                var cierre = new CierreFormulario { nueva = nueva, dueño = vm, enlace = this };
                nueva.Closed += cierre.AlCerrar;
                // ShowDialog bloquea: se deja para después de que termine el cambio de propiedad en curso.
                nueva.Dispatcher.BeginInvoke(new Action(cierre.Mostrar));
            }
            else if (!vm.MostrandoFormulario && ventana is not null) ventana.Close();
        }
    }
}

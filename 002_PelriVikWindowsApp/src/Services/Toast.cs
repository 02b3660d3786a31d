using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Avisos breves dentro de la app: una pila en la esquina inferior derecha de la ventana principal
/// (o de la pantalla, si todavía no hay ventana). Cada aviso se quita solo al cumplir sus segundos,
/// o antes con un clic. La ventana que los lleva no toma el foco.
/// </summary>
public static class Toast
{
    private static Window? _ventana;
    private static StackPanel? _pila;

    /// <summary>Muestra un aviso. Se puede llamar desde cualquier hilo.</summary>
    public static void Mostrar(string mensaje, TipoToast tipo = TipoToast.Info, double segundos = 4)
    {
        var app = Application.Current;
        if (app is null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(() => Mostrar(mensaje, tipo, segundos));
            return;
        }

        var (fondo, tinta) = tipo switch
        {
            TipoToast.Success => ("Fs.Brush.SuccessSoft", "Fs.Brush.SuccessText"),
            TipoToast.Error => ("Fs.Brush.ErrorSoft", "Fs.Brush.ErrorText"),
            _ => ("Fs.Brush.InfoSoft", "Fs.Brush.InfoText"),
        };
        var texto = new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        texto.SetResourceReference(TextBlock.ForegroundProperty, tinta);
        var aviso = new Border
        {
            Child = texto,
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 6, 0, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        aviso.SetResourceReference(Border.BackgroundProperty, fondo);
        aviso.SetResourceReference(Border.BorderBrushProperty, "Fs.Brush.Border");
        aviso.MouseLeftButtonUp += (_, _) => Quitar(aviso);

        var ventana = Ventana(app);
        _pila!.Children.Add(aviso);
        if (!ventana.IsVisible) ventana.Show();
        Colocar();

        var reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(segundos) };
        reloj.Tick += (_, _) => { reloj.Stop(); Quitar(aviso); };
        reloj.Start();
    }

    private static Window Ventana(Application app)
    {
        if (_ventana is null)
        {
            _pila = new StackPanel { Margin = new Thickness(8) };
            _ventana = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = _pila,
            };
            _ventana.SizeChanged += (_, _) => Colocar();
            _ventana.Closed += (_, _) => { _ventana = null; _pila = null; };
            // WPF hace principal a la primera ventana que se crea; la de avisos nunca debe serlo.
            if (app.MainWindow == _ventana) app.MainWindow = null;
        }
        // Sobre la ventana principal mientras se ve; sin ella, sobre todo lo demás.
        var principal = app.MainWindow;
        if (principal is { IsVisible: true } && principal != _ventana)
        {
            _ventana.Owner = principal;
            _ventana.Topmost = false;
        }
        else _ventana.Topmost = true;
        return _ventana;
    }

    private static void Colocar()
    {
        if (_ventana is null) return;
        var dueño = _ventana.Owner;
        var area = dueño is { WindowState: WindowState.Normal }
            ? new Rect(dueño.Left, dueño.Top, dueño.ActualWidth, dueño.ActualHeight)
            : SystemParameters.WorkArea;
        _ventana.Left = area.Right - _ventana.ActualWidth - 16;
        _ventana.Top = area.Bottom - _ventana.ActualHeight - 16;
    }

    private static void Quitar(Border aviso)
    {
        if (_pila is null || !_pila.Children.Contains(aviso)) return;
        _pila.Children.Remove(aviso);
        if (_pila.Children.Count == 0) _ventana?.Hide();
    }
}

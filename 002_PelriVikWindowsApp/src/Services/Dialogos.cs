using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Diálogos modales pequeños que piden un dato a la mitad de una acción: texto, una opción, un
/// método de pago, una cantidad o un monto. Cada uno devuelve null si se cancela.
/// </summary>
public static class Dialogos
{
    /// <summary>Métodos de pago de caja (los códigos que guardan los movimientos).</summary>
    public static IReadOnlyList<Opcion> MetodosPago { get; } =
    [
        new("CASH", "Efectivo"), new("CARD", "Tarjeta"), new("TRANSFER", "Transferencia"),
    ];

    public static string? PedirTexto(string titulo, string mensaje, string inicial = "", bool password = false,
        string btnOk = "Aceptar")
    {
        var caja = new TextBox { Text = inicial };
        var clave = new PasswordBox { Password = inicial };
        Control campo = password ? clave : caja;
        if (!Abrir(titulo, mensaje, btnOk, () => null, campo)) return null;
        return password ? clave.Password : caja.Text;
    }

    /// <summary>Devuelve el índice de la opción elegida.</summary>
    public static int? ElegirOpcion(string titulo, string mensaje, IReadOnlyList<string> opciones, string btnOk = "Aceptar")
    {
        var lista = Lista(opciones, 0);
        if (!Abrir(titulo, mensaje, btnOk, () => lista.SelectedIndex < 0 ? "Elige una opción." : null, lista)) return null;
        return lista.SelectedIndex;
    }

    /// <summary>Devuelve el código del método elegido; parte del método <paramref name="actual"/>.</summary>
    public static string? ElegirMetodoPago(string titulo, string mensaje, string? actual, string btnOk = "Aceptar")
    {
        var lista = ListaMetodos(actual);
        if (!Abrir(titulo, mensaje, btnOk, () => null, lista)) return null;
        return MetodosPago[lista.SelectedIndex].Valor;
    }

    /// <summary>Pide una cantidad entre 1 y <paramref name="max"/>; parte de <paramref name="max"/>.</summary>
    public static int? ElegirCantidad(string titulo, string nombre, int max, Func<int, string> detalle)
    {
        var caja = new TextBox { Text = max.ToString(CultureInfo.CurrentCulture) };
        var texto = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Text = detalle(max) };
        texto.SetResourceReference(FrameworkElement.StyleProperty, "Fs.Style.Subtitle");
        caja.TextChanged += (_, _) =>
            texto.Text = int.TryParse(caja.Text, out var n) && n >= 1 && n <= max ? detalle(n) : string.Empty;
        int cantidad = 0;
        if (!Abrir(titulo, nombre, "Aceptar",
                () => int.TryParse(caja.Text, out cantidad) && cantidad >= 1 && cantidad <= max
                    ? null : $"Escribe una cantidad entre 1 y {max}.",
                Etiqueta($"Cantidad (1 a {max})"), caja, texto))
            return null;
        return cantidad;
    }

    /// <summary>Pide monto y método de un cobro; el monto parte del saldo.</summary>
    public static (double Monto, string Metodo)? PedirCobro(string titulo, double saldo)
    {
        var caja = new TextBox { Text = saldo.ToString("0.00", CultureInfo.CurrentCulture) };
        var metodos = ListaMetodos(null);
        double monto = 0;
        if (!Abrir(titulo, $"Saldo pendiente: {saldo.ToString("C2", CultureInfo.CurrentCulture)}", "Cobrar",
                () => LeerMonto(caja.Text, out monto) && monto > 0 ? null : "Escribe un monto mayor que cero.",
                Etiqueta("Monto"), caja, Etiqueta("Método de pago"), metodos))
            return null;
        return (monto, MetodosPago[metodos.SelectedIndex].Valor);
    }

    /// <summary>Pide monto, método y concepto de un anticipo; el concepto vacío vuelve null.</summary>
    public static (double Monto, string Metodo, string? Concepto)? PedirAnticipo(string nombre)
    {
        var caja = new TextBox();
        var metodos = ListaMetodos(null);
        var concepto = new TextBox();
        double monto = 0;
        if (!Abrir("Registrar anticipo", nombre, "Registrar",
                () => LeerMonto(caja.Text, out monto) && monto > 0 ? null : "Escribe un monto mayor que cero.",
                Etiqueta("Monto"), caja, Etiqueta("Método de pago"), metodos, Etiqueta("Concepto (opcional)"), concepto))
            return null;
        return (monto, MetodosPago[metodos.SelectedIndex].Valor,
            string.IsNullOrWhiteSpace(concepto.Text) ? null : concepto.Text.Trim());
    }

    /// <summary>Pide el saldo a favor correcto (cero o más); parte del saldo actual.</summary>
    public static double? PedirCorreccionSaldo(double saldoActual)
    {
        var caja = new TextBox { Text = saldoActual.ToString("0.00", CultureInfo.CurrentCulture) };
        double saldo = 0;
        if (!Abrir("Corregir saldo a favor",
                $"Saldo a favor actual: {saldoActual.ToString("C2", CultureInfo.CurrentCulture)}. Escribe el saldo correcto.",
                "Guardar",
                () => LeerMonto(caja.Text, out saldo) && saldo >= 0 ? null : "Escribe un monto de cero o más.",
                Etiqueta("Saldo a favor"), caja))
            return null;
        return saldo;
    }

    private static bool LeerMonto(string texto, out double monto) =>
        double.TryParse(texto.Trim(), NumberStyles.Currency, CultureInfo.CurrentCulture, out monto);

    internal static TextBlock Etiqueta(string texto)
    {
        var etiqueta = new TextBlock { Text = texto, Margin = new Thickness(0, 10, 0, 4) };
        etiqueta.SetResourceReference(FrameworkElement.StyleProperty, "Fs.Style.Label");
        return etiqueta;
    }

    private static ListBox Lista(IEnumerable<string> opciones, int elegida)
    {
        var lista = new ListBox { MaxHeight = 260 };
        foreach (var o in opciones) lista.Items.Add(o);
        lista.SelectedIndex = elegida;
        // Ctrl+clic no deja la lista sin elección: quien llama lee la opción por su índice.
        lista.SelectionChanged += (_, e) => { if (lista.SelectedIndex < 0 && e.RemovedItems.Count > 0) lista.SelectedItem = e.RemovedItems[0]; };
        return lista;
    }

    private static ListBox ListaMetodos(string? actual)
    {
        var indice = MetodosPago.ToList().FindIndex(m => m.Valor == actual);
        return Lista(MetodosPago.Select(m => m.Etiqueta), Math.Max(0, indice));
    }

    /// <summary>
    /// Arma y muestra el diálogo: mensaje, campos y los botones Cancelar / <paramref name="btnOk"/>.
    /// <paramref name="validar"/> devuelve el error a mostrar, o null si se puede aceptar.
    /// </summary>
    internal static bool Abrir(string titulo, string mensaje, string btnOk, Func<string?> validar, params UIElement[] campos)
    {
        var cuerpo = new StackPanel { Margin = new Thickness(20) };
        var texto = new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        cuerpo.Children.Add(texto);
        foreach (var campo in campos) cuerpo.Children.Add(campo);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        error.SetResourceReference(TextBlock.ForegroundProperty, "Fs.Brush.ErrorText");
        cuerpo.Children.Add(error);

        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        cancelar.SetResourceReference(FrameworkElement.StyleProperty, "Fs.Style.ButtonSecondary");
        var aceptar = new Button { Content = btnOk, IsDefault = true };
        aceptar.SetResourceReference(FrameworkElement.StyleProperty, "Fs.Style.ButtonPrimary");
        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        botones.Children.Add(cancelar);
        botones.Children.Add(aceptar);
        cuerpo.Children.Add(botones);

        var ventana = new Window
        {
            Title = titulo,
            Content = cuerpo,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ventana.SetResourceReference(Control.BackgroundProperty, "Fs.Brush.Bg");
        ventana.SetResourceReference(Control.ForegroundProperty, "Fs.Brush.TextPrimary");
        if (DuenoActual() is { } dueño) ventana.Owner = dueño;
        else ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        aceptar.Click += (_, _) =>
        {
            var mensajeError = validar();
            if (mensajeError is null) { ventana.DialogResult = true; return; }
            error.Text = mensajeError;
            error.Visibility = Visibility.Visible;
        };
        // El primer campo recibe el foco para escribir de inmediato.
        ventana.Loaded += (_, _) => (campos.FirstOrDefault(c => c is Control) as Control ?? aceptar).Focus();
        return ventana.ShowDialog() == true;
    }

    /// <summary>La ventana activa de la app (o la principal), si se ve.</summary>
    private static Window? DuenoActual()
    {
        var app = Application.Current;
        if (app is null) return null;
        var activa = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
        return activa is { IsVisible: true } ? activa : null;
    }
}

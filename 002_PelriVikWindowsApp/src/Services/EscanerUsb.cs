using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// La pistola es un teclado: suelta teclazos muy seguidos y Enter (o Tab) al final. Si la caja enfocada es
/// destino del escáner, el código entra ahí mismo. Si no, se lo mandamos a la pantalla que se ve
/// al frente; si el tecleo es lento, se trata como tecleo normal.
/// </summary>
public static class EscanerUsb
{
    public static TimeSpan PromedioMaximo { get; set; } = TimeSpan.FromMilliseconds(40);
    public static TimeSpan PausaReinicio { get; set; } = TimeSpan.FromMilliseconds(300);
    public static int MinCaracteres { get; set; } = 4;

    private static readonly Stopwatch Reloj = Stopwatch.StartNew();
    private static readonly StringBuilder Buffer = new();
    private static TimeSpan _inicio, _ultima;
    private static bool _iniciado;
    private static TextBox? _caja;
    private static string _textoPrevio = string.Empty;
    private static int _cursorPrevio;

    /// <summary>La pantalla que recibe el escaneo cuando cae en la ventana principal.</summary>
    public static Func<object?>? PantallaActiva { get; set; }

    /// <summary>Si en la ventana principal nadie recibe el escaneo, se ofrece aquí. True: alguien lo recibió.</summary>
    public static Func<string, bool>? Global { get; set; }

    public static event EventHandler<string>? Escaneado;

    public static void Iniciar()
    {
        // Registering the class handlers twice would make every key count twice.
        if (_iniciado)
            return;
        _iniciado = true;
        // handledEventsToo is set so that text a control has already marked handled still goes
        // into the buffer.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewTextInputEvent,
            new TextCompositionEventHandler(AlEscribir), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(AlPresionar));
    }

    private static void AlEscribir(object sender, TextCompositionEventArgs e)
    {
        // Terminators and empty text never enter the buffer, so the code ends up without the Enter
        // or Tab that closes it.
        if (string.IsNullOrEmpty(e.Text) || e.Text is "\r" or "\n" or "\t")
            return;

        var ahora = Reloj.Elapsed;
        // After a pause the input counts as a new burst. The focused box and its text and caret
        // are saved before the keystrokes change them, so DeshacerTecleo can restore them.
        if (Buffer.Length == 0 || ahora - _ultima > PausaReinicio)
        {
            Buffer.Clear();
            _inicio = ahora;
            _caja = Keyboard.FocusedElement as TextBox;
            _textoPrevio = _caja?.Text ?? string.Empty;
            _cursorPrevio = _caja?.CaretIndex ?? 0;
        }
        Buffer.Append(e.Text);
        _ultima = ahora;
    }

    private static void AlPresionar(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Tab or Key.Return))
        {
            // Editing or navigation keys mean a person is typing, so the partial buffer is
            // dropped.
            if (e.Key is Key.Back or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete)
                Buffer.Clear();
            return;
        }

        var ahora = Reloj.Elapsed;
        var n = Buffer.Length;
        // A scan needs at least MinCaracteres characters, an Enter or Tab that arrives within
        // PausaReinicio of the last character, and an average gap of no more than PromedioMaximo
        // between characters. For example, 10 characters spread over 9 gaps must span at most 40
        // ms × 9 = 360 ms.
        bool esEscaneo = n >= MinCaracteres &&
                         ahora - _ultima <= PausaReinicio &&
                         (_ultima - _inicio) <= PromedioMaximo * (n - 1);

        var codigo = Buffer.ToString().Trim();
        Buffer.Clear();

        if (!esEscaneo || codigo.Length == 0)
            return;

        // Enter or Tab is marked handled only when the code was delivered. Otherwise the key keeps
        // its normal effect.
        if (Repartir(sender as Window, codigo))
        {
            e.Handled = true;
            Escaneado?.Invoke(null, codigo);
        }
    }

    private static bool Repartir(Window? ventana, string codigo)
    {
        var foco = Keyboard.FocusedElement;

        if (foco is PasswordBox)                   // nunca meter un código en un campo de contraseña
            return false;

        // Una caja marcada como destino del escáner recibe el código entero.
        if (foco as TextBox is { } caja && Escaner.GetDestino(caja))
        {
            caja.Text = codigo;
            caja.CaretIndex = codigo.Length;
            // This pushes the value to the bound source right away instead of waiting for the box
            // to lose focus.
            caja.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            return true;
        }

        // En la ventana principal recibe la pantalla activa; en otra ventana, su DataContext.
        bool esPrincipal = ventana is not null && ventana == Application.Current?.MainWindow;
        var pantalla = esPrincipal && PantallaActiva is not null
            ? PantallaActiva.Invoke()
            : ventana?.DataContext;

        if (pantalla is not IReceptorEscaner receptor)
        {
            // Fuera de un receptor, el escaneo solo vale en la ventana principal.
            if (!esPrincipal)
                return false;

            // Escaneo global: si nadie lo recibe, se deja como tecleo normal.
            if (Global?.Invoke(codigo) != true)
                return false;

            DeshacerTecleo(foco as TextBox);
            return true;
        }

        DeshacerTecleo(foco as TextBox);

        if (!receptor.AlEscanear(codigo))
            Toast.Mostrar($"No se encontró nada con el código {codigo}", TipoToast.Error, 4);
        return true;
    }

    // Los teclazos ya escribieron en la caja: se devuelve la caja a como estaba antes del escaneo.
    private static void DeshacerTecleo(TextBox? caja)
    {
        // The text is restored only in the box that was saved at the start of the burst. A
        // different box keeps its text.
        if (caja is null || caja != _caja)
            return;
        caja.Text = _textoPrevio;
        caja.CaretIndex = Math.Min(_cursorPrevio, _textoPrevio.Length);
        caja.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }
}

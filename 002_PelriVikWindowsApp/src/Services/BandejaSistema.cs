using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Una sola copia de la app por usuario (mutex con nombre) y su ícono en la bandeja de Windows:
/// al cerrar la ventana con sesión abierta, la app se oculta ahí y sigue avisando con globos.
/// </summary>
public static class BandejaSistema
{
    private const string NombreMutex = "PelriVik.LC.Instancia";

    private static Mutex? _mutex;
    private static Forms.NotifyIcon? _icono;
    private static Window? _ventana;
    private static bool _saliendo;
    private static Action? _alClicAviso;

    /// <summary>Decide si cerrar la ventana la oculta en la bandeja (true) o cierra la app.</summary>
    public static Func<bool>? PuedeOcultar { get; set; }

    /// <summary>La ventana principal se ve y es la ventana activa de Windows.</summary>
    public static bool VentanaAlFrente =>
        _ventana is { IsVisible: true, IsActive: true } v && v.WindowState != WindowState.Minimized;

    /// <summary>True si esta copia es la única; false si ya hay otra abierta.</summary>
    public static bool ReclamarInstancia()
    {
        _mutex = new Mutex(true, NombreMutex, out var creado);
        if (creado) return true;
        _mutex.Dispose();
        _mutex = null;
        return false;
    }

    /// <summary>Suelta el mutex para que otra copia (la que se reinicia) pueda abrir.</summary>
    public static void LiberarInstancia()
    {
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        _mutex = null;
    }

    /// <summary>Antes de instalar una actualización: quita el ícono y suelta la instancia.</summary>
    public static void SoltarParaActualizar()
    {
        QuitarIcono();
        LiberarInstancia();
    }

    /// <summary>Pone el ícono en la bandeja para <paramref name="ventana"/> y atiende su cierre.</summary>
    public static void Iniciar(Window ventana)
    {
        _ventana = ventana;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Abrir PelriVik LC", null, (_, _) => MostrarVentana());
        menu.Items.Add("Salir", null, (_, _) => { _saliendo = true; ventana.Close(); });
        _icono = new Forms.NotifyIcon
        {
            Text = "PelriVik LC",
            Icon = Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icono.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) MostrarVentana(); };
        _icono.BalloonTipClicked += (_, _) =>
        {
            MostrarVentana();
            var accion = _alClicAviso;
            _alClicAviso = null;
            accion?.Invoke();
        };

        ventana.Closing += AlCerrarVentana;
        // Sin quitarlo al salir, el ícono queda fantasma en la bandeja hasta pasarle el ratón.
        if (Application.Current is { } app)
        {
            app.Exit += (_, _) => QuitarIcono();
            // Al apagar o cerrar la sesión de Windows la ventana se cierra de verdad.
            app.SessionEnding += (_, _) => _saliendo = true;
        }
    }

    /// <summary>Trae la ventana principal al frente (la muestra si estaba oculta o minimizada).</summary>
    public static void MostrarVentana()
    {
        if (_ventana is null) return;
        _ventana.Show();
        if (_ventana.WindowState == WindowState.Minimized) _ventana.WindowState = WindowState.Normal;
        _ventana.Activate();
    }

    /// <summary>Globo de la bandeja; al tocarlo se muestra la ventana y corre <paramref name="alClic"/>.</summary>
    public static void Avisar(string titulo, string texto, Action? alClic = null)
    {
        if (_icono is null) return;
        _alClicAviso = alClic;
        _icono.ShowBalloonTip(5000, titulo, texto, Forms.ToolTipIcon.Info);
    }

    private static void AlCerrarVentana(object? sender, CancelEventArgs e)
    {
        if (_saliendo || PuedeOcultar?.Invoke() != true) return;
        e.Cancel = true;
        _ventana?.Hide();
    }

    private static void QuitarIcono()
    {
        if (_icono is null) return;
        _icono.Visible = false;
        _icono.Dispose();
        _icono = null;
    }
}

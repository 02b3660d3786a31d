using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PelriVik.Windows.App.Services;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Cambiar la contraseña de un usuario desde Catálogos ▸ Usuarios.
/// </summary>
public partial class CambiarPasswordWindow : Window
{
    private const int MinLargo = 6;
    private readonly Func<string, Task<string?>> _guardar;

    /// <summary>Si los campos están mostrando la contraseña en texto (ojo) o en puntos.</summary>
    private bool _visible;
    /// <summary>Mientras el texto se vuelca a los campos ocultos para no disparar el cálculo.</summary>
    private bool _sincronizando;
    private bool _guardando;

    public CambiarPasswordWindow(UsuarioFila fila, Func<string, Task<string?>> guardar)
    {
        InitializeComponent();
        _guardar = guardar;
        // Cabecera de avatar + nombre + rol (con el color del rol).
        var color = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fila.ColorRol)!;
        AvatarFondo.Background = color;
        AvatarIniciales.Foreground = color;
        AvatarIniciales.Text = fila.Iniciales;
        AvatarFoto.ImageSource = fila.Foto;
        TextoNombre.Text = string.IsNullOrWhiteSpace(fila.NombreCompleto) ? fila.Usuario.Correo : fila.NombreCompleto;
        TextoRol.Text = fila.RolEtiqueta;
        TextoRol.Foreground = color;
        TextoCorreo.Text = fila.Usuario.Correo;
        Loaded += (_, _) => CajaNueva.Focus();
        Actualizar();
    }

    /// <summary>La contraseña nueva, la escriba en el campo oculto o en el visible.</summary>
    private string Nueva => _visible ? TextoNueva.Text : CajaNueva.Password;
    private string Confirmar => _visible ? TextoConfirmar.Text : CajaConfirmar.Password;

    // ---------- Campos, ojo y generador ----------

    /// <summary>Recalcula requisitos y fuerza al teclear.</summary>
    private void Campo_Changed(object sender, RoutedEventArgs e)
    {
        if (_sincronizando) return;
        CajaError.Visibility = Visibility.Collapsed; // teclear quita el error anterior
        Actualizar();
    }

    private void Campo_Foco(object sender, RoutedEventArgs e)
    {
        PintarFoco(MarcoNueva, CajaNueva.IsKeyboardFocusWithin || TextoNueva.IsKeyboardFocusWithin);
        PintarFoco(MarcoConfirmar, CajaConfirmar.IsKeyboardFocusWithin || TextoConfirmar.IsKeyboardFocusWithin);
    }

    /// <summary>Borde en color primario y más grueso al enfocar.</summary>
    private static void PintarFoco(System.Windows.Controls.Border marco, bool foco)
    {
        marco.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty,
            foco ? "Fs.Brush.Primary" : "Fs.Brush.BorderStrong");
        marco.BorderThickness = new Thickness(foco ? 2 : 1);
    }

    /// <summary>Ojo: muestra u oculta la contraseña.</summary>
    private void Ver_Click(object sender, RoutedEventArgs e) => MostrarTexto(!_visible);

    /// <summary>Intercambia campos ocultos y visibles llevándose el texto.</summary>
    private void MostrarTexto(bool visible)
    {
        if (visible == _visible) return;
        _sincronizando = true;
        if (visible)
        {
            TextoNueva.Text = CajaNueva.Password;
            TextoConfirmar.Text = CajaConfirmar.Password;
        }
        else
        {
            CajaNueva.Password = TextoNueva.Text;
            CajaConfirmar.Password = TextoConfirmar.Text;
        }
        _sincronizando = false;
        _visible = visible;
        CajaNueva.Visibility = CajaConfirmar.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        TextoNueva.Visibility = TextoConfirmar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BotonCopiar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        IconoVer.Text = visible ? "\uED1A" : "\uE7B3"; // HidePassword / RevealPassword (MDL2)
        BotonVer.ToolTip = visible ? "Ocultar contraseña" : "Mostrar contraseña";
        Actualizar();
    }

    /// <summary>Genera una contraseña fuerte y la muestra para poder copiarla.</summary>
    private void Generar_Click(object sender, RoutedEventArgs e)
    {
        const string may = "ABCDEFGHJKLMNPQRSTUVWXYZ", min = "abcdefghjkmnpqrstuvwxyz", num = "23456789", sim = "#$%&*+-?@";
        var chars = new System.Collections.Generic.List<char>
        {
            Aleat(may), Aleat(may), Aleat(num), Aleat(sim),
        };
        while (chars.Count < 10) chars.Add(Aleat(may + min + num + sim));
        var nueva = new string(chars.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
        MostrarTexto(true); // que el administrador pueda copiarla
        _sincronizando = true;
        TextoNueva.Text = TextoConfirmar.Text = nueva;
        _sincronizando = false;
        CajaError.Visibility = Visibility.Collapsed;
        Actualizar();
    }

    private void Copiar_Click(object sender, RoutedEventArgs e)
    {
        if (Nueva.Length == 0) return;
        try
        {
            Clipboard.SetText(Nueva);
            Toast.Mostrar("Contraseña copiada", TipoToast.Success, 2);
        }
        catch { /* portapapeles ocupado: no pasa nada */ }
    }

    /// <summary>Refresca los checks de requisitos, el medidor de fuerza y el botón.</summary>
    private void Actualizar()
    {
        var pass = Nueva;
        var confirm = Confirmar;
        var okLargo = pass.Length >= MinLargo;
        var coinciden = confirm.Length > 0 && pass == confirm;
        Requisito(IconoLargo, ReqLargo, okLargo, pass.Length > 0);
        Requisito(IconoCoinciden, ReqCoinciden, coinciden, confirm.Length > 0);

        // Medidor por longitud y variedad de caracteres (4 barras + etiqueta).
        var (barras, etiqueta, color) = Fuerza(pass);
        var segs = new[] { Seg1, Seg2, Seg3, Seg4 };
        for (var i = 0; i < segs.Length; i++)
            segs[i].SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
                i < barras ? color : "Fs.Brush.NeutralSoft");
        TextoFuerza.Text = etiqueta;
        TextoFuerza.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            barras == 0 ? "Fs.Brush.TextTertiary" : color);

        BotonGuardar.IsEnabled = okLargo && coinciden && !_guardando;
    }

    /// <summary>Palomita si se cumple, cruz roja si no, puntito gris si todavía no se ha intentado.</summary>
    private static void Requisito(System.Windows.Controls.TextBlock icono, System.Windows.Controls.TextBlock texto,
        bool ok, bool intentado)
    {
        icono.Text = ok ? "\uE73E" : intentado ? "\uE711" : "\uE91F"; // Accept / ChromeClose / Record
        var brush = ok ? "Fs.Brush.SuccessText" : intentado ? "Fs.Brush.ErrorText" : "Fs.Brush.TextTertiary";
        icono.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brush);
        texto.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            ok || intentado ? brush : "Fs.Brush.TextSecondary");
    }

    /// <summary>1..4 barras, etiqueta y color del medidor según longitud y variedad de la contraseña.</summary>
    private static (int barras, string etiqueta, string color) Fuerza(string p)
    {
        if (p.Length == 0) return (0, "—", "Fs.Brush.TextTertiary");
        if (p.Length < MinLargo) return (1, "Muy corta", "Fs.Brush.Error");
        var puntos = 0;
        if (p.Length >= 8) puntos++;
        if (p.Length >= 12) puntos++;
        if (p.Any(char.IsLower) && p.Any(char.IsUpper)) puntos++;
        if (p.Any(char.IsDigit)) puntos++;
        if (p.Any(c => !char.IsLetterOrDigit(c))) puntos++;
        return puntos switch
        {
            <= 1 => (1, "Débil", "Fs.Brush.Error"),
            2 => (2, "Aceptable", "Fs.Brush.Warning"),
            3 => (3, "Buena", "Fs.Brush.Success"),
            _ => (4, "Fuerte", "Fs.Brush.Success"),
        };
    }

    // ---------- Guardar ----------

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        if (!BotonGuardar.IsEnabled) return;
        _guardando = true;
        BotonGuardar.Content = "Guardando…";
        BotonCancelar.IsEnabled = BotonGenerar.IsEnabled = false;
        CajaError.Visibility = Visibility.Collapsed;
        Actualizar();
        var error = await _guardar(Nueva);
        _guardando = false;
        BotonGuardar.Content = "Cambiar contraseña";
        BotonCancelar.IsEnabled = BotonGenerar.IsEnabled = true;
        if (error == null)
        {
            DialogResult = true;
            return;
        }
        TextoError.Text = error;
        CajaError.Visibility = Visibility.Visible;
        Actualizar();
    }

    /// <summary>Un carácter al azar (aleatorio criptográfico) de la cadena dada.</summary>
    internal static char Aleat(string de) => de[RandomNumberGenerator.GetInt32(de.Length)];

    // ---------- Modal ----------

    /// <summary>True si se cambió la contraseña. Oscurece la ventana principal mientras está abierto.</summary>
    public static bool Mostrar(UsuarioFila fila, Func<string, Task<string?>> guardar)
    {
        var dlg = new CambiarPasswordWindow(fila, guardar) { Owner = Application.Current?.MainWindow };
        ModalOverlay.Abrir();
        try { return dlg.ShowDialog() == true; }
        finally { ModalOverlay.Cerrar(); }
    }
}

/*
 * Shows a modal licence dialog and returns the last valid licence status it displayed. The static
 * Mostrar builds the window, blocks on ShowDialog and then reads _ultimo. The private Mostrar
 * fills the status box, the details and the key panel. Pintar colours the status box from Modo.
 * The activate and review handlers call LicenciaCliente, lock the buttons while they wait, and
 * feed the reply back through Mostrar and Resultado.
 */
using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Licencia de la app de caja: muestra el estado que da el servidor del negocio y permite activar una clave o
/// pedir una revisión.
/// </summary>
public partial class LicenciaWindow : Window
{
    /// <summary>
    /// Server address, passed to every LicenciaCliente call.
    /// </summary>
    private readonly string _url;
    /// <summary>
    /// Evaluated only when activating or reviewing, so the token is read at click time rather than
    /// when the window is built.
    /// </summary>
    private readonly Func<string> _token;
    /// <summary>
    /// Only affects the close button's caption.
    /// </summary>
    private readonly bool _arranque;
    /// <summary>
    /// Last status that had a non-empty Modo; stays null if none arrived, and is what the static
    /// Mostrar returns.
    /// </summary>
    private EstadoLicenciaApp? _ultimo;

    private LicenciaWindow(string url, Func<string> token, EstadoLicenciaApp? estado, bool arranque)
    {
        InitializeComponent();
        _url      = url;
        _token    = token;
        _arranque = arranque;
        // With a null status this first shows the no-connection message, which Loaded replaces if
        // the server query answers.
        Mostrar(estado);
        Loaded += async (_, _) =>
        {
            // Sin estado se pregunta uno al servidor al entrar.
            if (estado is null) Mostrar(await LicenciaCliente.ConsultarAsync(_url));
            // Focus runs after the status is known, because Mostrar decides whether the key panel
            // is visible.
            if (PanelActivar.Visibility == Visibility.Visible) Clave.Focus();
        };
    }

    public static EstadoLicenciaApp? Mostrar(Window? duena, string url, Func<string> token,
        EstadoLicenciaApp? estado = null, bool arranque = false)
    {
        var ventana = new LicenciaWindow(url, token, estado, arranque);
        // WPF rejects an Owner that has not been shown, hence the visibility check.
        if (duena is not null && duena.IsVisible) ventana.Owner = duena;
        ventana.ShowDialog();
        // Null when neither the initial status nor any reply carried a Modo.
        return ventana._ultimo;
    }

    private void Mostrar(EstadoLicenciaApp? e)
    {
        // A null status means no reply: the window shows error colours, hides the details and
        // leaves _ultimo unchanged.
        if (e is null)
        {
            TituloEstado.Text   = "Sin conexión con el servidor del negocio";
            MensajeEstado.Text  = "No se pudo consultar la licencia. Revisa que la PC servidor esté encendida con PelriVik LC abierto.";
            Pintar("Error");
            Detalles.Visibility = Visibility.Collapsed;
            return;
        }

        // Una respuesta sin Modo no trae licencia: se descarta sin tocar lo ya mostrado.
        if (string.IsNullOrEmpty(e.Modo)) return;

        _ultimo = e;

        Subtitulo.Text = e.Negocio is { Length: > 0 } nombre
            ? $"Registrada a nombre de {nombre}"
            : "El servidor de licencias está en la nube de Pelteno.";

        TituloEstado.Text  = e.Titulo;
        MensajeEstado.Text = e.Mensaje;
        Pintar(e.Modo);

        Detalles.Visibility = Visibility.Visible;
        ValorClave.Text     = e.Clave ?? "—";
        // An active licence or a key on record shows counts, e.g. UsuariosEnUso 2 and
        // UsuariosPermitidos 5 give "Propietario + 2 de 5 usuario(s)".
        ValorUsuarios.Text  = e.EsActiva || e.Clave is not null
            ? $"Propietario + {e.UsuariosEnUso} de {e.UsuariosPermitidos} usuario(s)"
            : "Solo el propietario (prueba)";

        EtiquetaVence.Text = "Vigencia";
        // An inactive status with Vence shows that date in local time; an inactive one without it
        // shows a dash; an active one shows a permanent licence.
        ValorVence.Text    = !e.EsActiva && e.Vence is { } v
            ? $"Hasta {v.ToLocalTime():dd/MM/yyyy HH:mm}"
            : !e.EsActiva ? "—" : "Permanente (pago único)";

        ValorRevision.Text = e.UltimaRevision is { } r
            ? r.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " (sin internet sigue funcionando)"
            : "Nunca";

        // Se ofrece el cuadro de clave siempre menos con una activa.
        PanelActivar.Visibility = e.EsActiva ? Visibility.Collapsed : Visibility.Visible;

        // Al arrancar, el botón dice cómo se sigue: con escritura o en solo lectura.
        BotonCerrar.Content = _arranque
            ? e.PermiteEscribir ? "Continuar" : "Continuar en solo lectura"
            : "Cerrar";
    }

    private void Pintar(string modo)
    {
        // Any Modo other than the three listed, including "Error", gets the error colours.
        var (caja, tinta) = modo switch
        {
            "Activa"       => ("Fs.Brush.SuccessSoft", "Fs.Brush.SuccessText"),
            "Prueba"       => ("Fs.Brush.InfoSoft", "Fs.Brush.InfoText"),
            "PruebaVencida" => ("Fs.Brush.WarningSoft", "Fs.Brush.WarningText"),
            _              => ("Fs.Brush.ErrorSoft", "Fs.Brush.ErrorText"),
        };

        // A resource reference rather than a fixed brush, so the colour follows the resource if
        // the theme changes.
        CajaEstado.SetResourceReference(Border.BackgroundProperty, caja);
        TituloEstado.SetResourceReference(Control.ForegroundProperty, tinta);
        MensajeEstado.SetResourceReference(Control.ForegroundProperty, tinta);
    }

    private void Resultado(string? texto, bool ok)
    {
        // Null or blank text hides the box; the click handlers use this to clear the previous
        // result before a request.
        if (string.IsNullOrWhiteSpace(texto))
        {
            CajaResultado.Visibility = Visibility.Collapsed;
            return;
        }

        TextoResultado.Text = texto;
        CajaResultado.SetResourceReference(Border.BackgroundProperty, ok ? "Fs.Brush.SuccessSoft" : "Fs.Brush.ErrorSoft");
        TextoResultado.SetResourceReference(Control.ForegroundProperty, ok ? "Fs.Brush.SuccessText" : "Fs.Brush.ErrorText");
        CajaResultado.Visibility = Visibility.Visible;
    }

    private void Ocupado(bool si)
    {
        // The close button is disabled too, so the dialog can't be closed from it mid-request; a
        // null cursor restores the default.
        BotonActivar.IsEnabled = BotonRevisar.IsEnabled = BotonCerrar.IsEnabled = !si;
        Cursor = si ? System.Windows.Input.Cursors.Wait : null;
    }

    private async void Activar_Click(object sender, RoutedEventArgs e)
    {
        var invitacion = Clave.Text.Trim();
        // Only the length is checked, after trimming, e.g. "LC-123" (6 characters) is rejected
        // here without a server call.
        if (invitacion.Length < 10)
        {
            Resultado("Escribe la clave completa (LC-XXXX-XXXX-XXXX).", ok: false);
            return;
        }

        Ocupado(true);
        Resultado(null, ok: false);
        try
        {
            var estado = await LicenciaCliente.ActivarAsync(_url, invitacion, _token());
            // Returning inside try still runs finally, so the buttons are re-enabled.
            if (estado is null) { Resultado("No hubo respuesta del servidor del negocio.", ok: false); return; }

            Mostrar(estado);
            // A null Ok counts as failure, as does false.
            Resultado(estado.Resultado, estado.Ok == true);
            // The key is cleared only on success, so a rejected key stays editable.
            if (estado.Ok == true) Clave.Clear();
        }
        finally { Ocupado(false); }
    }

    private async void Revisar_Click(object sender, RoutedEventArgs e)
    {
        Ocupado(true);
        Resultado(null, ok: false);
        try
        {
            // Same flow as activation, minus the key check and clearing.
            var estado = await LicenciaCliente.RevisarAsync(_url, _token());
            if (estado is null) { Resultado("No hubo respuesta del servidor del negocio.", ok: false); return; }

            Mostrar(estado);
            Resultado(estado.Resultado, estado.Ok == true);
        }
        finally { Ocupado(false); }
    }

    /// <summary>
    /// After closing, the static Mostrar returns whatever _ultimo holds.
    /// </summary>
    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * A modal dialog resets the user's own password by sending a six-digit code and the new password
 * to a local server. Mostrar opens the window and returns the user name only when the dialog
 * closes with true. Cambiar_Click checks the input first, then posts it as JSON. On success it
 * stores the returned user name and sets DialogResult, which closes the dialog. Any failure shows
 * a message in the error box and leaves the dialog open.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Cambiar la contraseña propia, sin pedir la actual: el código de 6 dígitos es la
/// prueba. Lo resuelve el servidor de esta misma PC.
/// </summary>
public partial class RecuperarAccesoWindow : Window
{
    private readonly string _url;

    /// <summary>El usuario al que se cambió la contraseña, o null si no se hizo.</summary>
    private string? _usuario;

    private RecuperarAccesoWindow(string url)
    {
        InitializeComponent();
        _url = url;
        Loaded += (_, _) => Codigo.Focus();
    }

    /// <summary>Abre la ventana y devuelve el usuario al que se le cambió la clave.</summary>
    public static string? Mostrar(Window? duena, string url)
    {
        var ventana = new RecuperarAccesoWindow(url);
        // An owner that exists but is hidden is not used, so the dialog is centered on screen
        // instead.
        if (duena is not null && duena.IsVisible)
            ventana.Owner = duena;
        else
            ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        return ventana.ShowDialog() == true ? ventana._usuario : null;
    }

    private void Error(string texto)
    {
        TextoError.Text = texto;
        CajaError.Visibility = Visibility.Visible;
    }

    private async void Cambiar_Click(object sender, RoutedEventArgs e)
    {
        CajaError.Visibility = Visibility.Collapsed;

        // Non-digit characters are stripped first, so "123 456" or "123-456" both pass as six
        // digits.
        var codigo = new string(Codigo.Text.Where(char.IsDigit).ToArray());
        if (codigo.Length != 6)
        {
            Error("Escribe el código de 6 dígitos.");
            return;
        }
        if (Contrasena.Password.Length < 6)
        {
            Error("La contraseña debe tener al menos 6 caracteres.");
            return;
        }
        if (Contrasena.Password != Contrasena2.Password)
        {
            Error("Las contraseñas no coinciden.");
            return;
        }

        BotonCambiar.IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
            using var respuesta = await http.PostAsJsonAsync(
                _url.TrimEnd('/') + "/lc/v1/recuperar",
                new { codigo, password = Contrasena.Password });

            var contenido = await respuesta.Content.ReadAsStringAsync();
            var datos = JsonNode.Parse(contenido) as JsonObject;
            // The call fails when the HTTP status is not a success or when "ok" is missing or not
            // true; the server's "mensaje" is shown when it sends one.
            if (!respuesta.IsSuccessStatusCode || datos?["ok"]?.GetValue<bool>() != true)
            {
                Error(datos?["mensaje"]?.ToString()
                      ?? "No se pudo cambiar la contraseña. Inténtalo de nuevo.");
                return;
            }

            _usuario = datos["usuario"]?.ToString();
            MessageBox.Show(this,
                "Listo. Tu contraseña se cambió.\n\nTu usuario para iniciar sesión es:  " + _usuario,
                "PelriVik LC", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the window and makes ShowDialog in Mostrar return true.
            DialogResult = true;
        }
        catch
        {
            // Any exception lands here, including a request that runs past the 40-second timeout
            // or a body that is not JSON.
            Error("No hubo respuesta del servidor de PelriVik LC en esta PC.");
        }
        finally
        {
            // This runs on every path, including the early return, so the button and cursor are
            // always restored.
            BotonCambiar.IsEnabled = true;
            Cursor = null;
        }
    }
}

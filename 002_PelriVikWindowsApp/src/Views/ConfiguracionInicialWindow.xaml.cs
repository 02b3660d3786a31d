/*
 * Modal dialog that creates a new business on the server by posting the business name and the
 * administrator's details. Mostrar opens it and reports success. Crear_Click checks the fields in
 * order and sends a single JSON request, and only a success status closes the window with a true
 * result.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;

namespace PelriVik.Windows.App.Views
{
    /// <summary>
    /// El único paso de configuración de un negocio nuevo: elegir su nombre y el administrador.
    /// </summary>
    public partial class ConfiguracionInicialWindow : Window
    {
        private readonly string _url;

        private ConfiguracionInicialWindow(string url)
        {
            InitializeComponent();
            _url = url;
            Loaded += (_, _) => Negocio.Focus();
        }

        /// <summary>True si el negocio quedó creado y se puede iniciar sesión.</summary>
        public static bool Mostrar(string url)
        {
            // ShowDialog returns a nullable bool; closing with the window button gives null, which
            // counts as false here.
            return new ConfiguracionInicialWindow(url).ShowDialog() == true;
        }

        private void Error(string texto)
        {
            TextoError.Text = texto;
            CajaError.Visibility = Visibility.Visible;
        }

        private async void Crear_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier error, so after each click only the first failed check is shown.
            CajaError.Visibility = Visibility.Collapsed;
            if (Negocio.Text.Trim().Length == 0)
            {
                Error("Escribe el nombre del negocio.");
                return;
            }
            if (Nombre.Text.Trim().Length == 0)
            {
                Error("Escribe tu nombre.");
                return;
            }
            if (Usuario.Text.Trim().Length < 3)
            {
                Error("Escribe un usuario o correo (mínimo 3 caracteres).");
                return;
            }
            // The password is measured untrimmed, unlike the other fields.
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

            // Disabled during the request so a second click cannot send it again; finally
            // re-enables it on every path.
            BotonCrear.IsEnabled = false;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var resp = await http.PostAsJsonAsync(_url.TrimEnd('/') + "/lc/v1/configurar", new
                {
                    negocio = Negocio.Text.Trim(),
                    nombre = Nombre.Text.Trim(),
                    apellido = Apellido.Text.Trim(),
                    correo = Usuario.Text.Trim(),
                    password = Contrasena.Password,
                });
                if (!resp.IsSuccessStatusCode)
                {
                    // Shows the server's response body as the reason.
                    Error("No se pudo crear el negocio: " + await resp.Content.ReadAsStringAsync());
                    return;
                }
                MessageBox.Show(this,
                    "Listo. Ahora inicia sesión con «" + Usuario.Text.Trim() + "» y tu contraseña.",
                    "PelriVik LC", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Network failures and the 15-second timeout end up here and are shown as an error
                // instead of closing the window.
                Error("No se pudo crear el negocio: " + ex.Message);
            }
            finally
            {
                BotonCrear.IsEnabled = true;
            }
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}

/*
 * Modal dialog where the user chooses whether this PC acts as the server or connects to one, and
 * which returns the chosen ConexionLC. The constructor fills both the server and client panels
 * from a previous connection or from defaults, and can show a notice passed in by the caller. Leer
 * checks the fields of the selected mode and builds the result. Both Probar, which asks the
 * address for a reply without closing, and Continuar, which stores the result and closes, depend
 * on it. The server panel lists this PC's IP addresses with the typed port and can add a firewall
 * rule for that port.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Media;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.Views
{
    /// <summary>
    /// La primera vez que se abre PelriVik LC: se elige si esta PC será el servidor del negocio o se
    /// conectará a uno.
    /// </summary>
    public partial class ConexionWindow : Window
    {
        /// <summary>
        /// Set only by Continuar_Click; it stays null if the window is closed any other way.
        /// </summary>
        private ConexionLC? _resultado;

        private ConexionWindow(ConexionLC? previa, string? aviso)
        {
            InitializeComponent();
            // With no previous connection, a new ConexionLC supplies the default mode and port.
            var conexion = previa ?? new ConexionLC();

            OpcionServidor.IsChecked = conexion.EsServidor;
            OpcionCliente.IsChecked = !conexion.EsServidor;
            PuertoServidor.Text = conexion.Puerto.ToString();
            PuertoCliente.Text = conexion.Puerto.ToString();
            // In server mode the stored IP is not shown to the user, so the client field starts
            // empty.
            IpCliente.Text = conexion.EsServidor ? string.Empty : conexion.Ip;

            if (aviso != null)
            {
                TextoAviso.Text = aviso;
                CajaAviso.Visibility = Visibility.Visible;
            }

            ActualizarIps();
            // The IP list is rebuilt on every keystroke so it always shows the port as currently
            // typed.
            PuertoServidor.TextChanged += (_, _) => ActualizarIps();
            ActualizarPaneles();
        }

        private void ActualizarIps()
        {
            var ips = ConexionLC.IpsLocales();
            var puerto = Puerto(PuertoServidor.Text)?.ToString() ?? "?";
            TextoIps.Text = ips.Count == 0
                ? "Sin red: conecta este equipo a la red del negocio"
                : string.Join(Environment.NewLine, System.Linq.Enumerable.Select(ips, ip => $"{ip}  ·  puerto {puerto}"));
        }

        /// <summary>Muestra la ventana y devuelve la conexión elegida, o null si la cerraron.</summary>
        public static ConexionLC? Mostrar(ConexionLC? previa, string? aviso)
        {
            var ventana = new ConexionWindow(previa, aviso);
            // ShowDialog blocks until DialogResult is set or the window is closed.
            ventana.ShowDialog();
            return ventana._resultado;
        }

        private void Modo_Checked(object sender, RoutedEventArgs e) => ActualizarPaneles();

        private void ActualizarPaneles()
        {
            // Checked handlers can fire while InitializeComponent is still building the tree,
            // before these fields are assigned.
            if (PanelServidor == null || PanelCliente == null)
            {
                return;
            }
            PanelServidor.Visibility = OpcionServidor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelCliente.Visibility = OpcionCliente.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private static int? Puerto(string texto)
        {
            // Accepts 1 to 65535 after trimming: " 8080 " gives 8080, while "0", "70000" and "abc"
            // give null.
            return int.TryParse(texto.Trim(), out var p) && p > 0 && p < 65536 ? p : null;
        }

        private ConexionLC? Leer(out string? error)
        {
            error = null;
            if (OpcionServidor.IsChecked == true)
            {
                var puerto = Puerto(PuertoServidor.Text);
                if (puerto == null)
                {
                    error = "Escribe un puerto válido (1 a 65535).";
                    return null;
                }
                // The server always records the loopback address; only the port comes from the
                // form.
                return new ConexionLC { Modo = "Servidor", Ip = "127.0.0.1", Puerto = puerto.Value };
            }

            var ip = IpCliente.Text.Trim();
            if (ip.Length == 0)
            {
                error = "Escribe la dirección IP del servidor (por ejemplo 192.168.1.20).";
                return null;
            }
            if (!IPAddress.TryParse(ip, out _) && Uri.CheckHostName(ip) == UriHostNameType.Unknown)
            {
                error = "Esa dirección IP no es válida.";
                return null;
            }
            var puertoCliente = Puerto(PuertoCliente.Text);
            if (puertoCliente == null)
            {
                error = "Escribe un puerto válido (1 a 65535).";
                return null;
            }
            return new ConexionLC { Modo = "Cliente", Ip = ip, Puerto = puertoCliente.Value };
        }

        /// <summary>
        /// Prueba que el servidor responda antes de aceptar.
        /// </summary>
        private async void Probar_Click(object sender, RoutedEventArgs e)
        {
            // On invalid input, error is set whenever the result is null, so the null-forgiving
            // access below holds.
            var conexion = Leer(out var error);
            if (conexion == null)
            {
                MostrarPrueba(error!, false);
                return;
            }
            // A null colour flag shows this progress text in the neutral colour while the query is
            // awaited.
            MostrarPrueba("Buscando el servidor…", null);
            var estado = await ConexionLC.ConsultarAsync(conexion.Url);
            // A null state means the server gave no usable reply.
            if (estado == null)
            {
                MostrarPrueba("No responde. Revisa la IP, el puerto y que PelriVik LC esté abierto en el servidor.", false);
            }
            else
            {
                // An empty business name means the server answered but has not been set up yet.
                MostrarPrueba(string.IsNullOrEmpty(estado.Negocio)
                    ? "Conectado (servidor sin configurar)"
                    : "Conectado: " + estado.Negocio, true);
            }
        }

        private void MostrarPrueba(string texto, bool? ok)
        {
            TextoPrueba.Text = texto;
            // Three states: true gives the success colour, false the error colour and null the
            // secondary text colour.
            TextoPrueba.Foreground = ok == true ? (Brush)FindResource("Fs.Brush.SuccessText")
                : ok == false ? (Brush)FindResource("Fs.Brush.ErrorText")
                : (Brush)FindResource("Fs.Brush.TextSecondary");
        }

        private void Firewall_Click(object sender, RoutedEventArgs e)
        {
            // With an invalid server port the button does nothing and shows no message.
            var puerto = Puerto(PuertoServidor.Text);
            if (puerto == null)
            {
                return;
            }
            var ok = ArranqueLC.PermitirEnFirewall(puerto.Value);
            MessageBox.Show(this,
                ok ? $"Listo: las otras PCs de la red ya pueden conectarse al puerto {puerto}."
                   : "No se pudo agregar la regla (¿se canceló el permiso de administrador?). " +
                     "También puedes aceptar el aviso del firewall que aparece la primera vez que se abre el servidor.",
                "PelriVik LC",
                MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void Continuar_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Probar, this accepts the input without contacting the server.
            var conexion = Leer(out var error);
            if (conexion == null)
            {
                // Validation errors reuse the notice box shown at start-up, and the window stays
                // open.
                TextoAviso.Text = error;
                CajaAviso.Visibility = Visibility.Visible;
                return;
            }
            _resultado = conexion;
            // Setting DialogResult closes the dialog, and Mostrar then returns _resultado.
            DialogResult = true;
        }

        private void Salir_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}

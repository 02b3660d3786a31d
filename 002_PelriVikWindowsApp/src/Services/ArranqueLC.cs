using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime;
using PelriVik.LC.Servidor;
using PelriVik.Windows.App.Views;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Flujo de arranque de PelriVik LC: antes del login decide a qué servidor conectarse.
/// <list type="bullet">
/// <item>Si hay una conexión recordada (<see cref="ConexionLC"/>), se intenta con ella; si
/// el servidor no responde, se vuelve a preguntar.</item>
/// <item>Si es la primera vez, la pantalla de conexión pide el servidor, y se guarda lo
/// que funcione.</item>
/// <item>En la PC servidor se ENCIENDE el servidor embebido antes de conectarse.</item>
/// </list>
/// </summary>
public static class ArranqueLC
{
    /// <summary>Servidor embebido de esta PC (el que comparte la base con los clientes); null en un cliente.</summary>
    public static ServidorLC? Servidor { get; private set; }

    /// <summary>Conexión con la que se abrió la sesión; null mientras no haya sesión.</summary>
    public static ConexionLC? ConexionActual { get; private set; }

    /// <summary>
    /// Decide a qué servidor conectarse antes del login. Devuelve la conexión elegida, o
    /// null si el usuario canceló — el llamador cierra la app.
    /// </summary>
    public static async Task<ConexionLC?> PrepararAsync()
    {
        // A remembered connection skips the dialog on the first pass; only a null connection shows
        // it.
        var conexion = ConexionLC.Cargar();
        string? aviso = null;

        while (true)
        {
            // After a failure the dialog is reopened with the previous connection and the warning
            // message, so each retry starts from what the user entered.
            conexion ??= ConexionWindow.Mostrar(null, aviso);
            if (conexion is null) return null;
            aviso = null;

            // Encender el servidor ANTES de comprobarlo. También se reinicia si cambió el
            // puerto; el de ANTES va primero (ApagarServidorAsync) para que el puerto se
            // libere. Si otro programa usa ese puerto el intento falla y se vuelve a preguntar.
            if (conexion.EsServidor && !await EncenderServidorAsync(conexion))
            {
                // This warning is passed straight to the dialog below; the failed connection is
                // never saved because Guardar runs only at the end.
                aviso = $"No se pudo abrir el puerto {conexion.Puerto} en esta PC (¿otro programa lo usa?). Elige otro puerto.";
                // la conexión que falló no queda guardada: si el usuario cancela, la
                // próxima apertura no intenta encender un servidor imposible
                conexion = ConexionWindow.Mostrar(conexion, aviso);
                if (conexion is null) return null;
                continue;
            }

            // A null reply covers both no server at that address and a server that did not answer.
            var servidor = await ConexionLC.ConsultarAsync(conexion.Url);

            if (servidor is null)
            {
                aviso = conexion.EsServidor
                    ? "El servidor de esta PC no respondió."
                    : $"No se encontró un servidor de PelriVik LC en {conexion.Ip}:{conexion.Puerto}. " +
                      "Revisa que la PC servidor esté encendida con PelriVik LC abierto, " +
                      "que estén en la misma red y que el firewall permita el puerto.";
                // Any server this PC started is shut down before asking again, so a new port
                // choice can bind cleanly.
                await ApagarServidorAsync();
                conexion = ConexionWindow.Mostrar(conexion, aviso);
                if (conexion is null) return null;
                continue;
            }

            // Sin base aún: en una PC remota solo se avisa (la configura la servidora);
            // si es esta PC, se abre la Configuración inicial.
            if (!servidor.Configurado)
            {
                // Clients cannot configure a remote server, so they are sent back to choose a
                // connection after the notice.
                if (!conexion.EsServidor)
                {
                    MessageBox.Show("Ese servidor todavía no está configurado. Abre PelriVik LC en la PC servidor para crear el negocio y el propietario.",
                        "PelriVik LC", MessageBoxButton.OK, MessageBoxImage.Information);
                    conexion = ConexionWindow.Mostrar(conexion, null);
                    if (conexion is null) return null;
                    continue;
                }

                // Only this PC's own server reaches this point unconfigured; cancelling also stops
                // the embedded server before exiting.
                if (!ConfiguracionInicialWindow.Mostrar(conexion.Url)) // cancelar = salir
                {
                    await ApagarServidorAsync();
                    return null;
                }
            }

            // Licencia: solo en el servidor, y solo si la app no permite escribir con un
            // modo conocido, se muestra la ventana de licencia.
            if (conexion.EsServidor)
            {
                var licencia = await LicenciaCliente.ConsultarAsync(conexion.Url);
                // The window is skipped when the query returns null or the mode is empty, so a
                // failed license check never shows it.
                if (licencia is not null && !licencia.PermiteEscribir
                    && licencia.Modo is { Length: > 0 })
                {
                    LicenciaWindow.Mostrar(null, conexion.Url, () => null, licencia, true);
                    // la licencia no bloquea NADA: si quedó al día, el diálogo se cierra y
                    // se sigue al login; si no, se sigue igual
                }
            }

            // The connection is saved only after it has answered and been configured, which keeps
            // broken settings from being remembered.
            conexion.Guardar();
            ConexionActual = conexion;
            return conexion;
        }
    }

    /// <summary>
    /// Enciende el servidor HTTP en este proceso al elegir PC servidor. Si ya corre en el
    /// mismo puerto no hace nada; si corre en otro, primero se apaga para liberar el puerto.
    /// Devuelve false si no se pudo abrir (por ejemplo, otro programa usa el puerto).
    /// </summary>
    private static async Task<bool> EncenderServidorAsync(ConexionLC conexion)
    {
        // Same port means the running server is reused; a different port forces a restart through
        // ApagarServidorAsync below.
        if (Servidor is not null && Servidor.Puerto == conexion.Puerto) return true;

        await ApagarServidorAsync();
        try
        {
            var servidor = new ServidorLC(ConexionLC.CarpetaServidor, conexion.Puerto);
            await servidor.IniciarAsync();
            // Servidor is set only after a successful start, so a failure leaves it null.
            Servidor = servidor;
            return true;
        }
        catch { return false; }
    }

    public static async Task ApagarServidorAsync()
    {
        if (Servidor is null) return;
        // Disposal errors are ignored so that Servidor is always cleared.
        try { await Servidor.DisposeAsync(); } catch { }
        Servidor = null;
    }

    /// <summary>Olvida la conexión recordada y reinicia PelriVik LC.</summary>
    public static void CambiarConexionYReiniciar() { ConexionLC.Olvidar(); Reiniciar(); }

    /// <summary>Reabre la app.</summary>
    public static void Reiniciar()
    {
        // The new instance is started before the mutex is released; it depends on the release to
        // open.
        var exe = Environment.ProcessPath;
        if (exe != null)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });

        BandejaSistema.LiberarInstancia();           // soltar el mutex para que la nueva abra
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Abre el puerto de PelriVik LC en el firewall de esta máquina (regla de entrada TCP,
    /// perfiles privado y dominio), pidiendo permisos de administrador. Devuelve false si
    /// se cancela o falla.
    /// </summary>
    public static bool PermitirEnFirewall(int puerto)
    {
        try
        {
            // The port is part of the rule name, so each port gets its own rule.
            var nombre = $"PelriVik LC (puerto {puerto})";
            using var p = Process.Start(new ProcessStartInfo("netsh",
                $"advfirewall firewall add rule name=\"{nombre}\" dir=in action=allow protocol=TCP " +
                $"localport={puerto} profile=private,domain")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            // With the 20-second wait, ExitCode can throw if the process is still running, and the
            // catch then returns false.
            p?.WaitForExit(20000);
            return p is not null && p.ExitCode == 0;
        }
        catch { return false; }                        // cancelado o sin permisos
    }
}

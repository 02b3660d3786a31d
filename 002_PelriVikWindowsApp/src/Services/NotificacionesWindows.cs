/*
 * Shows silent Windows toast banners and routes a tap back to the app. Mostrar tags each banner
 * with a fresh id and stores its optional action in a locked dictionary. The OnActivated handler
 * hooked by Iniciar takes the action out by that id and runs it on the UI dispatcher after showing
 * the window. A failure in Iniciar or Mostrar sets _disponible to false, and from then on Mostrar
 * returns false without trying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Toolkit.Uwp.Notifications;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Notificaciones del aviso: banner de Windows en silencio, sin sonido, que al tocarlo abre la app.
/// El tocado sale por OnActivated y se atiende en el hilo de la UI: muestra la ventana y ejecuta
/// la acción registrada para ese banner.
/// </summary>
public static class NotificacionesWindows
{
    /// <summary>
    /// Pending tap actions keyed by banner id; every access takes a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, Action> Acciones = new();
    private static Uri? _logo;
    private static bool _disponible = true;

    public static void Iniciar()
    {
        try
        {
            ToastNotificationManagerCompat.OnActivated += e =>
            {
                var args = ToastArguments.Parse(e.Argument);
                Action? accion = null;
                if (args.TryGetValue("id", out var id))
                    lock (Acciones) if (Acciones.Remove(id, out var a)) accion = a;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    BandejaSistema.MostrarVentana();
                    accion?.Invoke();
                }));
            };
            _logo = PrepararLogo();
        }
        catch
        {
            _disponible = false;
        }
    }

    /// <summary>Muestra el banner. Si Windows no deja mostrarlo, devuelve false.</summary>
    public static bool Mostrar(string titulo, string texto, Action? alTocar = null)
    {
        if (!_disponible) return false;
        try
        {
            var id = Guid.NewGuid().ToString("N");
            if (alTocar is not null)
                lock (Acciones) { if (Acciones.Count > 50) Acciones.Clear(); Acciones[id] = alTocar; }

            var builder = new ToastContentBuilder()
                .AddArgument("id", id)
                .AddText(titulo)
                .AddText(texto)
                .AddAudio(new ToastAudio { Silent = true });   // sin sonido
            if (_logo is not null)
                builder.AddAppLogoOverride(_logo, ToastGenericAppLogoCrop.Circle);
            builder.Show();
            return true;
        }
        catch
        {
            _disponible = false;
            return false;
        }
    }

    public static void Limpiar()
    {
        // History errors are ignored so that the pending actions are still cleared.
        try { ToastNotificationManagerCompat.History.Clear(); } catch { }
        lock (Acciones) Acciones.Clear();
    }

    private static Uri? PrepararLogo()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvaNix");
            Directory.CreateDirectory(dir);
            var ruta = Path.Combine(dir, "logo_aviso.png");
            // The resource is copied only once; an existing file is reused as it is.
            if (!File.Exists(ruta))
            {
                var rec = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo_pelrivik.png"));
                // Without the embedded resource, or on any error, banners go without a logo.
                if (rec is null) return null;
                using var stream = rec.Stream;
                using var f = File.Create(ruta);
                stream.CopyTo(f);
            }
            return new Uri(ruta);
        }
        catch { return null; }
    }
}

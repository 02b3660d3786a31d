using System.Runtime.InteropServices;
using System.Windows.Interop;
using PelriVik.Core.Models;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Avisos de órdenes asignadas al usuario: suena, sale el banner de Windows (que al tocarlo abre la
/// orden) y parpadea el botón de la app en la barra de tareas. Las asignaciones que hizo el propio
/// usuario en esta PC se registran para no avisarle de ellas.
/// </summary>
public static class AvisosAsignacion
{
    // id de la orden → técnico que este usuario le asignó, normalizado.
    private static readonly Dictionary<long, string> Propias = new();

    static AvisosAsignacion() => NotificacionesWindows.Iniciar();

    /// <summary>Lo fija la app: abre el detalle de la orden al tocar el aviso.</summary>
    public static Action<Dispositivo>? AbrirOrden { get; set; }

    /// <summary>Anota que este usuario guardó la orden con ese técnico.</summary>
    public static void RegistrarPropia(long ordenId, string tecnico)
    {
        lock (Propias) Propias[ordenId] = Normalizar(tecnico);
    }

    /// <summary>True si la asignación de esa orden a ese técnico la hizo este mismo usuario.</summary>
    public static bool EsPropia(long ordenId, string tecnico)
    {
        lock (Propias) return Propias.TryGetValue(ordenId, out var t) && t == Normalizar(tecnico);
    }

    public static void Mostrar(string texto, Dispositivo orden)
    {
        SonidoAviso.Reproducir();
        NotificacionesWindows.Mostrar("Orden asignada", texto, () => AbrirOrden?.Invoke(orden));
        Parpadear();
    }

    /// <summary>Al iniciar sesión: quita los avisos y las asignaciones propias de la sesión anterior.</summary>
    public static void Limpiar()
    {
        lock (Propias) Propias.Clear();
        NotificacionesWindows.Limpiar();
    }

    /// <summary>Hace parpadear el botón de la ventana principal hasta que el usuario la traiga al frente.</summary>
    public static void Parpadear()
    {
        try
        {
            if (System.Windows.Application.Current?.MainWindow is not { } ventana) return;
            var hwnd = new WindowInteropHelper(ventana).Handle;
            if (hwnd == IntPtr.Zero) return;
            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                hwnd = hwnd,
                dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
            };
            FlashWindowEx(ref info);
        }
        catch { /* sin parpadeo el aviso igual se ve en el banner */ }
    }

    private static string Normalizar(string? tecnico) => (tecnico ?? string.Empty).Trim().ToUpperInvariant();

    private const uint FLASHW_ALL = 3, FLASHW_TIMERNOFG = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
}

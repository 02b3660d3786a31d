using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Resources;

namespace PelriVik.Windows.App.Services;

/// Avisos de audio de la app. Reproduce el .wav incrustado en Assets, precargado a memoria.
public static class SonidoAviso
{
    private static SoundPlayer? _player;
    private static DateTime _ultimo = DateTime.MinValue;

    public static void Reproducir()
    {
        // Limita la ráfaga (ventas múltiples, etc.): como mucho un aviso cada 1.5 s.
        var ahora = DateTime.UtcNow;
        // The timestamp is updated before playing. An attempt that fails or finds no resource
        // still uses up the 1.5 s window.
        if (ahora - _ultimo < TimeSpan.FromSeconds(1.5)) return;
        _ultimo = ahora;

        try
        {
            if (_player == null)
            {
                StreamResourceInfo? recurso = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/pelrivik_notificacion.wav"));
                // A missing resource leaves _player null, so the lookup is retried on the next
                // call.
                if (recurso == null) return;
                // The resource is copied into memory so its stream can be disposed right away. The
                // MemoryStream stays alive for as long as the player does.
                var memoria = new MemoryStream();
                using (var origen = recurso.Stream)
                    origen.CopyTo(memoria);
                memoria.Position = 0;
                _player = new SoundPlayer(memoria);
                _player.Load();
            }
            _player.Play();
        }
        catch { /* si no hay dispositivo de audio, el aviso simplemente se omite */ }
    }
}

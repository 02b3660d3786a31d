using PelriVik.Core.Offline;

namespace PelriVik.Core.Realtime;

/// <summary>
/// Avisa a una pantalla cuando cambian en el servidor las tablas que muestra, con lo que ve el
/// <see cref="VigilanteLC"/>. El aviso no trae datos: la pantalla vuelve a consultar. También
/// avisa al volver la conexión, porque mientras no hubo pudieron llegar cambios sin verse.
/// </summary>
public abstract class EscuchaTablas
{
    private readonly VigilanteLC _vigilante;
    private readonly GestorSesion _sesion;
    private readonly MonitorConexion _monitor;
    private readonly HashSet<string> _tablas;
    private bool _activa;

    protected EscuchaTablas(SupabaseClientProvider provider, GestorSesion sesion, MonitorConexion monitor,
        params string[] tablas)
    {
        _vigilante = VigilanteLC.Actual ?? new VigilanteLC(provider, monitor);
        _sesion = sesion;
        _monitor = monitor;
        _tablas = new HashSet<string>(tablas);
    }

    /// <summary>Llega fuera del hilo de la interfaz.</summary>
    public event EventHandler? Cambio;

    public void Iniciar()
    {
        if (_activa) return;
        _activa = true;
        _vigilante.Cambios += AlCambiarServidor;
        _monitor.CambioEstado += AlCambiarConexion;
        _vigilante.Iniciar();
    }

    public void Detener()
    {
        if (!_activa) return;
        _activa = false;
        _vigilante.Cambios -= AlCambiarServidor;
        _monitor.CambioEstado -= AlCambiarConexion;
        _vigilante.Detener();
    }

    private void AlCambiarServidor(IReadOnlyCollection<string> tablas)
    {
        if (_sesion.HaySesion && tablas.Any(_tablas.Contains)) Cambio?.Invoke(this, EventArgs.Empty);
    }

    private void AlCambiarConexion(bool enLinea)
    {
        if (enLinea && _sesion.HaySesion) Cambio?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Mensajes nuevos o leídos del chat.</summary>
public sealed class EscuchaChat(SupabaseClientProvider provider, GestorSesion sesion, MonitorConexion monitor)
    : EscuchaTablas(provider, sesion, monitor, "chat_mensajes");

/// <summary>Órdenes de reparación nuevas o cambiadas, como una orden recién asignada.</summary>
public sealed class EscuchaDispositivos(SupabaseClientProvider provider, GestorSesion sesion, MonitorConexion monitor)
    : EscuchaTablas(provider, sesion, monitor, "dispositivos");

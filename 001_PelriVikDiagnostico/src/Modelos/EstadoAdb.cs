namespace PelriVik.Diagnostico.Modelos;

/// <summary>
/// Estado de un dispositivo ADB según la lista de dispositivos de adb.
/// </summary>
public enum EstadoAdb
{
    /// <summary>
    /// Ready for commands.
    /// </summary>
    Dispositivo,
    NoAutorizado,
    Desconectado,
    Recovery,
    Sideload,
    SinPermisos,
    Desconocido,
}

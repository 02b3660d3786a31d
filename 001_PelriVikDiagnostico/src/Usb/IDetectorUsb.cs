using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Usb;

/// <summary>
/// Vista de los dispositivos USB del equipo:
///  - "¿Qué dispositivos hay?": <see cref="Listar"/>.
///  - "¿Cómo sé cuándo cambian?": <see cref="Iniciar"/> + el evento <see cref="Cambio"/>.
/// </summary>
public interface IDetectorUsb : IDisposable
{
    /// <summary>Estado actual de los dispositivos USB del equipo.</summary>
    IReadOnlyList<DispositivoUsb> Listar();

    /// <summary>Anuncia que la lista cambió.</summary>
    event EventHandler? Cambio;

    /// <summary>Inicia la observación de cambios.</summary>
    void Iniciar();

    /// <summary>Detiene la observación.</summary>
    void Detener();
}

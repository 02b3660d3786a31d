namespace PelriVik.Diagnostico.Modelos;

/// <summary>Dispositivo fisico en modo Fastboot. Solo aparece tras reiniciarlo a bootloader.</summary>
/// <param name="Serial">Serie en crudo. Puede estar en blanco; nunca nulo.</param>
/// <param name="Detalle">Producto y variante, si los declara. En blanco en la mayoria de modelos modernos.</param>
public sealed record DispositivoFastboot(string Serial, string Detalle);

/// <summary>Dispositivo USB con identidad VID/PID y estado del driver en Windows.</summary>
/// <param name="Serial">Serie del dispositivo. Ausente en hubs y hosts USB.</param>
/// <param name="TieneProblemaDriver">Hay un codigo de problema de Windows en la enumeracion.</param>
public sealed record DispositivoUsb(
    string? Nombre,
    string? Fabricante,
    string? Vid,
    string? Pid,
    string? Serial,
    bool TieneProblemaDriver,
    string? Estado,
    TipoInterfaz Interfaz,
    string InstanceId,
    string? Driver = null);

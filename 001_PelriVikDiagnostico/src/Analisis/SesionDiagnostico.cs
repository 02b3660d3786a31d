using PelriVik.Diagnostico.Herramientas;
using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Analisis;

/// <summary>
/// Todo lo que leyó el diagnóstico, agrupado.
/// </summary>
public sealed record SesionDiagnostico(
    PlatformTools? Herramientas,
    DispositivoConectado? Dispositivo,
    IReadOnlyList<DispositivoUsb> Usb,
    InfoDispositivo? Info,
    InfoFastboot? Fastboot,
    ResultadoComunicacion? Comunicacion,
    ResultadoTransferencia? Transferencia,
    ResultadoEstabilidad? Estabilidad);

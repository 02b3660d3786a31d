/*
 * Runs a software-only USB diagnostic on one connected device and packs whatever it collected into
 * a SesionDiagnostico. Which checks run depends on the connection: a device in ADB mode that is
 * ready gets an information read plus the optional communication, transfer and stability tests. A
 * device in Fastboot mode only has its variables read. Progress is mapped onto one 0–100 scale.
 * Herramientas must be assigned before EjecutarAsync, because its value is copied into every
 * session.
 */
using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Analisis;
using PelriVik.Diagnostico.Fastboot;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Servicios;
using PelriVik.Diagnostico.Usb;

namespace PelriVik.Diagnostico.Proveedores;

/// <summary>
/// Diagnóstico de comunicación USB mediante ADB y Fastboot (modo software).
/// </summary>
public sealed class ProveedorDiagnosticoUsb : IDeviceDiagnosticProvider
{
    private readonly ServicioInfo _info;
    private readonly ServicioPruebas _pruebas;
    private readonly IClienteFastboot _fastboot;
    private readonly IDetectorUsb _usb;

    /// <summary>
    /// The ADB client is not kept as a field; it is shared by the information service and the test
    /// service built from it.
    /// </summary>
    public ProveedorDiagnosticoUsb(IClienteAdb adb, IClienteFastboot fastboot, IDetectorUsb usb)
    {
        _info = new ServicioInfo(adb);
        _pruebas = new ServicioPruebas(adb);
        _fastboot = fastboot;
        _usb = usb;
    }

    /// <summary>
    /// This starts as null despite the non-nullable type, and is passed into each session
    /// unchanged.
    /// </summary>
    public PelriVik.Diagnostico.Herramientas.PlatformTools Herramientas { get; set; } = null!;

    public string Id => "USB";
    public string Nombre => "Diagnóstico USB";
    public string Descripcion => "Comunicación ADB/Fastboot, transferencia y estabilidad de la conexión USB.";

    public async Task<SesionDiagnostico> EjecutarAsync(
        DispositivoConectado d, OpcionesDiagnostico o,
        IProgress<Progreso>? progreso, CancellationToken ct)
    {
        InfoDispositivo? info = null;
        InfoFastboot? fb = null;
        ResultadoComunicacion? com = null;
        ResultadoTransferencia? tra = null;
        ResultadoEstabilidad? est = null;

        // All three conditions are needed. A device in ADB mode with any other state or without a
        // serial skips every test, and its session carries only the device and the USB list.
        if (d.Modo == ModoConexion.Adb && d.EstadoAdb == EstadoAdb.Dispositivo && d.Serial is { } serial)
        {
            progreso?.Report(new Progreso(2, "Leyendo información del equipo…"));
            info = await _info.LeerAsync(serial, ct).ConfigureAwait(false);
            // Each enabled test gets its own band of the total: communication 10–30, transfer
            // 30–55, stability 55–100. For example, a 50% report from the transfer test is shown
            // as 30 + 25 × 0.5 = 42.5.
            if (o.Comunicacion)
                com = await _pruebas.ComunicacionAsync(serial, o.IntentosComunicacion,
                    Rango(progreso, 10, 30), ct).ConfigureAwait(false);
            if (o.Transferencia)
                tra = await _pruebas.TransferenciaAsync(serial, o.BytesTransferencia,
                    Rango(progreso, 30, 55), ct).ConfigureAwait(false);
            // If no duration is configured, stability runs for 30 seconds.
            if (o.Estabilidad)
                est = await _pruebas.EstabilidadAsync(serial, o.DuracionEstabilidad ?? TimeSpan.FromSeconds(30),
                    null, Rango(progreso, 55, 100), ct).ConfigureAwait(false);
        }
        else if (d.Modo == ModoConexion.Fastboot && d.Serial is { } sf)
        {
            progreso?.Report(new Progreso(20, "Leyendo variables de Fastboot…"));
            fb = await _fastboot.LeerVariablesAsync(sf, ct).ConfigureAwait(false);
        }

        // This is reported on every path, including when neither branch ran.
        progreso?.Report(new Progreso(100, "Diagnóstico terminado"));

        // USB devices are listed after progress reaches 100, on a pool thread, and are included
        // even when no phone answered or the stability test was cancelled.
        var dispositivos = await Task.Run(() => _usb.Listar()).ConfigureAwait(false);
        return new SesionDiagnostico(Herramientas, d, dispositivos, info, fb, com, tra, est);
    }

    /// <summary>
    /// Analysis is delegated to a static analyzer and uses only the session passed in.
    /// </summary>
    public ResultadoDiagnostico Analizar(SesionDiagnostico sesion) => AnalizadorDiagnostico.Analizar(sesion);

    /// <summary>Reescala el avance de una subtarea (0–100) al tramo [desde, hasta] del total.</summary>
    private static IProgress<Progreso>? Rango(IProgress<Progreso>? progreso, double desde, double hasta)
        => progreso is null
            ? null
            : new Progress<Progreso>(p => progreso.Report(
                new Progreso(desde + (hasta - desde) * p.Porcentaje / 100, p.Mensaje)));
}

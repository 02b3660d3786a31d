/*
 * Holds shared report text as compile-time constants: a placeholder for unavailable values, and a
 * disclaimer that the diagnosis uses only ADB/Fastboot software communication and takes no
 * electrical measurements.
 */
namespace PelriVik.Diagnostico.Modelos;

public static class Textos
{
    public const string NoDisponible = "No disponible";

    /// <summary>
    /// Frase de limitaciones del diagnóstico de teléfonos.
    /// </summary>
    public const string Limitacion =
        "Este diagnóstico usa solo comunicación ADB/Fastboot por software. No mide continuidad de pines, VBUS, CC1/CC2, "
        + "D+/D-, resistencia ni cortos: para eso se necesita multímetro, medidor USB o equipo de laboratorio. Ningún "
        + "resultado de este reporte es una medición eléctrica.";
}

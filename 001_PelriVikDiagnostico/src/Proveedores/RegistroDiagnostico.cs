/*
 * Builds a flat technical report from a diagnostic session and its analysis, and converts it to
 * and from compact JSON. Crear fills the device fields with fallbacks so that a session without a
 * device still yields a complete record. It masks the serial and always attaches the same
 * limitation text. ToJson and DesdeJson share one set of options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelriVik.Diagnostico.Analisis;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Registro;

namespace PelriVik.Diagnostico.Proveedores;

/// <summary>
/// Informe técnico de diagnóstico. Sin
/// mediciones eléctricas: la comunicación software no mide continuidad ni VBUS.
/// </summary>
public sealed record RegistroDiagnostico(
    string Tipo,
    DateTime FechaUtc,
    string? VersionAdb,
    string Dispositivo,
    string? SerialEnmascarado,
    string Modo,
    string Estado,
    IReadOnlyList<Dato> Informacion,
    IReadOnlyList<Dato>? Fastboot,
    ResultadoComunicacion? Comunicacion,
    ResultadoTransferencia? Transferencia,
    ResultadoEstabilidad? Estabilidad,
    ResultadoDiagnostico Resultado,
    string? Limitacion)
{
    /// <summary>
    /// Enums are written as their names, and null properties are left out entirely, so a missing
    /// test result becomes an absent key and reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static RegistroDiagnostico Crear(SesionDiagnostico s, ResultadoDiagnostico r)
    {
        // If Herramientas was never assigned, this yields a null version, which is then omitted
        // from the JSON.
        var version = s.Herramientas?.VersionAdb?.ToString();
        // Without a device, the report reads "Sin dispositivo", mode SinComunicacion and "Sin
        // comunicación". Missing info or Fastboot data become empty lists rather than null, so
        // both keys are always written.
        return new RegistroDiagnostico(
            Tipo: "USB",
            FechaUtc: DateTime.UtcNow,
            VersionAdb: version,
            Dispositivo: s.Dispositivo?.Etiqueta ?? "Sin dispositivo",
            SerialEnmascarado: RegistroTecnico.EnmascararSerial(s.Dispositivo?.Serial),
            Modo: s.Dispositivo?.Modo.ToString() ?? ModoConexion.SinComunicacion.ToString(),
            Estado: s.Dispositivo?.EstadoTexto ?? "Sin comunicación",
            Informacion: s.Info?.ComoLista() ?? Array.Empty<Dato>(),
            Fastboot: s.Fastboot?.ComoLista() ?? Array.Empty<Dato>(),
            Comunicacion: s.Comunicacion,
            Transferencia: s.Transferencia,
            Estabilidad: s.Estabilidad,
            Resultado: r,
            Limitacion: "Este diagnóstico usa solo comunicación ADB/Fastboot por software. " +
                        "No mide continuidad de pines, VBUS, CC1/CC2, D+/D-, resistencia ni cortos: " +
                        "para eso se necesita multímetro, medidor USB o equipo de laboratorio. " +
                        "Ningún resultado de este reporte es una medición eléctrica.");
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static RegistroDiagnostico? DesdeJson(string json)
    {
        // Only malformed JSON is turned into null. The literal "null" also yields null, while a
        // null string argument still throws.
        try { return JsonSerializer.Deserialize<RegistroDiagnostico>(json, Json); }
        catch (JsonException) { return null; }
    }
}

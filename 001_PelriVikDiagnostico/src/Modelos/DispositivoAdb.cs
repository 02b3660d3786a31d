namespace PelriVik.Diagnostico.Modelos;

/// <param name="Serial">Identificador fisico (ro.serialno). Puede estar ausente en estados fisicos incompletos.</param>
/// <param name="Estado">Estado estructurado. <c>Desconocido</c> cuando aparece un estado sin catalogar.</param>
/// <param name="EstadoTexto">Estado recibido, literal, para diagnostico; siempre presente.</param>
/// <param name="Modelo">Modelo legible. Ausente antes de que Android publique sus propiedades.</param>
/// <param name="Producto">Codigo del producto o de la compilacion.</param>
/// <param name="Dispositivo">Etiqueta <c>device:</c>; no informativa si ya hay <see cref="Serial"/>.</param>
/// <param name="TransportId">Identificador del transporte en el adb del servidor.</param>
public sealed record DispositivoAdb(
    string Serial,
    EstadoAdb Estado,
    string EstadoTexto,
    string? Modelo,
    string? Producto,
    string? Dispositivo,
    string? TransportId);

/*
 * Record carrying a license's mode, write permission, allowed users, expiry, last check and
 * message.
 */
namespace PelriVik.LC.Servidor;

public sealed record EstadoLicencia(
    ModoLicencia Modo,
    bool PermiteEscribir,
    int UsuariosPermitidos,
    string Clave,
    string Negocio,
    DateTimeOffset? Vence,
    DateTimeOffset? UltimaRevision,
    string Mensaje);

/*
 * Declares five license states: trial, expired trial, active, suspended and revoked.
 */
namespace PelriVik.LC.Servidor;

public enum ModoLicencia { Prueba, PruebaVencida, Activa, Suspendida, Revocada }

/*
 * Lists four connection modes, from ADB down to no communication.
 */
namespace PelriVik.Diagnostico.Modelos;

public enum ModoConexion
{
    Adb,
    Fastboot,
    SoloUsb,
    SinComunicacion,
}

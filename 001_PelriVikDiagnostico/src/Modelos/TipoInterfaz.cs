/*
 * Interface kinds; Otra, declared first, is the enum's default value.
 */
namespace PelriVik.Diagnostico.Modelos;

public enum TipoInterfaz
{
    Otra,
    Adb,
    Fastboot,
    Mtp,
}

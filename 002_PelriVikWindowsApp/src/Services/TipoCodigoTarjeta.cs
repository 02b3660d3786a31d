/*
 * Two card code kinds; Qr is declared first, so it is 0 and the default.
 */
namespace PelriVik.Windows.App.Services;

public enum TipoCodigoTarjeta
{
    Qr,
    Barras
}

/*
 * Three card format options; Tarjeta comes first, so it is 0 and the default.
 */
namespace PelriVik.Windows.App.Services;

public enum FormatoTarjetaContrasena
{
    Tarjeta,
    Mediana,
    Grande
}

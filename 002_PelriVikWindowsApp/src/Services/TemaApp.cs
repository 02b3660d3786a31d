/*
 * Three theme options; Sistema is declared first, making it value 0 and the default.
 */
namespace PelriVik.Windows.App.Services;

public enum TemaApp
{
    Sistema,
    Claro,
    Oscuro
}

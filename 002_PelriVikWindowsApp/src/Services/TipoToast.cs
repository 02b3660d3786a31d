/*
 * Three toast kinds; Info is declared first, making it value 0 and the default.
 */
namespace PelriVik.Windows.App.Services;

public enum TipoToast
{
    Info,
    Success,
    Error
}

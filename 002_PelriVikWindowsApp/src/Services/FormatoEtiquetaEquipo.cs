/*
 * Three label format options; declared first, Chica is value 0 and the default.
 */
namespace PelriVik.Windows.App.Services;

public enum FormatoEtiquetaEquipo
{
    Chica,
    Mediana,
    Grande
}

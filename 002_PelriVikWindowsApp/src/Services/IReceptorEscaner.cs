/*
 * Implementers receive a scanned code string through AlEscanear and answer with a bool.
 */
namespace PelriVik.Windows.App.Services;

public interface IReceptorEscaner
{
    bool AlEscanear(string codigo);
}

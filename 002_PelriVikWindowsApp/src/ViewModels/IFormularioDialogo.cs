/*
 * Extends INotifyPropertyChanged so bindings can observe the read-only MostrandoFormulario flag
 * and TituloFormulario text, beside CerrarFormulario.
 */
using System.ComponentModel;

namespace PelriVik.Windows.App.ViewModels;

public interface IFormularioDialogo : INotifyPropertyChanged
{
    bool MostrandoFormulario { get; }
    string TituloFormulario { get; }
    void CerrarFormulario();
}

/*
 * Wraps a NavCategoria as a bindable side-menu entry. Titulo and Glyph are read straight from the
 * category. Selection, active-page and visibility state are copied in only when Refrescar runs,
 * and each copy raises PropertyChanged only when the value really changes.
 */
namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Entrada del menú lateral que refleja el estado de una <see cref="NavCategoria"/>.
/// </summary>
public sealed class EntradaMenu(NavCategoria categoria) : System.ComponentModel.INotifyPropertyChanged
{
    private bool _seleccionada;
    private bool _contieneActivo;
    private bool _visible = true;

    public NavCategoria Categoria { get; } = categoria;
    public string Titulo => Categoria.Titulo;
    public string Glyph => Categoria.Glyph;

    public bool Seleccionada
    {
        get => _seleccionada;
        private set => Set(ref _seleccionada, value);
    }

    public bool ContieneActivo
    {
        get => _contieneActivo;
        private set => Set(ref _contieneActivo, value);
    }

    /// <summary>Falso cuando la categoría no tiene opciones visibles.</summary>
    public bool Visible
    {
        get => _visible;
        private set => Set(ref _visible, value);
    }

    /// <summary>
    /// The caller supplies the selection. ContieneActivo and Visible mirror the category's flags at
    /// this moment and stay stale until the next call.
    /// </summary>
    internal void Refrescar(bool seleccionada)
    {
        Seleccionada = seleccionada;
        ContieneActivo = Categoria.ContieneActivo;
        Visible = Categoria.TieneOpciones;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T campo, T valor, [System.Runtime.CompilerServices.CallerMemberName] string? nombre = null)
    {
        // Equal values return early, so repeated refreshes fire no events.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(campo, valor)) return;
        campo = valor;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nombre));
    }
}

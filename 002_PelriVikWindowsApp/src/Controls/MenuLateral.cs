using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Menú lateral por categorías: sus hijos son <see cref="NavCategoria"/>, cada una con sus
/// <see cref="NavItem"/>. La plantilla muestra una <see cref="EntradaMenu"/> por categoría (cabecera
/// con icono y título) y, debajo de la seleccionada, sus opciones. La categoría que pasa a contener
/// la página activa se selecciona sola; un clic en la cabecera la abre o la cierra.
/// </summary>
public class MenuLateral : ItemsControl
{
    static MenuLateral()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuLateral), new FrameworkPropertyMetadata(typeof(MenuLateral)));
    }

    public MenuLateral()
    {
        SeleccionarCommand = new RelayCommand<EntradaMenu>(e =>
        {
            if (e is not null) Seleccionar(e.Categoria.EsSeleccionada ? null : e.Categoria);
        });
    }

    /// <summary>Una entrada por categoría, en el orden en que se declararon.</summary>
    public ObservableCollection<EntradaMenu> Entradas { get; } = [];

    /// <summary>Abre la categoría de la entrada (o la cierra si ya estaba abierta).</summary>
    public ICommand SeleccionarCommand { get; }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        foreach (var categoria in Items.OfType<NavCategoria>())
        {
            if (Entradas.Any(x => x.Categoria == categoria)) continue;
            categoria.Menu = this;
            Entradas.Add(new EntradaMenu(categoria));
        }
        Refrescar();
    }

    /// <summary>Deja abierta solo <paramref name="categoria"/> (ninguna con null).</summary>
    public void Seleccionar(NavCategoria? categoria)
    {
        foreach (var entrada in Entradas) entrada.Categoria.EsSeleccionada = entrada.Categoria == categoria;
        Refrescar();
    }

    /// <summary>Lo llama la categoría cuando cambian sus opciones; <paramref name="seActivo"/>: ahora contiene la página activa.</summary>
    internal void AlCambiarCategoria(NavCategoria categoria, bool seActivo)
    {
        if (seActivo) Seleccionar(categoria);
        else Refrescar();
    }

    private void Refrescar()
    {
        foreach (var entrada in Entradas) entrada.Refrescar(entrada.Categoria.EsSeleccionada);
    }
}

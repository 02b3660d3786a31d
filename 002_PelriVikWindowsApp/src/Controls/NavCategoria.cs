using System.Linq;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Cabecera de una categoría del menú lateral: icono + título y, debajo, los <see cref="NavItem"/>
/// de la categoría. Sigue la visibilidad y el estado activo de sus opciones y avisa al menú.
/// </summary>
public class NavCategoria : System.Windows.Controls.ContentControl
{
    public static readonly System.Windows.DependencyProperty TituloProperty =
        System.Windows.DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(NavCategoria), new System.Windows.PropertyMetadata(string.Empty));

    public static readonly System.Windows.DependencyProperty GlyphProperty =
        System.Windows.DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(NavCategoria), new System.Windows.PropertyMetadata(string.Empty));

    private static readonly System.Windows.DependencyPropertyKey EsSeleccionadaKey =
        System.Windows.DependencyProperty.RegisterReadOnly(nameof(EsSeleccionada), typeof(bool), typeof(NavCategoria), new System.Windows.PropertyMetadata(false));

    public static readonly System.Windows.DependencyProperty EsSeleccionadaProperty = EsSeleccionadaKey.DependencyProperty;

    // Descriptores compartidos para vigilar la visibilidad y el estado activo de cada NavItem.
    private static readonly System.ComponentModel.DependencyPropertyDescriptor DescVisibilidad =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.UIElement.VisibilityProperty, typeof(NavItem));

    private static readonly System.ComponentModel.DependencyPropertyDescriptor DescActivo =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(NavItem.IsActiveProperty, typeof(NavItem));

    private readonly System.Collections.Generic.List<NavItem> _items = [];

    public NavCategoria()
    {
        // Keeps focus and tab stops off the header, leaving them to the NavItem buttons inside.
        base.Focusable = false;
        base.IsTabStop = false;

        // AddValueChanged holds strong references to the handler and the item. That is why the
        // handlers are attached on Loaded and removed on Unloaded rather than kept for the
        // control's lifetime.
        base.Loaded += (_, _) => Enganchar();
        base.Unloaded += (_, _) => Desenganchar();
    }

    public string Titulo
    {
        get => (string)base.GetValue(TituloProperty);
        set => base.SetValue(TituloProperty, value);
    }

    public string Glyph
    {
        get => (string)base.GetValue(GlyphProperty);
        set => base.SetValue(GlyphProperty, value);
    }

    /// <summary>Indica si esta categoría es la seleccionada.</summary>
    public bool EsSeleccionada
    {
        get => (bool)base.GetValue(EsSeleccionadaProperty);
        internal set => base.SetValue(EsSeleccionadaKey, value);
    }

    /// <summary>La página activa es una de sus opciones.</summary>
    public bool ContieneActivo { get; private set; }

    /// <summary>
    /// While null, item changes are still tracked but no menu is told about them.
    /// </summary>
    internal MenuLateral? Menu { get; set; }

    /// <summary>Falso cuando ninguna de sus opciones está visible.</summary>
    public bool TieneOpciones { get; private set; } = true;

    private void Enganchar()
    {
        // Detaching first means a repeated Loaded neither subscribes an item twice nor keeps items
        // collected earlier.
        Desenganchar();
        Recolectar(this);
        foreach (var item in _items)
        {
            DescVisibilidad.AddValueChanged(item, AlCambiarItem);
            DescActivo.AddValueChanged(item, AlCambiarItem);
        }
        // Initial evaluation, because no item has raised a change yet; AlCambiarItem ignores the
        // null sender.
        AlCambiarItem(null, System.EventArgs.Empty);
    }

    private void Desenganchar()
    {
        foreach (var item in _items)
        {
            DescVisibilidad.RemoveValueChanged(item, AlCambiarItem);
            DescActivo.RemoveValueChanged(item, AlCambiarItem);
        }
        _items.Clear();
    }

    /// <summary>Busca los NavItem entre los hijos lógicos, descendiendo por los que no lo son.</summary>
    private void Recolectar(System.Windows.DependencyObject raiz)
    {
        foreach (var hijo in System.Windows.LogicalTreeHelper.GetChildren(raiz).OfType<System.Windows.DependencyObject>())
        {
            if (hijo is NavItem item)
            {
                _items.Add(item);
                // The descent stops at a NavItem, so a NavItem nested inside another NavItem is
                // never collected.
                continue;
            }
            Recolectar(hijo);
        }
    }

    private void AlCambiarItem(object? sender, System.EventArgs e)
    {
        bool eraActivo = ContieneActivo;
        // A category with no items counts as having options. Otherwise at least one item must be
        // Visible; Hidden and Collapsed both count as not visible.
        TieneOpciones = _items.Count == 0 || _items.Any(i => i.Visibility == System.Windows.Visibility.Visible);
        // An active item that is not visible does not make the category active.
        ContieneActivo = _items.Any(i => i.IsActive && i.Visibility == System.Windows.Visibility.Visible);

        // The second argument is true only on the transition from not containing the active page
        // to containing it, not on every refresh.
        Menu?.AlCambiarCategoria(this, ContieneActivo && !eraActivo);
    }
}

/*
 * Wraps a purchase record in a bindable card for a purchases view, turning its raw fields into
 * display text: supplier name, avatar, localized date, receipt, credit and payment labels. The
 * Items and Devoluciones collections are filled from outside the card, and each row keeps a
 * reference back to its card. CompraItemBorrador holds an unsaved line item and works out its
 * subtotal.
 */
using PelriVik.Core.Models;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class CompraCard : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private Compra _compra;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private ImageSource? _logo;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _expandido;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _puedeRevertir;

    public CompraCard(Compra compra)
    {
        // Writing the field directly skips OnCompraChanged, so building a card raises no change
        // notifications.
        _compra = compra;
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed, so all the getters
    /// derived from Compra refresh when the purchase is replaced.
    /// </summary>
    partial void OnCompraChanged(Compra value) => OnPropertyChanged(string.Empty);

    public string NombreProveedor
        => !string.IsNullOrWhiteSpace(Compra.ProveedorNombre) ? Compra.ProveedorNombre! : "Sin proveedor";

    /// <summary>
    /// A blank supplier name falls back to "?", so the initials and the avatar colour still get a
    /// non-empty input.
    /// </summary>
    public string Iniciales =>
        PelriVik.Windows.App.Helpers.AvatarHelper.Initials(string.IsNullOrWhiteSpace(Compra.ProveedorNombre) ? "?" : Compra.ProveedorNombre);

    public System.Windows.Media.Brush ColorAvatar =>
        PelriVik.Windows.App.Helpers.AvatarHelper.BrushFor(string.IsNullOrWhiteSpace(Compra.ProveedorNombre) ? "?" : Compra.ProveedorNombre);

    public DateTime FechaLocal => ParsearFecha(Compra.Fecha);

    public string Subtitulo
    {
        get
        {
            // An unparseable date arrives as DateTime.MinValue and shows as empty text, not a
            // year-one date.
            var fecha = FechaLocal == DateTime.MinValue
                ? string.Empty
                : FechaLocal.ToString("dd MMM yyyy", new System.Globalization.CultureInfo("es-MX"));
            return string.IsNullOrWhiteSpace(Compra.Folio)
                ? fecha
                : $"{fecha} · {Compra.Folio}";
        }
    }

    public string EstadoRecepcion => Compra.Recibida ? "Recibida" : "Pedida";
    public string EstadoCredito => Compra.EsPagado ? "Crédito pagado" : "Crédito pendiente";
    public bool EsCreditoPendiente => Compra.EsCreditado && !Compra.EsPagado;
    /// <summary>
    /// Any value other than "CARD" or "TRANSFER", null included, shows as cash.
    /// </summary>
    public string MetodoPagoTexto => Compra.MetodoPago switch
    {
        "CARD" => "Tarjeta",
        "TRANSFER" => "Transferencia",
        _ => "Efectivo"
    };

    public ObservableCollection<CompraItemFila> Items { get; } = [];
    public ObservableCollection<DevolucionFila> Devoluciones { get; } = [];

    /// <summary>
    /// A count of 0 reads "0 arts"; only exactly one item uses the singular.
    /// </summary>
    public string ArticulosTexto => Items.Count == 1 ? "1 art" : $"{Items.Count} arts";
    public bool TieneItems => Items.Count > 0;
    public bool TieneDevoluciones => Devoluciones.Count > 0;
    public bool TieneObservaciones => !string.IsNullOrWhiteSpace(Compra.Observaciones);

    /// <summary>
    /// Adding to or removing from Items or Devoluciones raises no notification for these
    /// count-based properties, so callers must call this after changing either collection.
    /// </summary>
    public void RefrescarColecciones()
    {
        OnPropertyChanged(nameof(ArticulosTexto));
        OnPropertyChanged(nameof(TieneItems));
        OnPropertyChanged(nameof(TieneDevoluciones));
    }

    public static DateTime ParsearFecha(string fecha)
    {
        // With RoundtripKind, a "Z" suffix or an offset gives a Utc or Local value that is then
        // converted to local time. A string without a zone stays Unspecified and is returned
        // unchanged.
        if (!DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var valor))
            return DateTime.MinValue;
        return valor.Kind != DateTimeKind.Unspecified ? valor.ToLocalTime() : valor;
    }
}

public sealed class CompraItemFila
{
    public CompraItemFila(CompraCard card, CompraItem item)
    {
        Card = card;
        Item = item;
    }

    public CompraCard Card { get; }
    public CompraItem Item { get; }
    /// <summary>
    /// A quantity of 3 and the name "Filtro" give "3× Filtro".
    /// </summary>
    public string Texto => $"{Item.Cantidad}× {Item.Nombre}";
}

public sealed class DevolucionFila
{
    public DevolucionFila(CompraCard card, DevolucionCompra devolucion)
    {
        Card = card;
        Devolucion = devolucion;
    }

    public CompraCard Card { get; }
    public DevolucionCompra Devolucion { get; }
    /// <summary>
    /// The C2 format uses the current culture's currency symbol with two decimals.
    /// </summary>
    public string Detalle => $"{Devolucion.Cantidad} uds · {Devolucion.MontoReembolso:C2}";
    public bool Pendiente => !Devolucion.Completada;
}

public sealed class CompraItemBorrador
{
    public required string TipoItem { get; init; }
    public long? PiezaId { get; init; }
    public long? AccesorioId { get; init; }
    public long? InsumoId { get; init; }
    public required string Nombre { get; init; }
    public int Cantidad { get; init; }
    public double CostoUnitario { get; init; }
    /// <summary>
    /// Computed on every read, so a quantity of 2 at 12.5 gives 25.
    /// </summary>
    public double Subtotal => Cantidad * CostoUnitario;
}

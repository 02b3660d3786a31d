/*
 * Models what the store sells and how it reaches the screen: a product wraps either a part or an
 * accessory with an optional chosen variant, a cart line multiplies its price by a quantity, and a
 * history item formats a recorded sale for display. Product members take their values from the
 * part when one is set, otherwise from the variant and then the accessory.
 */
#pragma warning disable CS0169, CS0414
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using WpfMessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Producto vendible del carrito: un accesorio (o una de sus variantes)
/// o una refacción. La clave del carrito distingue cada variante.
/// </summary>
public sealed class ProductoTienda
{
    public Accesorio? Accesorio { get; init; }
    public AccesorioVariante? Variante { get; init; }
    public Pieza? Pieza { get; init; }
    public int Apartados { get; init; }                    // unidades reservadas
    public ImageSource? Foto { get; init; }               // null = sin foto
    public bool TieneFoto => Foto != null;
    public bool EsPieza => Pieza != null;

    public long Id => EsPieza ? Pieza!.Id ?? 0 : Accesorio!.Id ?? 0;
    /// <summary>
    /// The variant Id goes into the key so two variants of one accessory stay separate lines:
    /// accessory 12 with variant 5 gives acc_12_5, the same accessory without a variant gives
    /// acc_12_0, and part 7 gives pza_7.
    /// </summary>
    public string Clave => EsPieza ? $"pza_{Id}" : $"acc_{Id}_{Variante?.Id ?? 0}";
    public string Nombre => EsPieza
        ? Pieza!.Nombre
        : Accesorio!.Nombre + (Variante != null && !string.IsNullOrWhiteSpace(Variante.Etiqueta) ? " · " + Variante.Etiqueta : string.Empty);
    /// <summary>
    /// When a variant is set it supplies the price, cost, stock and minimum; without one, the
    /// accessory's own values apply.
    /// </summary>
    public double PrecioVenta => EsPieza ? Pieza!.PrecioVenta : Variante?.PrecioVenta ?? Accesorio!.PrecioVenta;
    public double PrecioCosto => EsPieza ? Pieza!.CostoUnitario : Variante?.PrecioCosto ?? Accesorio!.PrecioCosto;
    public int Stock => EsPieza ? Pieza!.StockActual : Variante?.Stock ?? Accesorio!.Stock;
    public int StockMinimo => EsPieza ? Pieza!.StockMinimo : Variante?.StockMinimo ?? Accesorio!.StockMinimo;
    public string Detalle => EsPieza
        ? $"Refacción · {Pieza!.Categoria}"
        : string.Join(" · ", new[] { Accesorio!.Marca, Accesorio!.ModeloCompatible }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Sin stock → 0 o menos. Con stock ≤ mínimo → stock bajo.</summary>
    public bool SinStock => Stock <= 0;
    /// <summary>
    /// With a minimum of 3, a stock of 3 is low and a stock of 4 is not, while a stock of 0 counts
    /// only as out of stock.
    /// </summary>
    public bool StockBajo => Stock > 0 && Stock <= StockMinimo;

    /// <summary>Hay unidades reservadas de este producto.</summary>
    public bool TieneApartados => Apartados > 0;
    /// <summary>El accesorio tiene variantes y todavía no se eligió ninguna.</summary>
    public bool TieneVariantes => !EsPieza && Accesorio!.TieneVariantes && Variante == null;
}

public sealed partial class LineaCarrito : ObservableObject
{
    public LineaCarrito(ProductoTienda producto) => Producto = producto;
    public ProductoTienda Producto { get; }

    /// <summary>
    /// Changing the quantity also raises a change for Subtotal, so a bound total refreshes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private int _cantidad = 1;

    public double Subtotal => Producto.PrecioVenta * Cantidad;
}

public sealed class VentaHistorialItem
{
    public required VentaConItems Datos { get; init; }
    public required string Cliente { get; init; }
    public required DateTime Fecha { get; init; }

    public bool EsHoy => Fecha.Date == DateTime.Today;
    public bool TieneDescuento => Datos.Venta.Descuento > 0;
    public bool TieneItems => Datos.Items.Count > 0;
    /// <summary>Venta a crédito.</summary>
    public bool EsCredito => PelriVik.Core.Repositories.VentaRepository.EsCredito(Datos.Venta);
    /// <summary>
    /// A sale with items lists one line per item, showing the quantity and the quantity times the
    /// unit price as currency. A sale without items shows its notes if it comes from a remission,
    /// and a fixed text otherwise.
    /// </summary>
    public string Lineas => TieneItems
        ? string.Join("\n", Datos.Items.Select(i => $"{i.Cantidad}× {i.NombreAccesorio}   {i.PrecioUnitario * i.Cantidad:C2}"))
        : PelriVik.Core.Repositories.RemisionRepository.EsVentaDeRemision(Datos.Venta)
            ? Datos.Venta.Notas
            : "Venta de refacciones";
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Media;
using System.Windows;
using System.Windows.Media;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Un proveedor del catálogo de compras. Envuelve el modelo para que la
/// cuadrícula tenga todo resuelto al pintar: avatar con color estable por
/// nombre, logo y detalles enlazables.
/// </summary>
public sealed partial class ProveedorItem(Proveedor proveedor) : ObservableObject
{
    public Proveedor Proveedor { get; } = proveedor;

    /// <summary>
    /// Colors derive from the name, so the same supplier or category always gets the same avatar
    /// color.
    /// </summary>
    public string Iniciales => Helpers.AvatarHelper.Initials(Proveedor.Nombre);
    public Brush ColorAvatar => Helpers.AvatarHelper.BrushFor(Proveedor.Nombre);
    public Brush ColorCategoria => Helpers.AvatarHelper.BrushFor(Proveedor.Categoria);

    // Solo-en-línea no tiene dirección que mostrar.
    public bool MostrarDireccion => !Proveedor.SoloEnLinea && !string.IsNullOrWhiteSpace(Proveedor.Direccion);
    public bool TieneTelefono => !string.IsNullOrWhiteSpace(Proveedor.Telefono);
    public bool TieneCorreo => !string.IsNullOrWhiteSpace(Proveedor.Correo);
    public bool TieneSitioWeb => !string.IsNullOrWhiteSpace(Proveedor.SitioWeb);
    /// <summary>
    /// True when any of phone, email or website is present, so the contact block can hide when all
    /// are blank.
    /// </summary>
    public bool TieneContacto => TieneTelefono || TieneCorreo || TieneSitioWeb;
    public bool TieneNotas => !string.IsNullOrWhiteSpace(Proveedor.Notas);

    [ObservableProperty]
    private ImageSource? _logo;

    // Cuánto has comprado a este proveedor y cuánto le debes.
    [ObservableProperty]
    private double _totalComprado;

    [ObservableProperty]
    private double _creditoPendiente;
}

/// <summary>
/// Cuenta por cobrar de una remisión, para la vista de cuentas (Ventas).
/// Envuelve el modelo para pintar listo y, a demanda, los abonos del documento.
/// </summary>
public sealed partial class RemisionFila(Remision remision) : ObservableObject
{
    public Remision Remision { get; private set; } = remision;

    public ObservableCollection<RemisionItem> Items { get; } = [];
    public ObservableCollection<AbonoFila> Abonos { get; } = [];

    /// <summary>
    /// Marks whether Abonos has been filled, since payments load on demand.
    /// </summary>
    [ObservableProperty]
    private bool _abonosCargados;

    public string Folio => Remision.FolioTexto;

    /// <summary>Cliente con respaldo: no siempre capturan nombre.</summary>
    public string Cliente => string.IsNullOrWhiteSpace(Remision.ClienteNombre)
        ? "Sin nombre" : Remision.ClienteNombre!;

    public string? Telefono => Remision.ClienteTelefono;
    /// <summary>
    /// Falls back to today when the stored date is missing or unparseable, so the column never
    /// shows an empty date.
    /// </summary>
    public DateTime Fecha => Fechas(Remision.Fecha) ?? DateTime.Today;
    public DateTime? Vence => Fechas(Remision.Vence);
    public double Total => Remision.Total;
    public double Pagado => Remision.Pagado;
    public double Saldo => Remision.Saldo;
    public bool Cancelada => Remision.Estado == "CANCELADA";
    /// <summary>
    /// Only PENDIENTE and PARCIAL count as still owing.
    /// </summary>
    public bool Abierta => Remision.Estado is "PENDIENTE" or "PARCIAL";
    /// <summary>Lo que debe y ya pasó su fecha límite.</summary>
    public bool Vencida => Abierta && Vence is { } v && v.Date < DateTime.Today;

    /// <summary>
    /// With zero lines this shows "0 renglones"; only exactly one line shows the product name.
    /// </summary>
    public string Articulos => Items.Count == 1 ? Items[0].Nombre : $"{Items.Count} renglones";

    /// <summary>
    /// Overdue replaces the stored state's label, matching EstadoTipo.
    /// </summary>
    public string EstadoEtiqueta => Vencida ? "Vencida" : EstadosRemision.Etiqueta(Remision.Estado);
    /// <summary>
    /// Overdue takes precedence over the stored state; unknown states fall to Info.
    /// </summary>
    public TipoEstado EstadoTipo => Vencida
        ? TipoEstado.Error
        : Remision.Estado switch
        {
            "PAGADA" => TipoEstado.Success,
            "PARCIAL" => TipoEstado.Warning,
            "CANCELADA" => TipoEstado.Neutral,
            _ => TipoEstado.Info,
        };

    public string VenceTexto => Vence is { } v ? "Vence " + v.ToString("dd/MM/yyyy") : "Sin fecha límite";

    public void Actualizar(Remision r)
    {
        Remision = r;
        // An empty property name tells WPF bindings that every property changed, so all derived
        // values (Saldo, Vencida, EstadoTipo, etc.) refresh after the model is swapped without
        // listing each one.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Parses with RoundtripKind so a trailing Z or offset is honored, then converts to local time;
    /// an unparseable or null string yields null rather than throwing.
    /// </summary>
    private static DateTime? Fechas(string? iso) =>
        DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var f) ? f.ToLocalTime() : null;
}

/// <summary>Abono de una remisión en el desglose, como filas reales (fecha · método · monto).</summary>
public sealed class AbonoFila
{
    public required RemisionAbono Abono { get; init; }
    public double Monto => Abono.Monto;
    public string Texto => RemisionPdf.FechaLocal(Abono.Fecha) + " · "
        + RemisionPdf.Metodo(Abono.Metodo) + (string.IsNullOrWhiteSpace(Abono.Nota) ? "" : " · " + Abono.Nota);
}

/// <summary>
/// Línea del detalle de una remisión antigua, con el producto del inventario
/// del que salió.
/// </summary>
public sealed class LineaRemision
{
    public required RemisionItem Item { get; init; }

    /// <summary>El producto del inventario; null si ya no existe.</summary>
    public ProductoTienda? Producto { get; init; }

    public string Nombre => Item.Nombre;
    public int Cantidad => Item.Cantidad;
    public double Precio => Item.Precio;
    public double Importe => Item.Importe;

    public string Detalle => Item.Tipo switch
    {
        "PIEZA" => "Refacción",
        "ACCESORIO" => "Accesorio",
        _ => "Concepto libre",
    };
}

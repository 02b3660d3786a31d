/*
 * Immutable records and one observable class carrying label, value, color and flag data for
 * display; only FotoItem notifies on change.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Negrita and Separador default to false, so callers may omit them.
/// </summary>
public sealed record FilaCotizacion(
    string Etiqueta,
    string Valor,
    string Color,
    bool Negrita = false,
    bool Separador = false);

public sealed record CeldaPatron(string Numero, bool Activa);

public sealed record FilaDato(string Etiqueta, string Valor);

public sealed record EstadoChip(string Valor, string Etiqueta, bool Seleccionado, string Color);

public sealed partial class FotoItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public Imagen property that raises PropertyChanged, so the bitmap
    /// can be set after construction.
    /// </summary>
    [ObservableProperty] private BitmapImage? _imagen;
    public PelriVik.Core.Models.FotoDispositivo Foto { get; }
    /// <summary>
    /// A plain auto-property that raises no change notification.
    /// </summary>
    public string? RutaLocal { get; set; }
    public FotoItem(PelriVik.Core.Models.FotoDispositivo foto) { Foto = foto; }
}

public sealed record HistorialItem(string Fecha, string Anterior, string Nuevo, string Observacion);

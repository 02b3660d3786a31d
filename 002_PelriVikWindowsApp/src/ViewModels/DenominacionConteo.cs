using CommunityToolkit.Mvvm.ComponentModel;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Representa una denominación del conteo de efectivo del arqueo con su
/// cantidad y subtotal calculado automáticamente.
/// </summary>
public sealed partial class DenominacionConteo : ObservableObject
{
    /// <summary>Valor nominal de la denominación (ej: 10000, 5000, 2000 para PYG).</summary>
    public int Valor { get; }

    /// <summary>
    /// Cantidad de billetes/monedas de esta denominación.
    /// </summary>
    [ObservableProperty]
    private int _cantidad;
 
    /// <summary>Subtotal = Valor × Cantidad.</summary>
    public double Subtotal => (double)Valor * Cantidad;
 
    /// <summary>
    /// The face value is set only here and cannot change afterward, so Cantidad is the only input
    /// that can change Subtotal.
    /// </summary>
    public DenominacionConteo(int valor) => Valor = valor;

    /// <summary>
    /// Subtotal is computed rather than stored, so it raises no change event of its own; without
    /// this notification, bindings would keep showing the old subtotal after the quantity changes.
    /// </summary>
    partial void OnCantidadChanged(int value) => OnPropertyChanged(nameof(Subtotal));
}

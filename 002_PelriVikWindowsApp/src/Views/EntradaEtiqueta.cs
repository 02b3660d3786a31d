using CommunityToolkit.Mvvm.ComponentModel;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Entrada del modal masivo de etiquetas: un producto ELEGIDO y la CANTIDAD a etiquetar (observable, arranca
/// en 1).
/// </summary>
public sealed partial class EntradaEtiqueta : ObservableObject
{
    public required ProductoEtiqueta Producto { get; init; }
    /// <summary>
    /// CodigoPelrivik takes priority. Otherwise the original code is used, and a null, empty or
    /// blank one shows as "Sin código".
    /// </summary>
    public string CodigoVisible => Producto.CodigoPelrivik ?? (string.IsNullOrWhiteSpace(Producto.CodigoOriginal)
        ? "Sin código" : Producto.CodigoOriginal);

    /// <summary>
    /// Starting at 1 means every chosen product prints one label until its quantity is edited.
    /// </summary>
    [ObservableProperty]
    private int _cantidad = 1;
}

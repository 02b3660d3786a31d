using CommunityToolkit.Mvvm.ComponentModel;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Accesorio que puede marcarse como seleccionado.
/// </summary>
public sealed partial class AccesorioOpcion : ObservableObject
{
    /// <summary>
    /// Crea una opción de accesorio.
    /// </summary>
    /// <param name="nombre">Nombre del accesorio.</param>
    public AccesorioOpcion(string nombre) => Nombre = nombre;

    /// <summary>
    /// Nombre del accesorio.
    /// </summary>
    public string Nombre { get; }

    /// <summary>Obtiene o establece si el accesorio figura entre los del equipo.</summary>
    [ObservableProperty]
    private bool _seleccionado;
}

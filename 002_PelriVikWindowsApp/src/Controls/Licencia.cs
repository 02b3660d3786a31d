using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Lo que la licencia deja hacer en pantalla. La app fija <see cref="Estado"/> cada vez que revisa
/// la licencia; <see cref="Permiso"/> lo consulta al habilitar un control.
/// </summary>
public static partial class Licencia
{
    /// <summary>Se puede enlazar desde XAML con <c>Source={x:Static controls:Licencia.Estado}</c>.</summary>
    public static EstadoEscritura Estado { get; } = new();

    /// <summary>
    /// En solo lectura sólo quedan habilitados los controles que piden un permiso de ver (VER_…);
    /// los que escriben esperan a que la licencia vuelva a permitirlo.
    /// </summary>
    public static bool Permite(FrameworkElement fe) =>
        Estado.PuedeEscribir || (Permiso.GetRequiere(fe)?.StartsWith("VER_", StringComparison.Ordinal) ?? false);

    public sealed partial class EstadoEscritura : ObservableObject
    {
        /// <summary>True mientras no se sepa lo contrario: la base local tampoco bloquea hasta saberlo.</summary>
        [ObservableProperty] private bool _puedeEscribir = true;
    }
}

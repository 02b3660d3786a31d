using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Vista operativa de una orden de reparación: documentos, cotización, QR y etiquetas.
/// </summary>
public sealed partial class DispositivoDetalleViewModel : ObservableObject
{
    /// <summary>Quita la pieza de la orden, recarga la lista y notifica el cambio del dispositivo.</summary>
    [RelayCommand]
    private void QuitarPieza(PiezaOrden? pieza)
    {
        // A null argument, as when the command fires with nothing selected, is ignored.
        if (pieza is null) return;
        EjecutarAsync(async () =>
        {
            // The reload has to wait for the delete, or the list could still show the removed
            // part.
            await _piezasOrden.EliminarAsync(pieza, true);
            await CargarPiezasAsync();
            // Raised only after the reload, so listeners see the list without the removed part; a
            // failure in either earlier step skips it.
            DispositivoCambiado?.Invoke(this, Dispositivo);
        }, "No se pudo quitar la pieza");
    }

    /// <summary>Agrega una fila etiqueta → valor cuando el valor no está vacío.</summary>
    private static void AgregarDato(string etiqueta, string? valor, List<FilaDato> filas)
    {
        // Null, empty and whitespace-only values add no row, so a label never shows without
        // content.
        if (string.IsNullOrWhiteSpace(valor)) return;
        // Rows keep the order of the calls.
        filas.Add(new FilaDato(etiqueta, valor));
    }

    /// <summary>Lo que paga el cliente por <paramref name="monto"/>: con el impuesto encima si los precios no lo incluyen.</summary>
    private double TotalCliente(double monto) =>
        TaxCalculator.Calcular(monto, _config?.ImpuestoPorcentaje ?? string.Empty, _config?.PreciosIncluyenImpuesto ?? false).Total;

    /// <summary>Opción de formato para la etiqueta del dispositivo.</summary>
    /// <param name="Valor">Formato representado.</param>
    /// <param name="Texto">Leyenda correspondiente.</param>
    public sealed record OpcionFormatoEtiqueta(FormatoEtiquetaEquipo Valor, string Texto);
}

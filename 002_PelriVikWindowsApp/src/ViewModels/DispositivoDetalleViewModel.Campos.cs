/*
 * Declares the bindable state of DispositivoDetalleViewModel as private fields marked
 * [ObservableProperty]. For each field, the CommunityToolkit source generator creates a public
 * property with a capitalized name that raises PropertyChanged when its value changes, so views
 * bind to those properties rather than to the fields. The class is partial, so the code that reads
 * and sets these values lives in its other parts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriVik.Core.Enums;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Mensajes;
using PelriVik.Windows.Servicios;
using QRCoder;
using Wpf.Ui.Appearance;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class DispositivoDetalleViewModel : ObservableObject
{
    [ObservableProperty]
    private bool mostrandoEntrega;

    /// <summary>
    /// Amounts typed by the user are held as raw strings, so an empty or non-numeric entry is kept
    /// exactly as typed and must be parsed wherever it is used.
    /// </summary>
    [ObservableProperty]
    private string montoEfectivo;

    [ObservableProperty]
    private string montoDigital;

    /// <summary>
    /// Unlike the typed amounts, this value is held as a number rather than text.
    /// </summary>
    [ObservableProperty]
    private double saldoPendienteEntrega;

    [ObservableProperty]
    private string textoCobro;

    [ObservableProperty]
    private string textoCambio;

    [ObservableProperty]
    private string textoBotonCobrar;

    [ObservableProperty]
    private bool usarPuntosEntrega;

    [ObservableProperty]
    private bool puntosEntregaVisibles;

    [ObservableProperty]
    private string textoPuntosEntrega;

    [ObservableProperty]
    private bool mostrandoConfirmacion;

    [ObservableProperty]
    private string tituloConfirmacion;

    [ObservableProperty]
    private string textoConfirmacion;

    [ObservableProperty]
    private bool mostrandoAgregarPieza;

    /// <summary>
    /// Starts true, while every other bool field here starts false.
    /// </summary>
    [ObservableProperty]
    private bool piezaDelInventario = true;

    /// <summary>
    /// Nullable, so having no selection is a valid state represented by null.
    /// </summary>
    [ObservableProperty]
    private Pieza? piezaSeleccionada;

    [ObservableProperty]
    private string cantidadPieza;

    [ObservableProperty]
    private string nombrePiezaComprada;

    [ObservableProperty]
    private string costoPiezaComprada;

    [ObservableProperty]
    private string precioPiezaComprada;

    [ObservableProperty]
    private bool agregarPiezaAlInventario;

    [ObservableProperty]
    private bool mostrandoFirma;

    [ObservableProperty]
    private bool mostrandoCodigo;

    [ObservableProperty]
    private string? enlaceSeguimiento;

    /// <summary>
    /// Being a BitmapImage, it can be bound directly as an image source in the view.
    /// </summary>
    [ObservableProperty]
    private BitmapImage? qrSeguimiento;

    [ObservableProperty]
    private string storeUrlEdicion;

    [ObservableProperty]
    private bool mostrandoDocumento;

    [ObservableProperty]
    private string tituloDocumento;

    [ObservableProperty]
    private string? rutaDocumento;

    [ObservableProperty]
    private bool documentoImprimible;

    [ObservableProperty]
    private bool mostrandoCotizacion;

    [ObservableProperty]
    private string manoObraCotizacion;

    [ObservableProperty]
    private string piezasCotizacion;

    [ObservableProperty]
    private string totalCotizacionTexto;
}

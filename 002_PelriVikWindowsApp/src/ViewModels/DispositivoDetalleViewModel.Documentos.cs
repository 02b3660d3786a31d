/*
 * Builds the order's documents (reception note, service ticket, approximate quote) and the
 * equipment label, then hands each produced file to the preview and sharing commands. Business
 * data for the documents is loaded once by DatosEmpresaAsync and cached in _datosEmpresa. That
 * method shares _config with the label code, which reads it in DatosEtiqueta. Each document
 * command runs inside EjecutarAsync with its own failure message, copies bound properties into
 * locals, renders on a background thread with Task.Run, and passes the resulting path to
 * MostrarDocumento. The sharing commands act on RutaDocumento and do nothing while it is null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Services;
using System.Globalization;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class DispositivoDetalleViewModel : ObservableObject
{
    /// <summary>
    /// Returns the cached record after the first success, so config, social networks and logo are
    /// fetched only once. A missing config yields defaults such as "PelriVik", currency "MXN" and
    /// ticket width "80mm". If any await throws, _datosEmpresa stays null and the next call
    /// retries.
    /// </summary>
    private async Task<DatosEmpresaDocumento> DatosEmpresaAsync()
    {
        if (_datosEmpresa != null) return _datosEmpresa;
        // Reuses _config when VerQrAsync has already loaded it, and queries the service only
        // otherwise.
        _config ??= await _empresa.ObtenerConfigAsync();
        var redes = await _empresa.ListarRedesSocialesAsync();
        var logo = ImagenHelper.APng(await _empresa.DescargarLogoAsync(_config?.LogoPath), 300, true);
        _datosEmpresa = new DatosEmpresaDocumento(
            _config?.Nombre ?? "PelriVik", _config?.Moneda ?? "MXN",
            _config?.ImpuestoNombre ?? string.Empty, _config?.ImpuestoPorcentaje ?? string.Empty,
            _config?.PreciosIncluyenImpuesto ?? false, _config?.PoliticaGarantia ?? string.Empty,
            logo, redes, _config?.TicketCotizacionDesglosada ?? true, ConfiguracionLocal.TextoIntroSocial,
            _config?.TicketAncho ?? "80mm",
            GarantiaEnTicket: _config?.TicketIncluirGarantia ?? true,
            GarantiaEnNota: _config?.NotaIncluirGarantia ?? true,
            TicketGracias: _config?.TicketGracias ?? string.Empty);
        return _datosEmpresa;
    }

    [RelayCommand]
    private async Task CompartirNotaAsync() => await EjecutarAsync(async () =>
    {
        var empresa = await DatosEmpresaAsync();
        // Solo las primeras 3 fotos, ya comprimidas.
        var fotos = new List<byte[]>();
        foreach (var item in Fotos.Take(3))
        {
            // The local path is stored on the item, so later notes reuse it. A photo whose file
            // can't be obtained is skipped rather than failing the note.
            item.RutaLocal ??= await _fotos.ObtenerArchivoLocalAsync(item.Foto);
            if (item.RutaLocal == null) continue;
            var png = ImagenHelper.APng(File.ReadAllBytes(item.RutaLocal), 480, false);
            if (png != null) fotos.Add(png);
        }
        // Bound properties are copied to locals before Task.Run, so the background rendering works
        // from a fixed snapshot instead of reading view-model state off the UI thread.
        var dispositivo = Dispositivo;
        var cliente = Cliente;
        var tipoBloqueo = TipoBloqueo;
        var firma = FirmaPng;
        // El código de seguimiento sólo sale en la nota cuando la orden lo muestra (TieneCodigoSeguimiento).
        var codigo = TieneCodigoSeguimiento ? dispositivo.CodigoSeguimiento ?? "" : "";
        var enlace = EnlaceActual();
        var ruta = await Task.Run(() => DocumentosOrden.NotaRecepcion(dispositivo, cliente, tipoBloqueo, fotos, firma, empresa, codigo, enlace));
        MostrarDocumento(ruta, "Nota de recepción");
    }, "No se pudo generar la nota de recepción");

    [RelayCommand]
    private async Task CompartirTicketAsync()
    {
        // Checked before EjecutarAsync, so an unavailable ticket produces no work and no error
        // message.
        if (!TicketDisponible) return;
        await EjecutarAsync(async () =>
        {
            var empresa = await DatosEmpresaAsync();
            var dispositivo = Dispositivo;
            var cliente = Cliente;
            // ToList takes a copy, so the background thread never enumerates the bound collection
            // while the UI may change it.
            var piezas = Piezas.ToList();
            var firma = FirmaPng;
            var ruta = await Task.Run(() =>
                DocumentosOrden.Ticket(dispositivo, cliente, piezas, firma, empresa, empresa.CotizacionDesglosada));
            MostrarDocumento(ruta, "Ticket de servicio");
        }, "No se pudo generar el ticket");
    }

    /// <summary>
    /// Adds the labor and parts fields through ParsearDouble and formats the sum with two invariant
    /// decimals. For example, "350" and "120.5" give "Total estimado: " + Simbolo + "470.50".
    /// </summary>
    private void RecalcularTotalCotizacion()
    {
        var total = ParsearDouble(ManoObraCotizacion) + ParsearDouble(PiezasCotizacion);
        TotalCotizacionTexto = "Total estimado: " + Simbolo + total.ToString("0.00", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void AbrirCotizacion()
    {
        if (!PuedeEditar) return;
        var costo = Dispositivo.CostoReparacion;
        // Prefills labor from the stored repair cost: 500 becomes "500" and 499.5 becomes
        // "499.50". A cost of zero or less leaves the field empty.
        ManoObraCotizacion = costo > 0
            ? costo.ToString(costo % 1 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture)
            : string.Empty;
        PiezasCotizacion = string.Empty;
        RecalcularTotalCotizacion();
        MostrandoCotizacion = true;
    }

    [RelayCommand]
    private void CancelarCotizacion() => MostrandoCotizacion = false;

    [RelayCommand]
    private async Task GenerarCotizacionAsync()
    {
        var manoObra = ParsearDouble(ManoObraCotizacion);
        var piezas = ParsearDouble(PiezasCotizacion);
        // Nothing is generated when the combined amount is zero or negative. In that case the
        // quote panel stays open, because it is only closed on the next line.
        if (manoObra + piezas <= 0) return;
        MostrandoCotizacion = false;
        await EjecutarAsync(async () =>
        {
            var empresa = await DatosEmpresaAsync();
            var dispositivo = Dispositivo;
            var cliente = Cliente;
            var ruta = await Task.Run(() =>
                DocumentosOrden.Cotizacion(dispositivo, cliente, manoObra, piezas, empresa, empresa.CotizacionDesglosada));
            MostrarDocumento(ruta, "Cotización aproximada");
        }, "No se pudo generar la cotización");
    }

    // --- Acciones sobre el documento que se acaba de generar (vista previa) ---

    [RelayCommand]
    private void AbrirDocumento()
    {
        if (RutaDocumento != null) Compartir.Abrir(RutaDocumento);
    }

    // WhatsApp Desktop no acepta adjuntos por URI: copiar el archivo al portapapeles
    // para que el técnico solo pegue (Ctrl+V) en el chat.
    [RelayCommand]
    private void CopiarDocumento()
    {
        if (RutaDocumento == null) return;
        Compartir.CopiarArchivo(RutaDocumento);
        Mensaje = "Archivo copiado: pégalo (Ctrl+V) en WhatsApp o en un correo.";
    }

    [RelayCommand]
    private void DocumentoPorWhatsApp()
    {
        if (RutaDocumento == null) return;
        // The file is copied to the clipboard before WhatsApp opens, so it is ready to paste. The
        // greeting uses the lowercased document title and the order number.
        Compartir.CopiarArchivo(RutaDocumento);
        Compartir.WhatsApp(Cliente.Telefono,
            $"Hola {Cliente.Nombre}, te comparto tu {TituloDocumento.ToLower(CultureInfo.CurrentCulture)} de la orden {Dispositivo.NumeroOrden}.");
        Mensaje = "Se abrió WhatsApp y el archivo está copiado: pégalo (Ctrl+V) en el chat.";
    }

    [RelayCommand]
    private void MostrarDocumentoEnCarpeta()
    {
        if (RutaDocumento != null) Compartir.MostrarEnCarpeta(RutaDocumento);
    }

    /// <summary>Alto de la vista previa de la etiqueta, según su formato.</summary>
    public double AltoVistaEtiqueta
    {
        get
        {
            var (anchoMm, altoMm) = EtiquetaEquipo.Medidas(FormatoEtiqueta);
            // Height keeps the label's proportions at a preview width of 300. For example, a 50 ×
            // 25 mm format gives 150.
            return 300.0 * altoMm / anchoMm; // ancho fijo de la vista previa
        }
    }

    private DatosEtiquetaEquipo DatosEtiqueta()
    {
        var d = Dispositivo;
        // FechaIngreso is parsed as UTC with the invariant culture and shown in local time. If it
        // can't be parsed, the current time is used.
        var ingreso = DateTime.TryParse(d.FechaIngreso, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var f)
            ? f.ToLocalTime() : DateTime.Now;
        // A blank business name falls back to "PelriVik", matching the fallback used in the
        // documents.
        var negocio = string.IsNullOrWhiteSpace(_config?.Nombre) ? "PelriVik" : _config!.Nombre;
        // Null color, client name and reported fault become empty strings before reaching the
        // label.
        return new DatosEtiquetaEquipo(d.NumeroOrden, d.Marca, d.Modelo, d.Color ?? string.Empty,
            Cliente.Nombre ?? string.Empty, d.FallaReportada ?? string.Empty, ingreso, negocio);
    }

    private void ActualizarVistaEtiqueta()
    {
        // Renders only while the label panel is visible, so option changes made while it is hidden
        // cost nothing.
        if (!MostrandoQr) return;
        var png = EtiquetaEquipo.Png(DatosEtiqueta(), FormatoEtiqueta, EtiquetaBlancoNegro, 220);
        VistaEtiqueta = ImagenHelper.ABitmapImage(png);
    }

    [RelayCommand]
    private async Task VerQrAsync()
    {
        // Config errors are swallowed so the label still opens. Without a config, DatosEtiqueta
        // falls back to "PelriVik" for the business name.
        try { _config ??= await _empresa.ObtenerConfigAsync(); } catch { /* el encabezado es opcional */ }
        MostrandoQr = true;
        ActualizarVistaEtiqueta();
    }

    [RelayCommand]
    private void CerrarQr() => MostrandoQr = false;

    /// <summary>
    /// These two checks keep CopiasEtiqueta between 1 and EtiquetaEquipo.CopiasMax through the
    /// generated commands.
    /// </summary>
    private bool PuedeMenosCopias() => CopiasEtiqueta > 1;
    private bool PuedeMasCopias() => CopiasEtiqueta < EtiquetaEquipo.CopiasMax;

    [RelayCommand(CanExecute = nameof(PuedeMenosCopias))]
    private void MenosCopias() => CopiasEtiqueta--;

    [RelayCommand(CanExecute = nameof(PuedeMasCopias))]
    private void MasCopias() => CopiasEtiqueta++;

    // Se recuerda la elección.
    private void GuardarOpcionesEtiqueta() =>
        ConfiguracionLocal.GuardarEtiquetaEquipo(FormatoEtiqueta, EtiquetaBlancoNegro, CopiasEtiqueta);

    [RelayCommand]
    private void ImprimirEtiqueta()
    {
        // Options are saved before the dialog, so they are remembered even when printing is
        // cancelled.
        GuardarOpcionesEtiqueta();
        var dialogo = new System.Windows.Controls.PrintDialog();
        if (dialogo.ShowDialog() != true) return;
        try
        {
            var (anchoMm, altoMm) = EtiquetaEquipo.Medidas(FormatoEtiqueta);
            // Converts millimetres to device-independent units at 25.4 mm and 96 units per inch.
            // For example, 50 mm gives about 188.98.
            var anchoU = anchoMm / 25.4 * 96; // 1/96 pulgada por unidad de documento (DIP)
            var altoU = altoMm / 25.4 * 96;
            dialogo.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(anchoU, altoU);
            dialogo.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;

            // The label is rendered once at 300 and the same bitmap is reused for every copy.
            var png = EtiquetaEquipo.Png(DatosEtiqueta(), FormatoEtiqueta, EtiquetaBlancoNegro, 300);
            var bitmap = ImagenHelper.ABitmapImage(png);

            var documento = new System.Windows.Documents.FixedDocument();
            documento.DocumentPaginator.PageSize = new System.Windows.Size(anchoU, altoU);
            // Each copy becomes its own fixed page sized exactly to the label, so the printer
            // receives CopiasEtiqueta pages.
            for (var copia = 0; copia < CopiasEtiqueta; copia++)
            {
                var pagina = new System.Windows.Documents.FixedPage
                {
                    Width = anchoU,
                    Height = altoU,
                    Background = System.Windows.Media.Brushes.White
                };
                var imagen = new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Width = anchoU,
                    Height = altoU,
                    Stretch = System.Windows.Media.Stretch.Fill
                };
                // Nearest-neighbor scaling keeps hard pixel edges instead of blending them when
                // the bitmap is stretched to fill the page.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(imagen,
                    System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                pagina.Children.Add(imagen);
                var contenido = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)contenido).AddChild(pagina);
                documento.Pages.Add(contenido);
            }
            dialogo.PrintDocument(documento.DocumentPaginator, $"Etiqueta {Dispositivo.NumeroOrden}");
            // The panel closes only after a successful print. On an exception it stays open and
            // ErrorMessage explains the failure.
            MostrandoQr = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo imprimir la etiqueta: " + Errores.Amigable(ex);
        }
    }

    [RelayCommand]
    private void EtiquetaPdf()
    {
        GuardarOpcionesEtiqueta();
        // The PDF receives the copy count, while the PNG export below saves a single image without
        // one.
        var ruta = EtiquetaEquipo.Pdf(DatosEtiqueta(), FormatoEtiqueta, EtiquetaBlancoNegro, CopiasEtiqueta);
        MostrandoQr = false;
        MostrarDocumento(ruta, "Etiqueta del equipo (PDF)");
    }

    [RelayCommand]
    private void EtiquetaPng()
    {
        GuardarOpcionesEtiqueta();
        var ruta = EtiquetaEquipo.GuardarPng(DatosEtiqueta(), FormatoEtiqueta, EtiquetaBlancoNegro);
        MostrandoQr = false;
        MostrarDocumento(ruta, "Etiqueta del equipo (imagen)");
    }

    [RelayCommand]
    private void CerrarDocumento() => MostrandoDocumento = false;

    /// <summary>Guarda el documento actual con la ubicación que elija el usuario.</summary>
    public void GuardarDocumentoComo(System.Windows.Window owner)
    {
        if (RutaDocumento == null) return;
        // Mensaje changes only when GuardarComo returns a destination path.
        var destino = Compartir.GuardarComo(RutaDocumento, owner);
        if (destino != null) Mensaje = "Guardado en " + destino;
    }
}

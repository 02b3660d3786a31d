/*
 * Builds a dialog that turns a list of products into QR or barcode labels, saved as PNG files or
 * one A4 PDF, and reports the path it produced. The constructor wraps each product in an entry
 * with its own quantity and picks default options from the codes the products have and from how
 * many there are. Refrescar rebuilds the title, summary, button text and advice from the current
 * options, and optionally redraws a preview of the first entry. Generar_Click captures the
 * options, checks barcode content, renders off the UI thread, opens the result and closes the
 * dialog. Mostrar is the entry point and wraps ShowDialog in ModalOverlay.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Generador de códigos para pegar en el producto (QR o barras). Con un solo producto se elige
/// la cantidad de etiquetas; con varios, cada producto de la lista lleva su propia cantidad y se
/// puede quitar. El resultado sale como imágenes PNG o como un PDF para imprimir en hoja A4.
/// </summary>
public partial class GenerarCodigoWindow : Window
{
    /// <summary>
    /// One entry per label product; Quitar_Click removes entries, and Total and the preview read
    /// whatever remains.
    /// </summary>
    private readonly ObservableCollection<EntradaEtiqueta> _entradas;
    /// <summary>
    /// Set once from the initial count, so removing products in list mode never switches the window
    /// back to single-product mode.
    /// </summary>
    private readonly bool _varios;
    /// <summary>
    /// Stays false while XAML and the constructor set controls, so the change handlers they fire do
    /// not refresh or save settings early.
    /// </summary>
    private bool _listo;

    public GenerarCodigoWindow(IReadOnlyList<ProductoEtiqueta> productos)
    {
        InitializeComponent();
        _entradas = new ObservableCollection<EntradaEtiqueta>(productos.Select(p => new EntradaEtiqueta { Producto = p }));
        _varios = productos.Count > 1;
        foreach (var entrada in _entradas)
            entrada.PropertyChanged += (_, _) => Refrescar(false);
        ListaProductos.ItemsSource = _entradas;

        var hayPelrivik = productos.Any(p => !string.IsNullOrWhiteSpace(p.CodigoPelrivik));
        var hayOriginal = productos.Any(p => !string.IsNullOrWhiteSpace(p.CodigoOriginal));
        // The source choice only matters when both kinds of code exist among the products;
        // otherwise it is hidden and preset to whichever kind exists.
        PanelFuente.Visibility = hayPelrivik && hayOriginal ? Visibility.Visible : Visibility.Collapsed;
        (hayPelrivik ? OpcionPelrivik : OpcionOriginal).IsChecked = true;
        (hayOriginal && !_varios ? OpcionBarras : OpcionQr).IsChecked = true;
        (_varios ? OpcionPdf : OpcionPng).IsChecked = true;
        // Single mode uses the quantity box, which edits the first entry; list mode shows a
        // per-item list instead.
        PanelCantidad.Visibility = _varios ? Visibility.Collapsed : Visibility.Visible;
        PanelLista.Visibility = _varios ? Visibility.Visible : Visibility.Collapsed;
        CajaCantidad.Text = "1";
        SliderTamano.Value = ConfiguracionLocal.TamanoCodigoEtiqueta;
        TextoTamano.Text = $"{(int)SliderTamano.Value}%";
        // Set before the first Refrescar so that call is not skipped by its own guard.
        _listo = true;
        Refrescar(true);
    }

    private bool EsQr => OpcionQr.IsChecked == true;

    private bool EsPdf => OpcionPdf.IsChecked == true;

    private FuenteCodigo Fuente => OpcionOriginal.IsChecked == true ? FuenteCodigo.Original : FuenteCodigo.PelriVik;

    /// <summary>
    /// Sum of quantities over the remaining entries, 0 when the list is empty.
    /// </summary>
    private int Total => _entradas.Sum(e => e.Cantidad);

    private double Escala => SliderTamano.Value / 100d;

    private void Tamano_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // El slider cambia de valor al cargar el XAML, antes de que exista el texto.
        if (TextoTamano != null)
            TextoTamano.Text = $"{(int)SliderTamano.Value}%";
        // Only user changes after construction are saved to local settings.
        if (!_listo)
            return;
        ConfiguracionLocal.TamanoCodigoEtiqueta = (int)SliderTamano.Value;
        Refrescar(true);
    }

    private void Opcion_Changed(object sender, RoutedEventArgs e)
    {
        Refrescar(true);
    }

    private void Refrescar(bool previa)
    {
        if (!_listo)
            return;
        CajaError.Visibility = Visibility.Collapsed;
        var total = Total;
        // Any total other than 1 gets the plural title, including 0, which shows "Generar 0
        // etiquetas".
        TextoTitulo.Text = total != 1 ? $"Generar {total} etiquetas" : "Generar código";
        TextoSubtitulo.Text = _varios
            ? $"{_entradas.Count} productos"
            : _entradas.FirstOrDefault()?.Producto.Nombre ?? string.Empty;

        var rejilla = CodigoEtiquetas.CalcularRejilla(Escala, EsQr);
        var paginas = CodigoEtiquetas.Paginas(total, Escala, EsQr);
        if (total == 0)
            TextoResumen.Text = "Sin etiquetas";
        else if (EsPdf)
            TextoResumen.Text = $"{total} etiqueta{(total == 1 ? "" : "s")} · {paginas} hoja{(paginas == 1 ? "" : "s")} ({rejilla.PorHoja} por hoja)";
        else
            TextoResumen.Text = $"{total} imagen{(total == 1 ? "" : "es")} PNG";

        BotonGenerar.Content = EsPdf ? "Generar PDF" : total == 1 ? "Generar imagen" : "Generar imágenes";
        BotonGenerar.IsEnabled = total > 0;

        // More than six separate PNGs triggers the advice to switch to PDF; with PDF selected the
        // advice describes the sheet grid instead.
        if (!EsPdf && total > 6)
        {
            AvisoPdf.Visibility = Visibility.Visible;
            TextoAviso.Text = $"Son {total} imágenes sueltas: para imprimir conviene PDF ({rejilla.PorHoja} etiquetas por hoja A4).";
        }
        else if (EsPdf)
        {
            AvisoPdf.Visibility = Visibility.Visible;
            TextoAviso.Text = $"El PDF se abre al terminar para imprimirlo en hoja A4 ({rejilla.Columnas} columnas × {rejilla.Filas} filas, recorta por la línea).";
        }
        else
        {
            AvisoPdf.Visibility = Visibility.Collapsed;
        }

        if (previa)
            ActualizarPrevia();
    }

    private void ActualizarPrevia()
    {
        // In list mode the first entry serves as the sample shown in the preview.
        var producto = _entradas.FirstOrDefault()?.Producto;
        if (producto == null)
        {
            ImagenPrevia.Source = null;
            TextoContenido.Text = string.Empty;
            return;
        }
        var contenido = CodigoEtiquetas.Contenido(producto, EsQr, Fuente);
        TextoContenido.Text = "Contenido del código: " + contenido + (_varios ? "  (muestra: " + producto.Nombre + ")" : string.Empty);
        try
        {
            // Uses the same size argument and scale as generation, so the preview matches a
            // generated PNG; a rendering exception shows its message instead of an image.
            ImagenPrevia.Source = ImagenHelper.ABitmapImage(CodigoEtiquetas.EtiquetaPng(producto, EsQr, Fuente, 620, Escala));
            TextoSinPrevia.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ImagenPrevia.Source = null;
            TextoSinPrevia.Visibility = Visibility.Visible;
            MostrarError(ex.Message);
        }
    }

    private void Menos_Click(object sender, RoutedEventArgs e)
    {
        FijarCantidad(LeerCantidad() - 1);
    }

    private void Mas_Click(object sender, RoutedEventArgs e)
    {
        FijarCantidad(LeerCantidad() + 1);
    }

    private int LeerCantidad()
    {
        // Empty or unparsable text counts as 1, so pressing plus on an empty box gives 2.
        return int.TryParse(CajaCantidad.Text, out var cantidad) ? cantidad : 1;
    }

    private void FijarCantidad(int n)
    {
        // Keeps the box within 1 to 50 and moves the caret to the end after rewriting the text.
        n = Math.Clamp(n, 1, 50);
        CajaCantidad.Text = n.ToString();
        CajaCantidad.CaretIndex = CajaCantidad.Text.Length;
    }

    private void Cantidad_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_entradas.Count == 0)
            return;
        // Writes the clamped value into the first entry; any change notification from the entry
        // reaches Refrescar(false) through the constructor's handler.
        var cantidad = Math.Clamp(LeerCantidad(), 1, 50);
        _entradas[0].Cantidad = cantidad;
        BotonMenos.IsEnabled = cantidad > 1;
        BotonMas.IsEnabled = cantidad < 50;
    }

    private void SoloDigitos(object sender, TextCompositionEventArgs e)
    {
        // Rejects typed input that contains any non-digit character.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void MenosItem_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its entry; the same 1 to 50 bounds apply as in the quantity
        // box.
        if ((sender as FrameworkElement)?.Tag is EntradaEtiqueta entrada && entrada.Cantidad > 1)
            entrada.Cantidad--;
    }

    private void MasItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is EntradaEtiqueta entrada && entrada.Cantidad < 50)
            entrada.Cantidad++;
    }

    private void Quitar_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not EntradaEtiqueta entrada)
            return;
        // If this empties the list, Total becomes 0, the generate button is disabled and the
        // preview is cleared.
        _entradas.Remove(entrada);
        Refrescar(true);
    }

    private void MostrarError(string mensaje)
    {
        TextoError.Text = mensaje;
        CajaError.Visibility = Visibility.Visible;
    }

    private async void Generar_Click(object sender, RoutedEventArgs e)
    {
        // Options are captured before any await so the background work uses the values from click
        // time.
        var esQr = EsQr;
        var esPdf = EsPdf;
        var fuente = Fuente;
        var escala = Escala;
        // Expands quantities into one item per label: a product with quantity 3 appears three
        // times.
        var etiquetas = _entradas.SelectMany(x => Enumerable.Repeat(x.Producto, x.Cantidad)).ToList();
        if (etiquetas.Count == 0)
            return;

        if (!esQr)
        {
            // Each distinct product is validated once for barcode use, and the first failure stops
            // generation with its reason.
            foreach (var producto in etiquetas.Distinct())
            {
                if (!CodigoEtiquetas.EsValidoParaBarras(CodigoEtiquetas.Contenido(producto, false, fuente), out var motivo))
                {
                    MostrarError(producto.Nombre + ": " + motivo);
                    return;
                }
            }
        }

        // Both buttons stay disabled while rendering so the dialog cannot be closed or restarted
        // midway.
        BotonGenerar.IsEnabled = BotonCancelar.IsEnabled = false;
        BotonGenerar.Content = "Generando…";
        try
        {
            var marca = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var carpeta = CodigoEtiquetas.CarpetaEtiquetas();
            string ruta;
            if (esPdf)
            {
                ruta = Path.Combine(carpeta, "etiquetas_" + marca + ".pdf");
                await Task.Run(() => CodigoEtiquetas.Pdf(etiquetas, esQr, fuente, ruta, escala));
                Compartir.Abrir(ruta);
            }
            else if (etiquetas.Count == 1)
            {
                ruta = Path.Combine(carpeta, $"etiqueta_{NombreArchivo(etiquetas[0].Nombre)}_{marca}.png");
                var bytes = await Task.Run(() => CodigoEtiquetas.EtiquetaPng(etiquetas[0], esQr, fuente, 620, escala));
                await File.WriteAllBytesAsync(ruta, bytes);
                Compartir.Abrir(ruta);
            }
            else
            {
                // Several PNGs go into a timestamped subfolder, named in order with two digits, so
                // the third label becomes 03_ followed by its name.
                var sub = Path.Combine(carpeta, "etiquetas_" + marca);
                Directory.CreateDirectory(sub);
                ruta = sub;
                await Task.Run(() =>
                {
                    for (var i = 0; i < etiquetas.Count; i++)
                    {
                        var png = CodigoEtiquetas.EtiquetaPng(etiquetas[i], esQr, fuente, 620, escala);
                        File.WriteAllBytes(Path.Combine(sub, $"{i + 1:D2}_{NombreArchivo(etiquetas[i].Nombre)}.png"), png);
                    }
                });
                Compartir.Abrir(sub);
            }
            // Assigned before DialogResult, which closes the window and lets Mostrar read the
            // path.
            RutaGenerada = ruta;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure the buttons come back and Refrescar(false) restores the button text that
            // was replaced during generation.
            BotonGenerar.IsEnabled = BotonCancelar.IsEnabled = true;
            Refrescar(false);
            MostrarError("No se pudieron generar las etiquetas: " + ex.Message);
        }
    }

    public string? RutaGenerada { get; private set; }

    private static string NombreArchivo(string nombre)
    {
        var invalidos = Path.GetInvalidFileNameChars();
        // Invalid filename characters and spaces become underscores, so "Café 1/2 kg" gives
        // "Café_1_2_kg", then the name is cut to 30 characters.
        var limpio = new string(nombre.Select(c => invalidos.Contains(c) || c == ' ' ? '_' : c).ToArray());
        return limpio.Length <= 30 ? limpio : limpio.Substring(0, 30);
    }

    /// <summary>
    /// Abre el generador con los productos dados: las etiquetas salen en bloque (PNG sueltos o un
    /// PDF). Devuelve la ruta generada o null si se cancela.
    /// </summary>
    public static string? Mostrar(IReadOnlyList<ProductoEtiqueta> productos)
    {
        // No products means no dialog and a null result.
        if (productos.Count == 0)
            return null;
        var dialogo = new GenerarCodigoWindow(productos) { Owner = Application.Current?.MainWindow };
        ModalOverlay.Abrir();
        try
        {
            // Any result other than true, such as cancel or closing the window, yields null.
            return dialogo.ShowDialog() == true ? dialogo.RutaGenerada : null;
        }
        finally
        {
            // The overlay is closed even if the dialog throws.
            ModalOverlay.Cerrar();
        }
    }
}

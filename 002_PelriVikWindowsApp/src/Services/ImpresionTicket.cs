using System.IO;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelriVik.Windows.App.Services;

/// <summary>Imprime el .png del ticket térmico a su tamaño físico.</summary>
public static class ImpresionTicket
{
    /// <summary>
    /// True only when the ticket image path can be derived and the file exists.
    /// </summary>
    public static bool Disponible(string? rutaPdf) =>
        rutaPdf is not null && DocumentosOrden.RutaImagen(rutaPdf) is { } img && File.Exists(img);

    /// <summary>
    /// Imprime la imagen del ticket (203 dpi) en la impresora elegida; si excede el ancho
    /// imprimible, se reduce solo lo justo para caber.
    /// </summary>
    /// <returns><c>false</c> si se cancela.</returns>
    public static bool Imprimir(string rutaPdf, string titulo)
    {
        BitmapImage imagen = ImagenHelper.ABitmapImage(
                File.ReadAllBytes(DocumentosOrden.RutaImagen(rutaPdf)))
            ?? throw new InvalidOperationException("No se pudo leer la imagen del ticket.");

        var dialogo = new PrintDialog();
        // Null or false both mean the user cancelled.
        if (dialogo.ShowDialog() != true)
        {
            return false;
        }

        // Pixels at 203 dpi are converted to WPF units of 1/96 inch. For example, 406 px becomes
        // 192 units, which is 2 inches.
        double anchoMm = imagen.PixelWidth * 96d / 203d;
        double altoMm = imagen.PixelHeight * 96d / 203d;

        dialogo.PrintTicket.PageMediaSize = new PageMediaSize(anchoMm, altoMm);
        dialogo.PrintTicket.PageOrientation = PageOrientation.Portrait;
        PageImageableArea? area = dialogo.PrintQueue.GetPrintCapabilities(dialogo.PrintTicket).PageImageableArea;

        // Si el driver admite menos ancho que la imagen, se encoge con su relación de
        // aspecto: reducir solo un lado desequilibraría el código de barras.
        double anchoPagina = area is null ? anchoMm : Math.Max(anchoMm, area.ExtentWidth);
        // Example: a 384-unit image on a 360-unit printable area gives a scale of 0.9375. A wider
        // area keeps it at 1, so the image is never enlarged.
        double escala = area is null ? 1 : Math.Min(1, area.ExtentWidth / anchoMm);

        var pagina = new FixedPage
        {
            Width = anchoPagina,
            Height = altoMm * escala,
            Background = Brushes.White,
        };
        var imagenPagina = new Image
        {
            Source = imagen,
            Width = anchoMm * escala,
            Height = altoMm * escala,
            Stretch = Stretch.Fill,
        };
        // Vecino más cercano: conserva nítidos los bordes del código de barras.
        RenderOptions.SetBitmapScalingMode(imagenPagina, BitmapScalingMode.NearestNeighbor);
        // Shifting by the imageable origin keeps the image inside the printable area instead of
        // behind the unprintable margin.
        FixedPage.SetLeft(imagenPagina, area?.OriginWidth ?? 0);
        FixedPage.SetTop(imagenPagina, 0);
        pagina.Children.Add(imagenPagina);

        var contenido = new PageContent();
        ((System.Windows.Markup.IAddChild)contenido).AddChild(pagina);

        var documento = new FixedDocument();
        // The paginator size must match the page, or the output would be laid out at its default
        // page size.
        documento.DocumentPaginator.PageSize = new System.Windows.Size(pagina.Width, pagina.Height);
        documento.Pages.Add(contenido);

        dialogo.PrintDocument(documento.DocumentPaginator, titulo);
        return true;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Views;

/// <summary>
/// Detalle de una orden. El código de aquí es lo que el view model no puede hacer solo: elegir
/// archivos de fotos, convertir el trazo de la firma en PNG y el «Guardar como» del documento.
/// </summary>
public partial class DispositivoDetalleView : UserControl
{
    public DispositivoDetalleView()
    {
        InitializeComponent();
    }

    private void AgregarFotos_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DispositivoDetalleViewModel vm) return;
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Agregar fotos a la orden",
            Multiselect = true,
            Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.webp;*.bmp"
        };
        if (dialogo.ShowDialog(Window.GetWindow(this)) == true)
            _ = vm.AgregarFotosAsync(dialogo.FileNames);
    }

    private void LimpiarFirma_Click(object sender, RoutedEventArgs e) => LienzoFirma.Strokes.Clear();

    // El lienzo (fondo blanco) se pinta tal cual a un PNG, que el view model sube como firma.
    private void GuardarFirma_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DispositivoDetalleViewModel vm || LienzoFirma.Strokes.Count == 0) return;
        var mapa = new RenderTargetBitmap((int)LienzoFirma.ActualWidth, (int)LienzoFirma.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        mapa.Render(LienzoFirma);
        var codificador = new PngBitmapEncoder();
        codificador.Frames.Add(BitmapFrame.Create(mapa));
        using var memoria = new MemoryStream();
        codificador.Save(memoria);
        LienzoFirma.Strokes.Clear();
        vm.GuardarFirma(memoria.ToArray());
    }

    private void GuardarDocumentoComo_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DispositivoDetalleViewModel vm && Window.GetWindow(this) is { } ventana)
            vm.GuardarDocumentoComo(ventana);
    }
}

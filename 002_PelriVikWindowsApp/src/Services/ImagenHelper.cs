/*
 * Decodes images with SkiaSharp, shrinks them so the longer side stays within a limit, and
 * re-encodes them as WebP or PNG. It also turns PNG bytes into frozen WPF bitmaps and builds QR
 * codes as PNG. For signatures, APngRecortado finds the inked area with CajaDeContenido, copies it
 * onto white, encodes a lossless PNG and hands that to APng for resizing. No state is shared, and
 * each method disposes its own Skia objects.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;
using SkiaSharp;

namespace PelriVik.Windows.App.Services;

/// <summary>Preparación de imágenes (SkiaSharp) y de códigos QR.</summary>
public static class ImagenHelper
{
    /// <summary>WebP comprimido (escala a <paramref name="maxLado"/>).</summary>
    public static byte[] ComprimirWebp(string rutaArchivo, int maxLado = 1600)
    {
        using var original = SKBitmap.Decode(rutaArchivo)
                             ?? throw new InvalidOperationException("No se pudo leer la imagen seleccionada.");

        // The scale is capped at 1, so images are only shrunk and never enlarged; for example,
        // 4000x3000 with maxLado 1600 gives 0.4, which yields 1600x1200.
        float escala = Math.Min(1f, (float)maxLado / Math.Max(original.Width, original.Height));
        // Math.Max(1, ...) keeps a very thin image from truncating to a zero-sized side.
        int ancho = Math.Max(1, (int)(original.Width * escala));
        int alto = Math.Max(1, (int)(original.Height * escala));

        // When no shrinking is needed, redimen stays null and the original bitmap is encoded as it
        // is.
        using var redimen = escala < 1f
            ? original.Resize(new SKImageInfo(ancho, alto), new SKSamplingOptions(SKCubicResampler.Mitchell))
            : null;
        using var imagen = SKImage.FromBitmap(redimen ?? original);
        using var data = imagen.Encode(SKEncodedImageFormat.Webp, 80);
        return data.ToArray();
    }

    /// <summary>
    /// Entrega la firma como PNG recortada al contenido y normalizada a <paramref name="maxLado"/>
    /// en el lado mayor.
    /// </summary>
    public static byte[]? APngRecortado(byte[]? bytes, int maxLado)
    {
        // Null or empty input returns null instead of throwing, unlike ComprimirWebp.
        if (bytes is not { Length: > 0 })
        {
            return null;
        }

        using SKBitmap? original = SKBitmap.Decode(bytes);
        if (original is null)
        {
            return null;
        }

        SKRectI caja = CajaDeContenido(original);
        using var recortada = new SKBitmap(caja.Width, caja.Height, isOpaque: false);
        using (var canvas = new SKCanvas(recortada))
        {
            // Clearing to white first makes transparent parts of the source come out white in the
            // crop.
            canvas.Clear(SKColors.White);
            using SKImage imagen = SKImage.FromBitmap(original);
            var origen = new SKRect(caja.Left, caja.Top, caja.Right, caja.Bottom);
            canvas.DrawImage(imagen, origen, new SKRect(0, 0, caja.Width, caja.Height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        using SKImage img = SKImage.FromBitmap(recortada);
        using SKData data = img.Encode(SKEncodedImageFormat.Png, 100);
        // APng decodes this crop again and applies the maxLado scaling.
        return APng(data.ToArray(), maxLado);
    }

    /// <summary>Caja (con 4 % de margen) del trazo de la firma.</summary>
    private static SKRectI CajaDeContenido(SKBitmap bmp)
    {
        // Bounds start inverted, so any stroke pixel tightens them; if no stroke is found, right
        // stays below left.
        int left = bmp.Width, top = bmp.Height, right = 0, bottom = 0;
        for (int y = 0; y < bmp.Height; y++)
        {
            for (int x = 0; x < bmp.Width; x++)
            {
                SKColor c = bmp.GetPixel(x, y);
                // A pixel counts as stroke when it is not nearly transparent (alpha above 10) and
                // its darkest channel is below 235, so near-white paper is ignored.
                bool trazo = c.Alpha > 10 && Math.Min(c.Red, Math.Min(c.Green, c.Blue)) < 235;
                if (!trazo)
                {
                    continue;
                }

                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }

        // An image with no stroke keeps its full size as the box.
        if (right < left || bottom < top)
        {
            return new SKRectI(0, 0, bmp.Width, bmp.Height);
        }

        // The margin is 4% of the larger extent, with a minimum of 2 px; a 500x120 stroke gets 20
        // px. The +1 below makes right and bottom exclusive, and all edges are clamped to the
        // bitmap.
        int margen = Math.Max(2, (int)(Math.Max(right - left, bottom - top) * 0.04));
        return new SKRectI(
            Math.Max(0, left - margen), Math.Max(0, top - margen),
            Math.Min(bmp.Width, right + margen + 1), Math.Min(bmp.Height, bottom + margen + 1));
    }

    /// <summary>
    /// PNG normalizada sobre fondo blanco opaco.
    /// </summary>
    /// <param name="maxLado">Si se indica, reescala a ese lado mayor; 0 lo deja tal cual.</param>
    /// <param name="escalaDeGrises">Deja la imagen en escala de grises.</param>
    public static byte[]? APng(byte[]? bytes, int maxLado = 0, bool escalaDeGrises = false)
    {
        if (bytes is not { Length: > 0 })
        {
            return null;
        }

        using var original = SKBitmap.Decode(bytes);
        if (original is null)
        {
            return null;
        }

        // A maxLado of 0 or less keeps the scale at 1.
        float escala = maxLado > 0 ? Math.Min(1f, (float)maxLado / Math.Max(original.Width, original.Height)) : 1f;
        int ancho = Math.Max(1, (int)(original.Width * escala));
        int alto = Math.Max(1, (int)(original.Height * escala));

        using var canvasBmp = new SKBitmap(ancho, alto, isOpaque: false);
        using (var canvas = new SKCanvas(canvasBmp))
        using (var paint = new SKPaint { IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            if (escalaDeGrises)
            {
                // Every colour row gets the same luminance weights and alpha is kept, so each
                // pixel becomes grey.
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    0.299f, 0.587f, 0.114f, 0, 0,
                    0.299f, 0.587f, 0.114f, 0, 0,
                    0.299f, 0.587f, 0.114f, 0, 0,
                    0, 0, 0, 1, 0,
                });
            }
            using var imagen = SKImage.FromBitmap(original);
            // Drawing the whole source into the ancho x alto rectangle performs the scaling, and
            // drawing over white flattens any transparency.
            canvas.DrawImage(imagen, new SKRect(0, 0, ancho, alto),
                new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        }

        using var img = SKImage.FromBitmap(canvasBmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Convierte los bytes de una imagen en un BitmapImage congelado.</summary>
    public static BitmapImage? ABitmapImage(byte[]? png)
    {
        // Only null is rejected; an empty array goes on to the decoder.
        if (png is null)
        {
            return null;
        }
        var bitmap = new BitmapImage();
        using var ms = new MemoryStream(png);
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so ms can be disposed when the method
        // returns; Freeze then lets the bitmap be used from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>QR (PNG) con el contenido dado.</summary>
    public static byte[] QrPng(string contenido, int pixelesPorModulo = 10)
    {
        using var generador = new QRCodeGenerator();
        using QRCodeData datos = generador.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.M);
        var qr = new PngByteQRCode(datos);
        // The output includes the quiet zone, and each module is pixelesPorModulo pixels wide.
        return qr.GetGraphic(pixelesPorModulo, drawQuietZones: true);
    }
}

// Stand-in de QuestPDF (ningún registro lo sirve aquí): escribe PDF sencillos con SkiaSharp.
// Aquí va el documento: páginas, encabezado y pie, paso de página y salida a PDF (SKDocument) o PNG.
using QuestPDF.Elementos;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Tipo de licencia; sin él no se genera ningún documento.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum ImageFormat { Png }

    public sealed class ImageGenerationSettings
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        /// <summary>Puntos por pulgada de la imagen (la página se mide en puntos de 1/72").</summary>
        public int RasterDpi { get; set; } = 144;
    }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> pagina);
    }
}

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        /// <summary>Registra una fuente TrueType; se pide luego por su nombre de familia.</summary>
        public static void RegisterFontFromStream(Stream datos) => Fuentes.Registrar(datos);
    }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public const string White = "#FFFFFF";
    }

    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize Letter => new(612, 792);
    }
}

namespace QuestPDF.Fluent
{
    public sealed class PageDescriptor
    {
        internal PageSize Tamano { get; private set; } = PageSizes.Letter;
        internal bool Continua { get; private set; }
        internal float Izq, Der, Arriba, Abajo;
        internal string? Color { get; private set; }
        internal TextStyle Estilo { get; private set; } = new();
        internal Contenedor Encabezado { get; } = new();
        internal Contenedor Contenido { get; } = new();
        internal Contenedor Pie { get; } = new();

        public void Size(PageSize tamano) => Tamano = tamano;
        public void Size(float ancho, float alto, Unit unidad) => Tamano = new(ancho, alto);

        /// <summary>Página de ancho fijo y tan alta como su contenido (rollo térmico).</summary>
        public void ContinuousSize(float ancho, Unit unidad) { Tamano = new(ancho, 0); Continua = true; }

        public void Margin(float v, Unit unidad = Unit.Point) => Izq = Der = Arriba = Abajo = v;
        public void MarginHorizontal(float v, Unit unidad = Unit.Point) => Izq = Der = v;
        public void MarginVertical(float v, Unit unidad = Unit.Point) => Arriba = Abajo = v;
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> estilo) => Estilo = estilo(new TextStyle());
        public IContainer Header() => Encabezado;
        public IContainer Content() => Contenido;
        public IContainer Footer() => Pie;

        /// <summary>Maqueta y devuelve las hojas: (ancho, alto, dibujo).</summary>
        internal IEnumerable<(float Ancho, float Alto, Action<SKCanvas> Dibujar)> Hojas()
        {
            var estilo = Estilo.Sobre(TextStyle.Base);
            float ancho = Tamano.Width - Izq - Der;
            var encabezado = Franja.Unir(Encabezado.Partir(ancho, estilo));
            var pie = Franja.Unir(Pie.Partir(ancho, estilo));
            var cuerpo = Contenido.Partir(ancho, estilo);

            // Reparte las franjas en páginas; al abrir una, repite la cabecera de la tabla que sigue.
            float util = Continua ? float.PositiveInfinity : Tamano.Height - Arriba - Abajo - encabezado.Alto - pie.Alto;
            var paginas = new List<List<(Franja Franja, float Y)>> { new() };
            float y = 0;
            foreach (var f in cuerpo)
            {
                if (y + f.Alto > util + 0.01f && paginas[^1].Count > 0)
                {
                    paginas.Add([]);
                    y = 0;
                    if (f.Encabezado is { } repetida) { paginas[^1].Add((repetida, 0)); y = repetida.Alto; }
                }
                paginas[^1].Add((f, y));
                y += f.Alto;
            }

            float alto = Continua ? Arriba + encabezado.Alto + y + pie.Alto + Abajo : Tamano.Height;
            for (int i = 0; i < paginas.Count; i++)
            {
                var pagina = paginas[i];
                int numero = i + 1;
                yield return (Tamano.Width, alto, canvas =>
                {
                    var l = new Lienzo(canvas, numero, paginas.Count);
                    l.Rect(0, 0, Tamano.Width, alto, Color ?? Colors.White);
                    encabezado.Dibujar(l, Izq, Arriba);
                    foreach (var (f, fy) in pagina) f.Dibujar(l, Izq, Arriba + encabezado.Alto + fy);
                    pie.Dibujar(l, Izq, alto - Abajo - pie.Alto);
                });
            }
        }
    }

    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _paginas = [];

        private Document() { }

        public static Document Create(Action<IDocumentContainer> contenido)
        {
            var documento = new Document();
            contenido(documento);
            return documento;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> pagina)
        {
            var p = new PageDescriptor();
            pagina(p);
            _paginas.Add(p);
        }

        private IEnumerable<(float Ancho, float Alto, Action<SKCanvas> Dibujar)> Hojas()
        {
            if (Settings.License is null)
                throw new InvalidOperationException("Falta fijar QuestPDF.Settings.License antes de generar el documento.");
            return _paginas.SelectMany(p => p.Hojas()).ToList();
        }

        public void GeneratePdf(string ruta)
        {
            var hojas = Hojas();
            using var archivo = File.Create(ruta);
            using var pdf = SKDocument.CreatePdf(archivo);
            foreach (var (ancho, alto, dibujar) in hojas)
            {
                dibujar(pdf.BeginPage(ancho, alto));
                pdf.EndPage();
            }
            pdf.Close();
        }

        /// <summary>Una imagen PNG por página.</summary>
        public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings ajustes)
        {
            float escala = ajustes.RasterDpi / 72f;
            return Hojas().Select(h =>
            {
                using var superficie = SKSurface.Create(new SKImageInfo(
                    Math.Max(1, (int)Math.Ceiling(h.Ancho * escala)), Math.Max(1, (int)Math.Ceiling(h.Alto * escala))));
                superficie.Canvas.Scale(escala);
                h.Dibujar(superficie.Canvas);
                using var imagen = superficie.Snapshot();
                using var datos = imagen.Encode(SKEncodedImageFormat.Png, 100);
                return datos.ToArray();
            }).ToList();
        }
    }
}

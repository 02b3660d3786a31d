// Stand-in de QuestPDF (ningún registro lo sirve aquí): escribe PDF sencillos con SkiaSharp.
// Aquí va la API con la que se arma el contenido: contenedores, columnas, renglones, tablas.
using QuestPDF.Elementos;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    /// <summary>Hueco donde se pone un elemento o una decoración que a su vez da otro hueco.</summary>
    public interface IContainer;

    public enum Unit { Point }
}

namespace QuestPDF.Fluent
{
    public sealed class ColumnDescriptor
    {
        internal Columna Columna { get; } = new();
        public IContainer Item() { var c = new Contenedor(); Columna.Items.Add(c); return c; }
        public void Spacing(float espacio) => Columna.Espacio = espacio;
    }

    public sealed class RowDescriptor
    {
        internal Fila Fila { get; } = new();
        private IContainer Item(Fila.Tipo tipo, float valor) { var c = new Contenedor(); Fila.Items.Add((tipo, valor, c)); return c; }
        public IContainer RelativeItem(float tamano = 1) => Item(Fila.Tipo.Relativo, tamano);
        public IContainer ConstantItem(float tamano) => Item(Fila.Tipo.Constante, tamano);
        public IContainer AutoItem() => Item(Fila.Tipo.Auto, 0);
        public void Spacing(float espacio) => Fila.Espacio = espacio;
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal Tabla Tabla { get; }
        internal TableColumnsDefinitionDescriptor(Tabla tabla) => Tabla = tabla;
        public void ConstantColumn(float ancho) => Tabla.Columnas.Add((true, ancho));
        public void RelativeColumn(float tamano = 1) => Tabla.Columnas.Add((false, tamano));
    }

    /// <summary>Celdas de la cabecera de la tabla.</summary>
    public sealed class TableCellDescriptor
    {
        private readonly List<Contenedor> _celdas;
        internal TableCellDescriptor(List<Contenedor> celdas) => _celdas = celdas;
        public IContainer Cell() { var c = new Contenedor(); _celdas.Add(c); return c; }
    }

    public sealed class TableDescriptor
    {
        internal Tabla Tabla { get; } = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> columnas) => columnas(new(Tabla));
        public void Header(Action<TableCellDescriptor> cabecera) => cabecera(new(Tabla.Cabecera));
        public IContainer Cell() => new TableCellDescriptor(Tabla.Celdas).Cell();
    }

    public sealed class ImageDescriptor
    {
        private readonly Imagen _imagen;
        internal ImageDescriptor(Imagen imagen) => _imagen = imagen;
        /// <summary>Escala la imagen para que quepa entera en el hueco, a lo ancho y a lo alto.</summary>
        public void FitArea() => _imagen.Ajustar = true;
    }

    public sealed class LineDescriptor
    {
        private readonly Linea _linea;
        internal LineDescriptor(Linea linea) => _linea = linea;
        public LineDescriptor LineColor(string color) { _linea.Color = color; return this; }
        public LineDescriptor LineDashPattern(float[] patron) { _linea.Guiones = patron; return this; }
    }

    public static class ContainerExtensions
    {
        private static T Poner<T>(IContainer c, T e) where T : Elemento => ((Contenedor)c).Poner(e);

        public static void Column(this IContainer c, Action<ColumnDescriptor> columna)
        { var d = new ColumnDescriptor(); Poner(c, d.Columna); columna(d); }

        public static void Row(this IContainer c, Action<RowDescriptor> fila)
        { var d = new RowDescriptor(); Poner(c, d.Fila); fila(d); }

        public static void Table(this IContainer c, Action<TableDescriptor> tabla)
        { var d = new TableDescriptor(); Poner(c, d.Tabla); tabla(d); }

        public static TextBlockDescriptor Text(this IContainer c, string? texto)
        {
            var bloque = Poner(c, new Texto());
            bloque.Tramos.Add(new Tramo { Texto = texto ?? "" });
            return new TextBlockDescriptor(bloque);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> texto) => texto(new TextDescriptor(Poner(c, new Texto())));

        public static ImageDescriptor Image(this IContainer c, byte[] datos) => new(Poner(c, new Imagen(datos)));
        public static ImageDescriptor Svg(this IContainer c, string svg) => new(Poner(c, new Imagen(svg)));
        public static LineDescriptor LineHorizontal(this IContainer c, float grosor) => new(Poner(c, new Linea(grosor)));

        public static void Element(this IContainer c, Action<IContainer> contenido) => contenido(c);
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> contenido) => contenido(c);

        public static IContainer Padding(this IContainer c, float v) => Poner(c, new Relleno(v, v, v, v));
        public static IContainer PaddingTop(this IContainer c, float v) => Poner(c, new Relleno(0, v, 0, 0));
        public static IContainer PaddingBottom(this IContainer c, float v) => Poner(c, new Relleno(0, 0, 0, v));
        public static IContainer PaddingLeft(this IContainer c, float v) => Poner(c, new Relleno(v, 0, 0, 0));
        public static IContainer PaddingRight(this IContainer c, float v) => Poner(c, new Relleno(0, 0, v, 0));
        public static IContainer PaddingVertical(this IContainer c, float v) => Poner(c, new Relleno(0, v, 0, v));
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Poner(c, new Relleno(v, 0, v, 0));

        public static IContainer AlignCenter(this IContainer c) => Poner(c, new Alineacion(0.5f, null));
        public static IContainer AlignRight(this IContainer c) => Poner(c, new Alineacion(1, null));
        public static IContainer AlignMiddle(this IContainer c) => Poner(c, new Alineacion(null, 0.5f));
        public static IContainer AlignBottom(this IContainer c) => Poner(c, new Alineacion(null, 1));

        public static IContainer Border(this IContainer c, float v, Unit unidad = Unit.Point) => Poner(c, new Borde(v, v, v, v));
        public static IContainer BorderLeft(this IContainer c, float v) => Poner(c, new Borde(v, 0, 0, 0));
        public static IContainer BorderBottom(this IContainer c, float v) => Poner(c, new Borde(0, 0, 0, v));

        /// <summary>Color del borde puesto justo antes.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        { if (c is Borde b) b.Color = color; return c; }

        public static IContainer Background(this IContainer c, string color) => Poner(c, new Fondo(color));
        public static IContainer Height(this IContainer c, float alto) => Poner(c, new Tamano(null, alto));
        public static IContainer Width(this IContainer c, float ancho) => Poner(c, new Tamano(ancho, null));

        public static IContainer CornerRadius(this IContainer c, float r) => Poner(c, new Redondeo(r, r, r, r));
        public static IContainer CornerRadiusTopLeft(this IContainer c, float r) => Poner(c, new Redondeo(r, 0, 0, 0));
        public static IContainer CornerRadiusBottomLeft(this IContainer c, float r) => Poner(c, new Redondeo(0, 0, 0, r));
    }
}

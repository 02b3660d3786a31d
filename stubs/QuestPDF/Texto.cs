// Stand-in de QuestPDF (ningún registro lo sirve aquí): escribe PDF sencillos con SkiaSharp.
// Aquí va el texto: estilos, fuentes, renglones partidos al ancho y sus descriptores.
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Elementos;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    /// <summary>Estilo de texto; lo que no se fija se toma del estilo de debajo (página, bloque).</summary>
    public sealed record TextStyle
    {
        internal string? Familia { get; init; }
        internal float? Tamano { get; init; }
        internal string? Color { get; init; }
        internal int? Peso { get; init; }
        internal bool? Tachado { get; init; }
        internal float? Espaciado { get; init; }
        internal float? Interlineado { get; init; }

        internal static TextStyle Base { get; } = new()
        { Familia = "Lato", Tamano = 12, Color = "#000000", Peso = 400, Tachado = false, Espaciado = 0, Interlineado = 1 };

        public TextStyle FontFamily(string familia) => this with { Familia = familia };
        public TextStyle FontSize(float tamano) => this with { Tamano = tamano };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Sobre(TextStyle debajo) => new()
        {
            Familia = Familia ?? debajo.Familia, Tamano = Tamano ?? debajo.Tamano, Color = Color ?? debajo.Color,
            Peso = Peso ?? debajo.Peso, Tachado = Tachado ?? debajo.Tachado, Espaciado = Espaciado ?? debajo.Espaciado,
            Interlineado = Interlineado ?? debajo.Interlineado,
        };
    }
}

namespace QuestPDF.Elementos
{
    /// <summary>Fuentes: las registradas por la aplicación primero, luego las del sistema.</summary>
    internal static class Fuentes
    {
        private static readonly List<SKTypeface> Registradas = [];
        private static readonly Dictionary<(string, int), SKTypeface> Cache = [];
        private static readonly Lock Cerrojo = new();

        public static void Registrar(Stream datos)
        {
            var tipo = SKTypeface.FromData(SKData.Create(datos));
            if (tipo is null) return;
            lock (Cerrojo) { Registradas.Add(tipo); Cache.Clear(); }
        }

        public static SKTypeface Tipo(string familia, int peso)
        {
            lock (Cerrojo)
            {
                if (Cache.TryGetValue((familia, peso), out var tipo)) return tipo;
                tipo = Registradas.Where(t => string.Equals(t.FamilyName, familia, StringComparison.OrdinalIgnoreCase))
                           .MinBy(t => Math.Abs(t.FontWeight - peso))
                       ?? SKFontManager.Default.MatchFamily(familia, new SKFontStyle(peso, 5, SKFontStyleSlant.Upright))
                       ?? SKFontManager.Default.MatchFamily(null, new SKFontStyle(peso, 5, SKFontStyleSlant.Upright))
                       ?? SKTypeface.Default;
                return Cache[(familia, peso)] = tipo;
            }
        }

        /// <summary>
        /// Dibuja (o, sin lienzo, solo mide) el texto desde (x, base) y devuelve su ancho. Los caracteres
        /// que la fuente no tiene se piden a otra fuente del sistema que sí los tenga.
        /// </summary>
        public static float Trazar(SKCanvas? canvas, string texto, TextStyle st, float x, float linea)
        {
            var tipo = Tipo(st.Familia!, st.Peso!.Value);
            float tamano = st.Tamano!.Value, espacio = st.Espaciado!.Value * tamano, inicio = x;
            using var pincel = canvas is null ? null : new SKPaint { Color = SKColor.Parse(st.Color!), IsAntialias = true };
            // Corridas de caracteres seguidos que salen de la misma fuente.
            var corridas = new List<(SKTypeface Tipo, string Texto)>();
            using var principal = new SKFont(tipo, tamano);
            foreach (var r in texto.EnumerateRunes())
            {
                if (Rune.IsControl(r)) continue;
                var propio = principal.ContainsGlyph(r.Value) ? tipo
                    : SKFontManager.Default.MatchCharacter(tipo.FamilyName, tipo.FontStyle, null, r.Value) ?? tipo;
                if (corridas.Count > 0 && corridas[^1].Tipo == propio) corridas[^1] = (propio, corridas[^1].Texto + r);
                else corridas.Add((propio, r.ToString()));
            }
            foreach (var (propio, corrida) in corridas)
            {
                using var fuente = new SKFont(propio, tamano);
                foreach (var trozo in espacio == 0 ? [corrida] : corrida.EnumerateRunes().Select(r => r.ToString()))
                {
                    canvas?.DrawText(trozo, x, linea, SKTextAlign.Left, fuente, pincel!);
                    x += fuente.MeasureText(trozo) + espacio;
                }
            }
            if (canvas != null && st.Tachado == true)
            {
                pincel!.StrokeWidth = tamano * 0.07f;
                canvas.DrawLine(inicio, linea - tamano * 0.3f, x, linea - tamano * 0.3f, pincel);
            }
            return x - inicio;
        }

        /// <summary>Ascenso y descenso de la fuente del estilo.</summary>
        public static (float Sube, float Baja) Metricas(TextStyle st)
        {
            using var fuente = new SKFont(Tipo(st.Familia!, st.Peso!.Value), st.Tamano!.Value);
            var m = fuente.Metrics;
            return (-m.Ascent, m.Descent);
        }
    }

    /// <summary>Un tramo de texto con su estilo; Pagina 1 = página en curso, 2 = total de páginas.</summary>
    internal sealed class Tramo
    {
        public string Texto { get; init; } = "";
        public int Pagina { get; init; }
        public TextStyle Estilo { get; set; } = new();
    }

    /// <summary>Bloque de texto: tramos partidos en renglones al ancho, uno por franja.</summary>
    internal sealed partial class Texto : Elemento
    {
        private sealed record Pieza(string Texto, TextStyle Estilo, int Pagina, float Ancho);

        public List<Tramo> Tramos { get; } = [];
        public TextStyle? Defecto { get; set; }
        public float Alineado { get; set; }
        public int? MaxLineas { get; set; }
        public string Elipsis { get; set; } = "…";

        [GeneratedRegex(@"\S+\s*|\s+")]
        private static partial Regex Palabras();

        private static Pieza Nueva(string texto, TextStyle st, int pagina = 0) =>
            new(texto, st, pagina, Fuentes.Trazar(null, texto, st, 0, 0));

        private static float AnchoRenglon(List<Pieza> r) =>
            r.Count == 0 ? 0 : r.Take(r.Count - 1).Sum(p => p.Ancho) + Fuentes.Trazar(null, r[^1].Texto.TrimEnd(), r[^1].Estilo, 0, 0);

        private List<List<Pieza>> Renglones(float ancho, TextStyle estilo)
        {
            var debajo = Defecto?.Sobre(estilo) ?? estilo;
            var renglones = new List<List<Pieza>> { new() };
            float x = 0;
            foreach (var tramo in Tramos)
            {
                var st = tramo.Estilo.Sobre(debajo);
                var piezas = tramo.Pagina != 0 ? [Nueva("00", st, tramo.Pagina)]
                    : tramo.Texto.Split('\n').SelectMany((s, i) =>
                        (i > 0 ? [new Pieza("\n", st, 0, 0)] : Enumerable.Empty<Pieza>())
                        .Concat(Palabras().Matches(s).Select(m => Nueva(m.Value, st)))).ToList();
                foreach (var pieza in piezas)
                {
                    if (pieza.Texto == "\n") { renglones.Add([]); x = 0; continue; }
                    float visible = Fuentes.Trazar(null, pieza.Texto.TrimEnd(), st, 0, 0);
                    if (x > 0 && x + visible > ancho)
                    {
                        renglones.Add([]); x = 0;
                        if (visible == 0) continue;
                    }
                    var resto = pieza;
                    // Una palabra más ancha que el renglón se corta por caracteres.
                    while (x == 0 && Fuentes.Trazar(null, resto.Texto.TrimEnd(), st, 0, 0) > ancho && resto.Texto.Length > 1)
                    {
                        int n = 1;
                        while (n < resto.Texto.Length && Fuentes.Trazar(null, resto.Texto[..(n + 1)], st, 0, 0) <= ancho) n++;
                        renglones[^1].Add(Nueva(resto.Texto[..n], st, resto.Pagina));
                        renglones.Add([]);
                        resto = Nueva(resto.Texto[n..], st, resto.Pagina);
                    }
                    renglones[^1].Add(resto); x += resto.Ancho;
                }
            }
            if (MaxLineas is { } max && renglones.Count > max)
            {
                renglones.RemoveRange(max, renglones.Count - max);
                var ultimo = renglones[^1];
                var st = ultimo.Count > 0 ? ultimo[^1].Estilo : Tramos.FirstOrDefault()?.Estilo.Sobre(debajo) ?? debajo;
                float puntos = Fuentes.Trazar(null, Elipsis, st, 0, 0);
                while (ultimo.Count > 0 && AnchoRenglon(ultimo) + puntos > ancho)
                {
                    var p = ultimo[^1];
                    ultimo.RemoveAt(ultimo.Count - 1);
                    if (p.Texto.Length > 1) ultimo.Add(Nueva(p.Texto[..^1].TrimEnd(), p.Estilo, p.Pagina));
                }
                ultimo.Add(Nueva(Elipsis, st));
            }
            return renglones;
        }

        public override List<Franja> Partir(float ancho, TextStyle estilo)
        {
            var vacio = Tramos.FirstOrDefault()?.Estilo.Sobre(Defecto?.Sobre(estilo) ?? estilo) ?? estilo;
            return Renglones(ancho, estilo).Select(r =>
            {
                var metricas = (r.Count > 0 ? r.Select(p => p.Estilo) : [vacio]).Select(Fuentes.Metricas).ToList();
                float sube = metricas.Max(m => m.Sube), baja = metricas.Max(m => m.Baja);
                float alto = (sube + baja) * (r.Count > 0 ? r.Max(p => p.Estilo.Interlineado!.Value) : 1);
                float dx = Math.Max(0, ancho - AnchoRenglon(r)) * Alineado;
                return new Franja(alto, (l, x, y) =>
                {
                    x += dx;
                    float linea = y + (alto - sube - baja) / 2 + sube;
                    foreach (var p in r)
                        x += Fuentes.Trazar(l.Canvas, p.Pagina switch { 1 => l.Pagina.ToString(), 2 => l.Total.ToString(), _ => p.Texto },
                            p.Estilo, x, linea);
                });
            }).ToList();
        }

        public override float Medir(float disponible, TextStyle estilo) =>
            Math.Min(disponible, Renglones(disponible, estilo).Max(AnchoRenglon));
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>Un tramo de texto; sus estilos se fijan con los métodos de <see cref="TextSpanExtensions"/>.</summary>
    public class TextSpanDescriptor
    {
        internal Tramo Tramo { get; }
        internal TextSpanDescriptor(Tramo tramo) => Tramo = tramo;
    }

    /// <summary>Bloque de un solo tramo (<c>contenedor.Text("...")</c>).</summary>
    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        private readonly Texto _bloque;
        internal TextBlockDescriptor(Texto bloque) : base(bloque.Tramos[0]) => _bloque = bloque;

        public TextBlockDescriptor AlignCenter() { _bloque.Alineado = 0.5f; return this; }

        public TextBlockDescriptor ClampLines(int lineas, string elipsis = "…")
        { _bloque.MaxLineas = lineas; _bloque.Elipsis = elipsis; return this; }
    }

    /// <summary>Bloque de varios tramos (<c>contenedor.Text(t => ...)</c>).</summary>
    public sealed class TextDescriptor
    {
        private readonly Texto _bloque;
        internal TextDescriptor(Texto bloque) => _bloque = bloque;

        private TextSpanDescriptor Agregar(Tramo tramo) { _bloque.Tramos.Add(tramo); return new(tramo); }

        public TextSpanDescriptor Span(string? texto) => Agregar(new Tramo { Texto = texto ?? "" });
        public TextSpanDescriptor CurrentPageNumber() => Agregar(new Tramo { Pagina = 1 });
        public TextSpanDescriptor TotalPages() => Agregar(new Tramo { Pagina = 2 });
        public void DefaultTextStyle(Func<TextStyle, TextStyle> estilo) => _bloque.Defecto = estilo(new TextStyle());
        public void AlignRight() => _bloque.Alineado = 1;
        public void ClampLines(int lineas, string elipsis = "…") { _bloque.MaxLineas = lineas; _bloque.Elipsis = elipsis; }
    }

    public static class TextSpanExtensions
    {
        private static T Con<T>(T d, Func<TextStyle, TextStyle> cambio) where T : TextSpanDescriptor
        { d.Tramo.Estilo = cambio(d.Tramo.Estilo); return d; }

        public static T FontSize<T>(this T d, float tamano) where T : TextSpanDescriptor => Con(d, s => s with { Tamano = tamano });
        public static T FontColor<T>(this T d, string color) where T : TextSpanDescriptor => Con(d, s => s with { Color = color });
        public static T Bold<T>(this T d) where T : TextSpanDescriptor => Con(d, s => s with { Peso = 700 });
        public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Con(d, s => s with { Peso = 600 });
        public static T Strikethrough<T>(this T d) where T : TextSpanDescriptor => Con(d, s => s with { Tachado = true });
        /// <summary>Espacio extra entre letras, en fracción del tamaño de la letra.</summary>
        public static T LetterSpacing<T>(this T d, float espacio) where T : TextSpanDescriptor => Con(d, s => s with { Espaciado = espacio });
        /// <summary>Alto del renglón, en múltiplos del alto natural de la fuente.</summary>
        public static T LineHeight<T>(this T d, float factor) where T : TextSpanDescriptor => Con(d, s => s with { Interlineado = factor });
    }
}

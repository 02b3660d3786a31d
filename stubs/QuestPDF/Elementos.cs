// Stand-in de QuestPDF (ningún registro lo sirve aquí): escribe PDF sencillos con SkiaSharp.
// Aquí va la maqueta: cada elemento se parte en franjas horizontales que se apilan de arriba abajo
// y pasan de página cuando ya no caben.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elementos;

/// <summary>Lo que se dibuja: el lienzo y la página en curso (para los números de página).</summary>
internal sealed class Lienzo(SKCanvas canvas, int pagina, int total)
{
    public SKCanvas Canvas { get; } = canvas;
    public int Pagina { get; } = pagina;
    public int Total { get; } = total;

    public void Rect(float x, float y, float ancho, float alto, string color)
    {
        using var p = new SKPaint { Color = SKColor.Parse(color), IsAntialias = true };
        Canvas.DrawRect(x, y, ancho, alto, p);
    }
}

/// <summary>
/// Una franja de alto fijo que se dibuja en (x, y). <paramref name="Encabezado"/> se repite antes de
/// ella cuando abre una página nueva (cabecera de tabla).
/// </summary>
internal sealed record Franja(float Alto, Action<Lienzo, float, float> Dibujar, Franja? Encabezado = null)
{
    public static Franja Vacia(float alto) => new(alto, (_, _, _) => { });

    /// <summary>Apila varias franjas en una sola, de al menos <paramref name="minimo"/> de alto.</summary>
    public static Franja Unir(IReadOnlyList<Franja> franjas, float minimo = 0)
    {
        float alto = franjas.Sum(f => f.Alto);
        if (franjas.Count == 1 && alto >= minimo) return franjas[0];
        return new(Math.Max(alto, minimo), (l, x, y) =>
        {
            foreach (var f in franjas) { f.Dibujar(l, x, y); y += f.Alto; }
        });
    }

    /// <summary>La misma franja corrida (dx, dy) y con <paramref name="extra"/> de alto añadido.</summary>
    public Franja Mover(float dx, float dy, float extra = 0) =>
        new(Alto + extra, (l, x, y) => Dibujar(l, x + dx, y + dy), Encabezado?.Mover(dx, 0));
}

internal abstract class Elemento
{
    /// <summary>Maqueta al ancho dado, en franjas que pueden caer en páginas distintas.</summary>
    public abstract List<Franja> Partir(float ancho, TextStyle estilo);

    /// <summary>Maqueta en una caja de ancho y alto dados (celda, renglón, alto fijo).</summary>
    public virtual Franja Caja(float ancho, float alto, TextStyle estilo) => Franja.Unir(Partir(ancho, estilo), alto);

    /// <summary>Ancho natural, sin pasar de <paramref name="disponible"/>.</summary>
    public virtual float Medir(float disponible, TextStyle estilo) => disponible;
}

/// <summary>Un hueco que recibe un solo elemento; las decoraciones derivan de él.</summary>
internal class Contenedor : Elemento, IContainer
{
    public Elemento? Hijo { get; private set; }

    public T Poner<T>(T elemento) where T : Elemento { Hijo = elemento; return elemento; }

    public override List<Franja> Partir(float ancho, TextStyle estilo) => Hijo?.Partir(ancho, estilo) ?? [];
    public override Franja Caja(float ancho, float alto, TextStyle estilo) => Hijo?.Caja(ancho, alto, estilo) ?? Franja.Vacia(alto);
    public override float Medir(float disponible, TextStyle estilo) => Hijo?.Medir(disponible, estilo) ?? 0;

    /// <summary>Aplica <paramref name="f"/> (franja, es la primera, es la última) a cada franja del hijo.</summary>
    protected List<Franja> Mapear(float ancho, TextStyle estilo, Func<Franja, bool, bool, Franja> f)
    {
        var franjas = Hijo?.Partir(ancho, estilo) ?? [];
        return franjas.Select((x, i) => f(x, i == 0, i == franjas.Count - 1)).ToList();
    }
}

internal sealed class Relleno(float izq, float arriba, float der, float abajo) : Contenedor
{
    public override List<Franja> Partir(float ancho, TextStyle estilo)
    {
        var franjas = base.Partir(ancho - izq - der, estilo);
        if (franjas.Count == 0) return arriba + abajo > 0 ? [Franja.Vacia(arriba + abajo)] : [];
        return franjas.Select((f, i) => f.Mover(izq, i == 0 ? arriba : 0,
            (i == 0 ? arriba : 0) + (i == franjas.Count - 1 ? abajo : 0))).ToList();
    }

    public override Franja Caja(float ancho, float alto, TextStyle estilo) =>
        base.Caja(ancho - izq - der, Math.Max(0, alto - arriba - abajo), estilo).Mover(izq, arriba, arriba + abajo);

    public override float Medir(float disponible, TextStyle estilo) => base.Medir(disponible - izq - der, estilo) + izq + der;
}

/// <summary>Ancho y/o alto fijos.</summary>
internal sealed class Tamano(float? ancho, float? alto) : Contenedor
{
    private float Ancho(float disponible) => ancho is { } a ? Math.Min(a, disponible) : disponible;

    public override List<Franja> Partir(float disponible, TextStyle estilo) =>
        alto is { } h ? [Fijar(base.Caja(Ancho(disponible), h, estilo), h)] : base.Partir(Ancho(disponible), estilo);

    public override Franja Caja(float disponible, float altoCaja, TextStyle estilo) =>
        alto is { } h ? Franja.Unir([Fijar(base.Caja(Ancho(disponible), h, estilo), h)], altoCaja)
                      : base.Caja(Ancho(disponible), altoCaja, estilo);

    public override float Medir(float disponible, TextStyle estilo) => ancho is { } a ? Math.Min(a, disponible) : base.Medir(disponible, estilo);

    private static Franja Fijar(Franja f, float h) => new(h, f.Dibujar);
}

/// <summary>Alineación horizontal (0, 0.5, 1) y/o vertical dentro del hueco.</summary>
internal sealed class Alineacion(float? horizontal, float? vertical) : Contenedor
{
    public override List<Franja> Partir(float ancho, TextStyle estilo)
    {
        if (horizontal is not { } h) return base.Partir(ancho, estilo);
        float w = base.Medir(ancho, estilo);
        return base.Partir(w, estilo).Select(f => f.Mover((ancho - w) * h, 0)).ToList();
    }

    public override Franja Caja(float ancho, float alto, TextStyle estilo)
    {
        float w = horizontal is null ? ancho : base.Medir(ancho, estilo);
        float dx = (ancho - w) * (horizontal ?? 0);
        if (vertical is not { } v) return base.Caja(w, alto, estilo).Mover(dx, 0);
        var f = Franja.Unir(base.Partir(w, estilo));
        // Lo que no cabe a su alto natural (p. ej. una imagen) se ajusta a la caja.
        if (f.Alto > alto) f = base.Caja(w, alto, estilo);
        float dy = Math.Max(0, alto - f.Alto) * v;
        return new(Math.Max(alto, f.Alto), (l, x, y) => f.Dibujar(l, x + dx, y + dy));
    }
}

internal sealed class Fondo(string color) : Contenedor
{
    public override List<Franja> Partir(float ancho, TextStyle estilo) => Mapear(ancho, estilo, (f, _, _) => Pintar(f, ancho));
    public override Franja Caja(float ancho, float alto, TextStyle estilo) => Pintar(base.Caja(ancho, alto, estilo), ancho);

    private Franja Pintar(Franja f, float ancho) =>
        new(f.Alto, (l, x, y) => { l.Rect(x, y, ancho, f.Alto, color); f.Dibujar(l, x, y); },
            f.Encabezado is null ? null : Pintar(f.Encabezado, ancho));
}

internal sealed class Borde(float izq, float arriba, float der, float abajo) : Contenedor
{
    public string Color { get; set; } = "#000000";

    public override List<Franja> Partir(float ancho, TextStyle estilo) => Mapear(ancho, estilo, (f, primera, ultima) => Trazar(f, ancho, primera, ultima));
    public override Franja Caja(float ancho, float alto, TextStyle estilo) => Trazar(base.Caja(ancho, alto, estilo), ancho, true, true);

    /// <summary>Cuando el contenido se parte entre páginas, arriba solo va en la primera y abajo en la última.</summary>
    private Franja Trazar(Franja f, float ancho, bool primera, bool ultima) =>
        new(f.Alto, (l, x, y) =>
        {
            f.Dibujar(l, x, y);
            if (izq > 0) l.Rect(x, y, izq, f.Alto, Color);
            if (der > 0) l.Rect(x + ancho - der, y, der, f.Alto, Color);
            if (primera && arriba > 0) l.Rect(x, y, ancho, arriba, Color);
            if (ultima && abajo > 0) l.Rect(x, y + f.Alto - abajo, ancho, abajo, Color);
        }, f.Encabezado is null ? null : Trazar(f.Encabezado, ancho, true, true));
}

/// <summary>Esquinas redondeadas: recorta el contenido (radios: arriba-izq, arriba-der, abajo-der, abajo-izq).</summary>
internal sealed class Redondeo(float ai, float ad, float bd, float bi) : Contenedor
{
    public override List<Franja> Partir(float ancho, TextStyle estilo) =>
        base.Partir(ancho, estilo) is { Count: > 0 } franjas ? [Recortar(Franja.Unir(franjas), ancho)] : [];
    public override Franja Caja(float ancho, float alto, TextStyle estilo) => Recortar(base.Caja(ancho, alto, estilo), ancho);

    private Franja Recortar(Franja f, float ancho) => new(f.Alto, (l, x, y) =>
    {
        using var rr = new SKRoundRect();
        rr.SetRectRadii(new SKRect(x, y, x + ancho, y + f.Alto), [new(ai, ai), new(ad, ad), new(bd, bd), new(bi, bi)]);
        l.Canvas.Save();
        l.Canvas.ClipRoundRect(rr, antialias: true);
        f.Dibujar(l, x, y);
        l.Canvas.Restore();
    });
}

internal sealed class Columna : Elemento
{
    public List<Contenedor> Items { get; } = [];
    public float Espacio { get; set; }

    public override List<Franja> Partir(float ancho, TextStyle estilo)
    {
        var franjas = new List<Franja>();
        foreach (var item in Items)
        {
            var propias = item.Partir(ancho, estilo);
            if (propias.Count == 0) continue;
            if (franjas.Count > 0 && Espacio > 0) franjas.Add(Franja.Vacia(Espacio));
            franjas.AddRange(propias);
        }
        return franjas;
    }

    public override float Medir(float disponible, TextStyle estilo) => Items.Count == 0 ? 0 : Items.Max(i => i.Medir(disponible, estilo));
}

/// <summary>Celdas lado a lado: constantes, automáticas (a su ancho natural) y relativas (el resto).</summary>
internal sealed class Fila : Elemento
{
    public enum Tipo { Constante, Auto, Relativo }
    public List<(Tipo Tipo, float Valor, Contenedor Celda)> Items { get; } = [];
    public float Espacio { get; set; }

    private float[] Anchos(float ancho, TextStyle estilo)
    {
        float ocupado = Espacio * Math.Max(0, Items.Count - 1) + Items.Where(i => i.Tipo == Tipo.Constante).Sum(i => i.Valor);
        var anchos = Items.Select(i => i.Tipo == Tipo.Constante ? i.Valor : 0).ToArray();
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Tipo == Tipo.Auto) ocupado += anchos[i] = Items[i].Celda.Medir(Math.Max(0, ancho - ocupado), estilo);
        float relativos = Items.Where(i => i.Tipo == Tipo.Relativo).Sum(i => i.Valor);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Tipo == Tipo.Relativo) anchos[i] = Math.Max(0, ancho - ocupado) * Items[i].Valor / relativos;
        return anchos;
    }

    public override List<Franja> Partir(float ancho, TextStyle estilo) => [Caja(ancho, 0, estilo)];

    public override Franja Caja(float ancho, float alto, TextStyle estilo) =>
        Lado(Items.Select(i => i.Celda).ToList(), Anchos(ancho, estilo), Espacio, alto, estilo);

    public override float Medir(float disponible, TextStyle estilo) =>
        Items.Any(i => i.Tipo == Tipo.Relativo) ? disponible : Math.Min(disponible, Anchos(disponible, estilo).Sum() + Espacio * Math.Max(0, Items.Count - 1));

    /// <summary>Pone celdas lado a lado, todas al alto de la más alta (o <paramref name="alto"/>, si es mayor).</summary>
    public static Franja Lado(List<Contenedor> celdas, float[] anchos, float espacio, float alto, TextStyle estilo)
    {
        for (int i = 0; i < celdas.Count; i++)
            alto = Math.Max(alto, Franja.Unir(celdas[i].Partir(anchos[i], estilo)).Alto);
        var cajas = celdas.Select((c, i) => c.Caja(anchos[i], alto, estilo)).ToList();
        return new(alto, (l, x, y) =>
        {
            for (int i = 0; i < cajas.Count; i++) { cajas[i].Dibujar(l, x, y); x += anchos[i] + espacio; }
        });
    }
}

/// <summary>Tabla: las celdas llenan los renglones en orden; la cabecera se repite en cada página.</summary>
internal sealed class Tabla : Elemento
{
    public List<(bool Constante, float Valor)> Columnas { get; } = [];
    public List<Contenedor> Cabecera { get; } = [];
    public List<Contenedor> Celdas { get; } = [];

    public override List<Franja> Partir(float ancho, TextStyle estilo)
    {
        if (Columnas.Count == 0) return [];
        float libre = Math.Max(0, ancho - Columnas.Where(c => c.Constante).Sum(c => c.Valor));
        float relativos = Columnas.Where(c => !c.Constante).Sum(c => c.Valor);
        var anchos = Columnas.Select(c => c.Constante ? c.Valor : libre * c.Valor / relativos).ToArray();
        List<Franja> Renglones(List<Contenedor> celdas) =>
            celdas.Chunk(anchos.Length).Select(r => Fila.Lado(r.ToList(), anchos, 0, 0, estilo)).ToList();
        var cabecera = Cabecera.Count > 0 ? Franja.Unir(Renglones(Cabecera)) : null;
        var franjas = Renglones(Celdas).Select(f => f with { Encabezado = cabecera }).ToList();
        if (cabecera != null) franjas.Insert(0, cabecera);
        return franjas;
    }
}

internal sealed class Linea(float grosor) : Elemento
{
    public string Color { get; set; } = "#000000";
    public float[]? Guiones { get; set; }

    public override List<Franja> Partir(float ancho, TextStyle estilo) => [new(grosor, (l, x, y) =>
    {
        using var p = new SKPaint { Color = SKColor.Parse(Color), StrokeWidth = grosor, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var efecto = Guiones is { Length: > 1 } g ? SKPathEffect.CreateDash(g, 0) : null;
        p.PathEffect = efecto;
        l.Canvas.DrawLine(x, y + grosor / 2, x + ancho, y + grosor / 2, p);
    })];
}

/// <summary>Imagen (PNG/JPEG) o dibujo SVG, escalado al ancho; con FitArea, también al alto de su caja.</summary>
internal sealed class Imagen : Elemento
{
    private readonly SKImage? _mapa;
    private readonly SKPicture? _dibujo;
    private readonly Svg.Skia.SKSvg? _svg; // dueño de _dibujo
    public bool Ajustar { get; set; }

    public Imagen(byte[] datos) => _mapa = SKImage.FromEncodedData(datos);

    public Imagen(string svg)
    {
        _svg = new Svg.Skia.SKSvg();
        _dibujo = _svg.FromSvg(svg);
    }

    private SKSize Natural => _mapa is { } m ? new(m.Width, m.Height) : _dibujo is { } d ? d.CullRect.Size : SKSize.Empty;

    public override List<Franja> Partir(float ancho, TextStyle estilo)
    {
        var n = Natural;
        return n.Width <= 0 ? [] : [Caja(ancho, ancho * n.Height / n.Width, estilo)];
    }

    /// <summary>Se escala sin deformar y se centra en la caja.</summary>
    public override Franja Caja(float ancho, float alto, TextStyle estilo)
    {
        var n = Natural;
        if (n.Width <= 0 || n.Height <= 0) return Franja.Vacia(alto);
        float escala = Ajustar ? Math.Min(ancho / n.Width, alto / n.Height) : ancho / n.Width;
        float w = n.Width * escala, h = n.Height * escala;
        return new(Math.Max(alto, h), (l, x, y) =>
        {
            var destino = SKRect.Create(x + (ancho - w) / 2, y + Math.Max(0, alto - h) / 2, w, h);
            if (_mapa != null) l.Canvas.DrawImage(_mapa, destino, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            else if (_dibujo != null)
            {
                l.Canvas.Save();
                l.Canvas.Translate(destino.Left - _dibujo.CullRect.Left * escala, destino.Top - _dibujo.CullRect.Top * escala);
                l.Canvas.Scale(escala);
                l.Canvas.DrawPicture(_dibujo);
                l.Canvas.Restore();
            }
        });
    }
}

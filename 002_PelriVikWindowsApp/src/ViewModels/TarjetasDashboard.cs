/*
 * Turns raw numbers and domain records into display-ready dashboard cards: KPI tiles with a
 * day-over-day change, top products with a week-over-week change, workshop status counters, device
 * summaries and recent clients. Each `Crear` factory computes the text, percentage deltas and
 * colors once, when the card is created. Computed brush properties build tinted, frozen brushes
 * from a base `SolidColorBrush` each time they are read, so the tone and color inputs must be
 * solid brushes. `ProductoTop` keeps a static counter shared by all its instances to rotate
 * thumbnail colors.
 */
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.Converters;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>KPI principal con tendencia y serie de los últimos 7 días.</summary>
public sealed class KpiTendencia
{
    public required string Titulo { get; init; }
    public required string Glyph { get; init; }
    public required string Valor { get; init; }
    public required string Delta { get; init; }
    public required IReadOnlyList<double> Serie { get; init; }
    public required Brush Tono { get; init; }
    public required string Permiso { get; init; }
    public required ICommand Comando { get; init; }

    /// <summary>
    /// Builds a new translucent copy of `Tono` on every read, with alpha 38 out of 255.
    /// </summary>
    public Brush TonoSuave => Suave(Tono, 38);

    public Brush Resplandor
    {
        get
        {
            // The cast requires `Tono` to be a `SolidColorBrush`; any other brush type throws
            // `InvalidCastException`.
            var c = ((SolidColorBrush)Tono).Color;
            // The gradient fades from fully transparent to alpha 46 of the same color, and the
            // 90-degree angle makes it run top to bottom.
            var brocha = new LinearGradientBrush(
                Color.FromArgb(0, c.R, c.G, c.B),
                Color.FromArgb(46, c.R, c.G, c.B),
                90d);
            // Freezing makes the brush immutable, which lets WPF share it and skip change
            // tracking.
            brocha.Freeze();
            return brocha;
        }
    }

    /// <summary>
    /// Keeps the RGB channels of `tono` and replaces only the alpha; `ProductoTop` also uses this
    /// helper.
    /// </summary>
    internal static Brush Suave(Brush tono, byte alfa)
    {
        var c = ((SolidColorBrush)tono).Color;
        var brocha = new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
        brocha.Freeze();
        return brocha;
    }

    /// <summary>
    /// Today is the last element of `serie7` and yesterday the one before it; a missing entry
    /// counts as zero, so an empty series gives "Sin cambio" in gray.
    /// </summary>
    public static KpiTendencia Crear(string titulo, string glyph, double[] serie7, bool esMoneda, string permiso, ICommand comando)
    {
        double hoy = serie7.Length != 0 ? serie7[^1] : 0d;
        double ayer = serie7.Length > 1 ? serie7[^2] : 0d;
        string delta;
        Brush tono;
        string deltaGlyph;
        // With yesterday at zero no percentage can be computed, so the label and color depend only
        // on the sign of today.
        if (ayer == 0d)
        {
            delta = hoy == 0d ? "Sin cambio" : "Nuevo";
            tono = hoy == 0d ? Gris : hoy > 0d ? Verde : Rojo;
            deltaGlyph = hoy == 0d ? "" : hoy > 0d ? "\uE70E" : "\uE70D";
        }
        else
        {
            // Dividing by the absolute value keeps the sign meaningful when yesterday was
            // negative: ayer -100, hoy -50 gives +0.5 and "+50%". With hoy 120 and ayer 100,
            // cambio is 0.2, shown as "+20%" in green.
            double cambio = (hoy - ayer) / Math.Abs(ayer);
            // Only the plus sign is added by hand, because negative values already carry a minus
            // from the formatting; `Replace` strips any spaces from the formatted percentage.
            delta = (cambio >= 0d ? "+" : "") + cambio.ToString("P0", CultureInfo.GetCultureInfo("es-MX")).Replace(" ", "");
            tono = cambio >= 0d ? Verde : Rojo;
            deltaGlyph = cambio >= 0d ? "\uE70E" : "\uE70D";
        }
        // The footer sums the whole series, not just the last two days.
        double total = serie7.Sum();
        return new KpiTendencia
        {
            Titulo = titulo,
            Glyph = glyph,
            Valor = esMoneda ? MonedaMxConverter.Formatear(hoy) : hoy.ToString("0"),
            Delta = delta,
            DeltaGlyph = deltaGlyph,
            Serie = serie7,
            Tono = tono,
            Permiso = permiso,
            Comando = comando,
            Pie = "7 días: " + (esMoneda ? GraficaArea.MonedaCorta(total) : total.ToString("0")),
        };
    }

    public string Pie { get; init; } = string.Empty;

    public string DeltaGlyph { get; init; } = string.Empty;

    private static readonly SolidColorBrush Verde = DashboardViewModel.Brocha("#22C55E");
    private static readonly SolidColorBrush Rojo = DashboardViewModel.Brocha("#EF4444");
    private static readonly SolidColorBrush Gris = DashboardViewModel.Brocha("#94A3B8");
}

/// <summary>Producto más vendido con miniatura propia e insignia.</summary>
public sealed class ProductoTop
{
    /// <summary>
    /// Each `Crear` call advances this counter, so products cycle through `Paleta` in creation
    /// order, across all dashboards.
    /// </summary>
    private static int _siguiente;

    public required string Nombre { get; init; }
    public required string Detalle { get; init; }
    public required string Ingresos { get; init; }
    public required string Delta { get; init; }
    public required bool Positiva { get; init; }
    public required IReadOnlyList<double> Serie { get; init; }
    public required string Inicial { get; init; }
    public required Brush ColorInicial { get; init; }

    public Brush Tono => DashboardViewModel.Brocha(Positiva ? "#22C55E" : "#EF4444");

    public Brush ColorInicialSuave => KpiTendencia.Suave(ColorInicial, 40);

    public static ProductoTop Crear(string nombre, string categoria, double ingresos, int unidades, double[] serie14)
    {
        // The first 7 entries count as the previous week and everything after them as the recent
        // week. For example, previos 200 and recientes 250 gives 0.25, shown as "+25%".
        double recientes = serie14.Skip(7).Sum();
        double previos = serie14.Take(7).Sum();
        // With no previous sales, any recent sales set cambio to 1 and the label to "Nuevo"; with
        // both weeks at zero, the label is "—" and `Positiva` stays true.
        double cambio = previos > 0d ? (recientes - previos) / previos : recientes > 0d ? 1 : 0;
        // The category becomes sentence case with a separator, so "ACCESORIOS" becomes "Accesorios
        // · "; a one-letter category also works, because `[1..]` then yields an empty string.
        string prefijo = !string.IsNullOrWhiteSpace(categoria)
            ? char.ToUpper(categoria[0]) + categoria[1..].ToLower() + " · "
            : "";
        return new ProductoTop
        {
            Nombre = nombre,
            Detalle = $"{prefijo}{unidades} vendido{(unidades == 1 ? "" : "s")}",
            Ingresos = MonedaMxConverter.Formatear(ingresos),
            Delta = previos > 0d
                ? (cambio >= 0d ? "+" : "") + cambio.ToString("P0", CultureInfo.GetCultureInfo("es-MX")).Replace(" ", "")
                : recientes > 0d ? "Nuevo" : "—",
            Positiva = cambio >= 0d,
            Serie = serie14,
            Inicial = nombre.Length > 0 ? char.ToUpper(nombre[0]).ToString() : "?",
            ColorInicial = DashboardViewModel.Brocha(Paleta[_siguiente++ % Paleta.Length]),
        };
    }

    private static readonly string[] Paleta =
    [
        "#3B82F6", "#F5B82E", "#22C55E", "#8B5CF6", "#EC4899",
    ];
}

/// <summary>Segmento de la leyenda de una gráfica.</summary>
public sealed record LeyendaSegmento(string Nombre, string Valor, string Porcentaje, Brush Color);

/// <summary>Estado del taller con su cantidad y proporción.</summary>
public sealed class EstadoTaller
{
    /// <summary>
    /// `color` is a hex string converted to a brush; `ColorSuave` is the same color at alpha 40,
    /// frozen like the other derived brushes.
    /// </summary>
    public EstadoTaller(string titulo, string detalle, string glyph, int cantidad, double proporcion, string color, string filtro, ICommand comando)
    {
        Titulo = titulo;
        Detalle = detalle;
        Glyph = glyph;
        Cantidad = cantidad;
        Proporcion = proporcion;
        Color = DashboardViewModel.Brocha(color);
        var c = ((SolidColorBrush)Color).Color;
        var suave = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, c.R, c.G, c.B));
        suave.Freeze();
        ColorSuave = suave;
        Filtro = filtro;
        Comando = comando;
    }

    public string Titulo { get; }
    public string Detalle { get; }
    public string Glyph { get; }
    public int Cantidad { get; }
    public double Proporcion { get; }
    public Brush Color { get; }
    public Brush ColorSuave { get; }
    public string Filtro { get; }
    public ICommand Comando { get; }
}

/// <summary>Resumen de un dispositivo del taller con su cliente.</summary>
public sealed class DispositivoResumen
{
    public DispositivoResumen(Dispositivo dispositivo, string clienteNombre)
    {
        Dispositivo = dispositivo;
        ClienteNombre = clienteNombre;
    }

    public Dispositivo Dispositivo { get; }
    public string ClienteNombre { get; }

    /// <summary>
    /// Maps status codes to display labels; an unknown code is shown exactly as stored.
    /// </summary>
    public string EstadoEtiqueta => Dispositivo.Estado switch
    {
        "RECIBIDO" => "Recibido",
        "DIAGNOSTICO" => "Diagnóstico",
        "REPARANDO" => "En reparación",
        "TERMINADO" => "Listo",
        "ENTREGADO" => "Entregado",
        "SIN_REPARACION" => "Sin reparación",
        _ => Dispositivo.Estado,
    };

    /// <summary>
    /// Any type not listed falls back to the default glyph.
    /// </summary>
    public string Glyph => Dispositivo.Tipo switch
    {
        "TABLET" => "\uE70A",
        "LAPTOP" => "\uE7F8",
        "PC" => "\uE977",
        "CONSOLA" => "\uE7FC",
        "TV" => "\uE7F4",
        "SMARTWATCH" => "\uE916",
        "DRONE" => "\uE709",
        "AUDIFONOS" => "\uE7F6",
        "BOCINA" => "\uE7F5",
        "OTRO" => "\uE90F",
        _ => "\uE8EA",
    };

    /// <summary>
    /// `Trim` drops the stray space when the brand or the model is empty.
    /// </summary>
    public string Titulo => (Dispositivo.Marca + " " + Dispositivo.Modelo).Trim();

    public string MontoTexto => MonedaMxConverter.Formatear(Dispositivo.CostoReparacion);

    /// <summary>
    /// Clamped at zero so an advance larger than the repair cost never shows a negative balance.
    /// </summary>
    public double Saldo => Math.Max(0d, Dispositivo.CostoReparacion - Dispositivo.Anticipo);

    public string SaldoTexto => MonedaMxConverter.Formatear(Saldo);

    public string NumeroOrden =>
        !string.IsNullOrWhiteSpace(Dispositivo.NumeroOrden) ? "#" + Dispositivo.NumeroOrden : string.Empty;

    public string FechaRelativa
    {
        get
        {
            // Falls back to the intake date when there is no last-update date.
            var texto = string.IsNullOrWhiteSpace(Dispositivo.FechaUltimaActualizacion)
                ? Dispositivo.FechaIngreso
                : Dispositivo.FechaUltimaActualizacion;
            // A text without an offset is read as UTC; text that cannot be parsed yields an empty
            // label.
            if (!DateTime.TryParse(texto, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fecha))
                return string.Empty;

            // For example, 90 minutes gives "hace 1 h", 30 hours gives "ayer" and 3.5 days gives
            // "hace 3 días". From seven days on, the label is the local day and abbreviated month,
            // and a future timestamp gives a negative span, which reads "justo ahora".
            var hace = DateTime.UtcNow - fecha;
            if (hace.TotalMinutes < 1d) return "justo ahora";
            if (hace.TotalMinutes < 60d) return $"hace {(int)hace.TotalMinutes} min";
            if (hace.TotalHours < 24d) return $"hace {(int)hace.TotalHours} h";
            if (hace.TotalDays < 2d) return "ayer";
            if (hace.TotalDays < 7d) return $"hace {(int)hace.TotalDays} días";
            return fecha.ToLocalTime().ToString("d MMM", new CultureInfo("es-MX"));
        }
    }
}

/// <summary>KPI principal del Dashboard.</summary>
public sealed record KpiPrincipal(
    string Titulo,
    string Glyph,
    string Valor,
    string Delta,
    bool? DeltaPositivo,
    IReadOnlyList<double> Serie,
    string Pie,
    TipoEstado Tipo,
    ICommand Comando,
    string Permiso);

/// <summary>Cliente con actividad reciente (foto-inicial + actividad).</summary>
public sealed record ClienteReciente(string Nombre, string Detalle, string Fecha, Brush Color)
{
    public string Inicial
    {
        get
        {
            // Trimming first keeps leading spaces from becoming the initial; an empty or all-blank
            // name gives "?".
            var nombre = Nombre.Trim();
            if (nombre is not { Length: > 0 }) return "?";
            return char.ToUpper(nombre[0]).ToString();
        }
    }
}

/*
 * Records hold readings taken from the tablet, and each reading is nullable for when it could not
 * be read. InfoDispositivo.ComoLista turns them into Dato rows of a name and formatted text. Some
 * rows join related fields, such as Android with its SDK, charge state with its source, and free
 * with total storage. A Dato with a blank value shows "No disponible".
 */
namespace PelriVik.Diagnostico.Modelos;

/// <summary>Un dato con un nombre y un valor, ya presentable.</summary>
public sealed record Dato(string Nombre, string Valor)
{
    /// <summary>
    /// Null, empty and whitespace-only values all get the placeholder, so rows from missing
    /// readings still render.
    /// </summary>
    public string Mostrar => string.IsNullOrWhiteSpace(Valor) ? "No disponible" : Valor;
    public bool Disponible => !string.IsNullOrWhiteSpace(Valor);
}

/// <param name="Porcentaje">0–100, o null si no se pudo leer.</param>
/// <param name="TemperaturaC">En °C.</param>
/// <param name="VoltajeV">En volts.</param>
public sealed record InfoBateria(int? Porcentaje, double? TemperaturaC,
    double? VoltajeV, string? Salud, string? Estado, string? Fuente);

/// <summary>Información obtenida desde la propia tablet.</summary>
public sealed record InfoDispositivo(
    string? Fabricante, string? Modelo, string? Android, string? Sdk,
    string? Build, string? ParcheSeguridad, InfoBateria? Bateria,
    long? AlmacenamientoTotalKb, long? AlmacenamientoLibreKb,
    long? RamTotalKb, long? RamDisponibleKb,
    string? Cpu, int? Nucleos, string? Abi,
    string? Pantalla, string? Densidad,
    TimeSpan? TiempoEncendido)
{
    /// <summary>Aplana la información a una lista de filas presentables.</summary>
    public IReadOnlyList<Dato> ComoLista()
    {
        // Divides by 1024 twice and keeps one decimal, so 3145728 kB gives "3.0 GB" (the separator
        // follows the current culture); null stays null so callers can put "?" in its place.
        string? Gb(long? kb) => kb is null ? null : $"{kb / 1024.0 / 1024.0:0.0} GB";

        // Every one of the 16 rows is added even when its value is null, so the order never
        // changes. A known total with an unknown free amount prints "?". Uptime of one day or more
        // drops minutes, so 1 day 5 h 30 min gives "1 d 5 h", while 2 h 45 min gives "2 h 45 min".
        var d = new List<Dato>
        {
            new("Fabricante", Fabricante),
            new("Modelo", Modelo),
            new("Android", Android is null ? null : Sdk is null ? Android : $"{Android} (SDK {Sdk})"),
            new("Compilación", Build),
            new("Parche de seguridad", ParcheSeguridad),
            new("Batería", Bateria?.Porcentaje is { } p ? $"{p} %" : null),
            new("Temperatura de batería", Bateria?.TemperaturaC is { } t ? $"{t:0.0} °C" : null),
            new("Voltaje de batería", Bateria?.VoltajeV is { } v ? $"{v:0.000} V" : null),
            new("Salud de batería", Bateria?.Salud),
            new("Carga", Bateria?.Estado is null ? null : Bateria.Fuente is null ? Bateria.Estado : $"{Bateria.Estado} ({Bateria.Fuente})"),
            new("Almacenamiento", AlmacenamientoTotalKb is null ? null : $"{Gb(AlmacenamientoLibreKb) ?? "?"} libres de {Gb(AlmacenamientoTotalKb)}"),
            new("RAM", RamTotalKb is null ? null : $"{Gb(RamDisponibleKb) ?? "?"} disponibles de {Gb(RamTotalKb)}"),
            new("CPU", Cpu is null ? null : Nucleos is { } n ? $"{Cpu} · {n} núcleos" : Cpu),
            new("Arquitectura", Abi),
            new("Pantalla", Pantalla is null ? null : Densidad is null ? Pantalla : $"{Pantalla} · {Densidad} dpi"),
            new("Encendido desde hace", TiempoEncendido is { } u
                ? (u.TotalDays >= 1 ? $"{(int)u.TotalDays} d {u.Hours} h" : $"{u.Hours} h {u.Minutes} min")
                : null),
        };
        return d;
    }
}

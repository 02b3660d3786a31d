using System.Text.Json;

namespace PelriVik.Core;

/// <summary>
/// Código PelriVik interno para productos sin código del fabricante. El consecutivo
/// es por tipo (REF o ACC) y se guarda en disco para mantenerlo entre reinicios.
/// </summary>
public sealed class CodigoPelrivikGenerator
{
    public const string Refaccion = "REF";
    public const string Accesorio = "ACC";

    private readonly string _rutaArchivo;

    public CodigoPelrivikGenerator()
    {
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelriVikLC");
        Directory.CreateDirectory(carpeta);
        _rutaArchivo = Path.Combine(carpeta, "codigo_pelrivik_generator.json");
    }

    /// <summary>
    /// Each call reads the file, increments the counter for this type and writes it back before
    /// returning. A code is therefore not handed out again after a restart, unless the file is
    /// lost.
    /// </summary>
    public string Generar(string tipo)
    {
        var estado = Leer();
        // The type is used as given as the dictionary key. A type never seen before starts at 1.
        var siguiente = estado.Contadores.GetValueOrDefault(tipo, 0) + 1;
        estado.Contadores[tipo] = siguiente;
        Guardar(estado);
        // D6 pads to six digits. For example, 7 becomes FX-REF-000007, and values above 999999
        // simply grow longer.
        return $"FX-{tipo}-{siguiente:D6}";
    }

    private Estado Leer()
    {
        if (!File.Exists(_rutaArchivo))
        {
            return new Estado();
        }

        try
        {
            return JsonSerializer.Deserialize<Estado>(File.ReadAllText(_rutaArchivo)) ?? new Estado();
        }
        catch
        {
            // Si el archivo se corrompió, arranca de cero antes que reventar la venta.
            return new Estado();
        }
    }

    private void Guardar(Estado estado) =>
        File.WriteAllText(_rutaArchivo, JsonSerializer.Serialize(estado));

    private sealed class Estado
    {
        public Dictionary<string, int> Contadores { get; set; } = new();
    }
}

/*
 * Tracks which accessories have printed labels by keeping a key-to-signature map in memory and
 * saving it as JSON in the user's application data folder. The map is loaded on first use and then
 * kept in memory. Every read and write happens under one lock, and Marcar and Desmarcar raise
 * Cambiaron after releasing it.
 */
using System.Text.Json;
using PelriVik.Core.Models;

namespace PelriVik.Windows.App.Services;

public static class EtiquetasImpresas
{
    public static event EventHandler? Cambiaron;

    private sealed record Registro(string Firma, DateTime Fecha);
    private static readonly object Candado = new();
    private static Dictionary<string, Registro>? _cache;

    private static string Archivo
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelriVikLC");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "etiquetas_impresas.json");
        }
    }

    /// <summary>
    /// The key uses SyncId when present and otherwise falls back to the local Id, so Id 7 gives
    /// "ACCESORIO:id:7".
    /// </summary>
    private static string Clave(Accesorio a) => "ACCESORIO:" + (string.IsNullOrWhiteSpace(a.SyncId) ? "id:" + a.Id : a.SyncId);
    /// <summary>
    /// The signature joins Id, CodigoPelrivik and CodigoBarras, so changing any of them makes
    /// EstaImpresa return false until the item is marked again.
    /// </summary>
    private static string Firma(Accesorio a) => $"{a.Id}|{a.CodigoPelrivik}|{a.CodigoBarras}";

    private static Dictionary<string, Registro> Datos()
    {
        if (_cache != null) return _cache;
        // A missing, unreadable or malformed file yields an empty map, so every accessory then
        // counts as unprinted.
        try
        {
            _cache = File.Exists(Archivo)
                ? JsonSerializer.Deserialize<Dictionary<string, Registro>>(File.ReadAllText(Archivo)) ?? new()
                : new();
        }
        catch { _cache = new(); }
        return _cache;
    }

    public static bool EstaImpresa(Accesorio a)
    {
        lock (Candado)
            return Datos().TryGetValue(Clave(a), out var r) && r.Firma == Firma(a);
    }

    public static void Marcar(IEnumerable<Accesorio> accesorios)
    {
        lock (Candado)
        {
            var d = Datos();
            // Marking an accessory again replaces its record, updating both the signature and the
            // timestamp.
            foreach (var a in accesorios) d[Clave(a)] = new Registro(Firma(a), DateTime.Now);
            Guardar(d);
        }
        Cambiaron?.Invoke(null, EventArgs.Empty);
    }

    public static void Desmarcar(Accesorio a)
    {
        lock (Candado)
        {
            var d = Datos();
            // The file is rewritten only if a record was removed, but Cambiaron fires either way.
            if (d.Remove(Clave(a))) Guardar(d);
        }
        Cambiaron?.Invoke(null, EventArgs.Empty);
    }

    private static void Guardar(Dictionary<string, Registro> datos)
    {
        // Write failures are ignored, so memory can hold marks the file lacks until a later save
        // succeeds.
        try { File.WriteAllText(Archivo, JsonSerializer.Serialize(datos)); }
        catch { }
    }
}

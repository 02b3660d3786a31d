using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Supabase;

namespace PelriVik.Core;

/// <summary>
/// El folio de orden de servicio.
/// </summary>
/// <remarks>
/// El origen canónico es el servidor (<c>pelrivik_siguiente_folio</c>): un contador por
/// sucursal y día compartido con Android, así el folio no se repite entre equipos. Windows
/// consulta el servidor y, si no hay red, cae al contador local para no bloquear la venta
/// (mismo criterio que el ticket).
/// </remarks>
public sealed class OrdenGenerator
{
    /// <summary>
    /// Serializes the read-modify-write of the counter file within one instance; it does not
    /// coordinate separate processes or instances sharing the same file.
    /// </summary>
    private readonly string _rutaArchivo;
    private readonly object _candado = new();

    public OrdenGenerator() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelriVikLC", "orden_generator.json"))
    {
    }

    public OrdenGenerator(string rutaArchivo)
    {
        // Creates the folder up front so the first Guardar does not fail on a missing directory. A
        // bare file name has no directory part, so this line would throw.
        Directory.CreateDirectory(Path.GetDirectoryName(rutaArchivo)!);
        _rutaArchivo = rutaArchivo;
    }

    /// <summary>Folio local, sin red. Lo usa el cajero sin sesión y el plan de respaldo.</summary>
    public string Generar() => GenerarLocal(Fecha(), System.Array.Empty<string>());

    /// <summary>
    /// Folio del servidor. <paramref name="cliente"/> es el cliente autenticado; sin él (o
    /// sin red) cae al local. <paramref name="foliosLocales"/> evita colisiones con órdenes
    /// ya existentes en la base local.
    /// </summary>
    public async Task<string> GenerarAsync(Client? cliente, IEnumerable<string> foliosLocales)
    {
        string fecha = Fecha();
        string prefijo = $"FS-{fecha}-";

        // Without a client the server is never asked. A reply that is not "FS-{fecha}-" followed
        // by digits falls through to the local counter.
        string? remoto = cliente is null ? null : await FolioDelServidorAsync(cliente, fecha);
        if (remoto is not null && Numero(remoto, prefijo) is int n
            && !foliosLocales.Any(f => Numero(f, prefijo) == n))
        {
            // Se guarda solo si el servidor generó el folio, para que el
            // contador local no quede por detrás del número del servidor.
            lock (_candado)
            {
                Estado actual = Leer();
                // A counter saved on another day is ignored, so the number restarts for each new
                // date.
                int local = actual.UltimaFecha == fecha ? actual.Contador : 0;
                // Max keeps the local counter from going backwards. If the local value is 12 and
                // the server returns 9, 12 is kept, so the next offline folio is 13 and cannot
                // repeat 10 to 12.
                Guardar(new Estado { UltimaFecha = fecha, Contador = Math.Max(local, n) });
            }
            return remoto;
        }

        return GenerarLocal(fecha, foliosLocales);
    }

    private string GenerarLocal(string fecha, IEnumerable<string> foliosLocales)
    {
        string prefijo = $"FS-{fecha}-";
        // Folios from other days or with a non-numeric tail count as 0. An empty list also yields
        // 0.
        int maximoExistente = foliosLocales
            .Select(f => Numero(f, prefijo) ?? 0)
            .DefaultIfEmpty(0)
            .Max();

        lock (_candado)
        {
            Estado estado = Leer();
            // The next number is above both the stored counter and every folio already in the
            // local base. For example, counter 5 and an existing FS-…-007 give 008.
            int base_ = Math.Max(fecha == estado.UltimaFecha ? estado.Contador : 0, maximoExistente);
            int siguiente = base_ + 1;
            Guardar(new Estado { UltimaFecha = fecha, Contador = siguiente });
            // D3 pads to at least three digits. From 1000 on, the folio simply grows longer, so
            // the folio strings do not sort numerically by length.
            return prefijo + siguiente.ToString("D3", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// El folio del servidor. Solo con sesión (la RPC es para clientes autenticados) y que no
    /// se cuelgue: si tarda más de <see cref="TiempoMaximo"/> se sigue con el local.
    /// </summary>
    private static readonly TimeSpan TiempoMaximo = TimeSpan.FromSeconds(4);

    private static async Task<string?> FolioDelServidorAsync(Client cliente, string fecha)
    {
        // Without a logged-in user the RPC is not attempted at all, which avoids waiting for a
        // call that needs an authenticated client.
        if (string.IsNullOrEmpty(cliente.Auth.CurrentSession?.User?.Id))
            return null;
        try
        {
            Task<Supabase.Postgrest.Responses.BaseResponse> llamada = cliente.Postgrest.Rpc(
                "pelrivik_siguiente_folio",
                new Dictionary<string, object?> { ["p_fecha"] = fecha });

            // If the timeout wins, the RPC is not cancelled; it keeps running and its result is
            // discarded.
            if (await Task.WhenAny(llamada, Task.Delay(TiempoMaximo)) != llamada)
                return null; // tiempo agotado

            string? contenido = (await llamada).Content;
            // The body is deserialized as a JSON string. Any other shape throws and is caught
            // below, which leads to the local folio.
            return string.IsNullOrEmpty(contenido) ? null : JsonSerializer.Deserialize<string>(contenido);
        }
        catch
        {
            // sin red o error del servidor: caer al folio local
            return null;
        }
    }

    /// <summary>
    /// Uses the machine's local date, so the day boundary follows the register's clock.
    /// </summary>
    private static string Fecha() => DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    private static int? Numero(string folio, string prefijo)
    {
        if (folio is null || !folio.StartsWith(prefijo, StringComparison.Ordinal))
            return null;
        // NumberStyles.None rejects signs, spaces and separators, so only a plain digit tail
        // counts. A value beyond the int range also fails and returns null.
        return int.TryParse(folio.AsSpan(prefijo.Length), NumberStyles.None,
                   CultureInfo.InvariantCulture, out int n)
            ? n
            : null;
    }

    private Estado Leer()
    {
        if (!File.Exists(_rutaArchivo))
            return new Estado();
        try
        {
            // A corrupt or unreadable file resets to an empty state, meaning counter 0 and no
            // date. Numbering then continues from the highest folio passed in.
            return JsonSerializer.Deserialize<Estado>(File.ReadAllText(_rutaArchivo)) ?? new Estado();
        }
        catch
        {
            return new Estado();
        }
    }

    private void Guardar(Estado estado) =>
        File.WriteAllText(_rutaArchivo, JsonSerializer.Serialize(estado));

    private sealed class Estado
    {
        public string UltimaFecha { get; set; } = string.Empty;
        public int Contador { get; set; }
    }
}

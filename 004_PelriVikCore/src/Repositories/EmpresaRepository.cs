/*
 * Reads and writes the current company's settings row in empresa_config, always selecting it by
 * sync_id equal to the company id from AuthService. It also manages the company's social network
 * entries, its branding logo and its card folio counter, all directly against Supabase. Reads of
 * the config and the social networks go through MotorSync's cache when a motor was supplied. Most
 * setters update only named columns with Set(...).Update(), while ActualizarAsync passes an
 * arbitrary parameter dictionary to a database RPC. The logo is uploaded to the branding bucket,
 * its path is written back to the config row, and downloads are cached on local disk.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using Supabase.Storage;
using Supabase.Storage.Exceptions;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using System.Text;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Repositories;

public sealed class EmpresaRepository
{
    private const string BucketBranding = "empresa-branding";

    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly Offline.MotorSync? _motor;

    public EmpresaRepository(SupabaseClientProvider provider, AuthService auth,
        Offline.MotorSync? motor = null)
    {
        _client = provider.Client;
        _auth = auth;
        _motor = motor;
    }

    /// <summary>
    /// With no motor the remote call runs every time; with one, MotorSync.ConCacheAsync decides how
    /// the key and the remote call are used.
    /// </summary>
    private Task<T?> ConCache<T>(string clave, Func<Task<T?>> remoto)
        => _motor is not null ? _motor.ConCacheAsync<T>(clave, remoto) : remoto();

    public Task<EmpresaConfig?> ObtenerConfigAsync() => ConCache("empresa_config", async () =>
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync();
        // Without a linked company this returns null instead of querying.
        if (string.IsNullOrWhiteSpace(empresaId)) return null;
        var resp = await _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Get();
        return resp.Models.FirstOrDefault();
    });

    public async Task ActualizarAsync(Dictionary<string, object?> parametros)
    {
        // The cast to object makes the call bind to the Rpc overload that takes an object, so the
        // dictionary is passed as the function's parameters.
        await _client.Postgrest.Rpc("pelrivik_actualizar_empresa", (object)parametros);
    }

    /// <summary>
    /// Sube el logo (ya procesado a WebP) al bucket y guarda el
    /// path en empresa_config.logo_path.
    /// </summary>
    public async Task<string> SubirLogoAsync(byte[] bytesWebp)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        // The millisecond timestamp gives each upload a new path, so the local disk cache in
        // DescargarLogoAsync, which is keyed by path, never serves an older logo for a new upload.
        var path = $"{empresaId}/logo-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.webp";
        await _client.Storage.From(BucketBranding).Upload(bytesWebp, path, new Supabase.Storage.FileOptions
        {
            Upsert = true,
            ContentType = "image/webp",
        });
        // The path is written only after the upload succeeds; if Upload throws, the config keeps
        // its previous logo.
        await ActualizarLogoPathAsync(empresaId, path);
        return path;
    }

    public async Task QuitarLogoAsync()
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        // Removing the logo writes an empty path and leaves the file in the bucket;
        // DescargarLogoAsync treats an empty path as no logo.
        await ActualizarLogoPathAsync(empresaId, string.Empty);
    }

    private Task ActualizarLogoPathAsync(string empresaId, string path)
        => _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Set(e => e.LogoPath!, path)
            .Update();

    public async Task GuardarTiendaStoreUrlAsync(string url)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        await _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Set(e => e.TiendaStoreUrl!, url)
            .Update();
    }

    public async Task GuardarCotizacionDesglosadaAsync(bool desglosada)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        await _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Set(e => e.TicketCotizacionDesglosada, desglosada)
            .Update();
    }

    public async Task GuardarConfigPuntosAsync(EmpresaConfig c)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        await _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Set(e => e.PuntosActivo, c.PuntosActivo)
            .Set(e => e.PuntosValor, c.PuntosValor)
            .Set(e => e.PuntosRepModo!, c.PuntosRepModo!)
            .Set(e => e.PuntosRepCantidad, c.PuntosRepCantidad)
            .Set(e => e.PuntosRepMonto, c.PuntosRepMonto)
            .Set(e => e.PuntosVentaModo!, c.PuntosVentaModo!)
            .Set(e => e.PuntosVentaCantidad, c.PuntosVentaCantidad)
            .Set(e => e.PuntosVentaMonto, c.PuntosVentaMonto)
            .Set(e => e.TarjetaPrefijo!, c.TarjetaPrefijo)
            .Update();
    }

    /// <summary>
    /// Reserva cantidad de folios de tarjeta y regresa el primero usado.
    /// </summary>
    public async Task<int> ReservarFoliosTarjetaAsync(int cantidad)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        // Optimistic retry loop. For example, with the counter read as 41 and cantidad 10, the
        // update sets 51 only where the value is still 41, and the method returns 42, the first of
        // folios 42 to 51. If another writer changed the counter in between, no row is updated and
        // the loop reads again.
        while (true)
        {
            var resp = await _client.Postgrest.Table<EmpresaConfig>()
                .Filter("sync_id", Operator.Equals, empresaId)
                .Get();
            var fila = resp.Models.FirstOrDefault();
            var actual = fila?.TarjetaUltimoNumero ?? 0;
            // The counter only advances if it still holds the value just read; otherwise read again.
            // A counter read as 0 may be stored as null.
            var mismoValor = new List<IPostgrestQueryFilter> { new QueryFilter("tarjeta_ultimo_numero", Operator.Equals, actual) };
            // Value 0 needs both filters joined by Or, because a missing counter is read through
            // ?? as 0.
            if (actual == 0) mismoValor.Add(new QueryFilter("tarjeta_ultimo_numero", Operator.Is, "null"));
            var upd = await _client.Postgrest.Table<EmpresaConfig>()
                .Filter("sync_id", Operator.Equals, empresaId)
                .Or(mismoValor)
                .Set(e => e.TarjetaUltimoNumero, actual + cantidad)
                .Update();
            // Without a config row nothing is stored and 1 is returned; otherwise the method
            // returns only when the conditional update touched a row.
            if (fila is null || upd.Models.Count > 0)
                return actual + 1;
        }
    }

    public async Task GuardarGarantiaEnDocumentosAsync(bool enTicket, bool enNota)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        await _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Set(e => e.TicketIncluirGarantia, enTicket)
            .Set(e => e.NotaIncluirGarantia, enNota)
            .Update();
    }

    public async Task GuardarHashAdminAsync(string? hash)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        await _client.Postgrest.Table<EmpresaConfig>()
            .Filter("sync_id", Operator.Equals, empresaId)
            .Set(e => e.AdminPasswordHash!, hash!)
            .Update();
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 SHA-256: the format of admin password hashes saved before they
    /// were salted, which are still compared in it.
    /// </summary>
    public static string HashSha256(string texto)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).ToLowerInvariant();

    /// <summary>
    /// A null result from the cache or the query becomes an empty list, so callers always get a
    /// list.
    /// </summary>
    public async Task<List<RedSocialNegocio>> ListarRedesSocialesAsync()
        => await ConCache("redes_sociales", async () =>
            (await _client.Postgrest.Table<RedSocialNegocio>()
                .Order("orden", Ordering.Ascending)
                .Get()).Models) ?? [];

    public async Task AgregarRedSocialAsync(RedSocialNegocio red)
    {
        red.EmpresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        // Each new entry gets a fresh SyncId and an ISO 8601 round-trip UpdatedAt.
        red.SyncId = Guid.NewGuid().ToString();
        red.UpdatedAt = DateTime.UtcNow.ToString("o");
        await _client.Postgrest.Table<RedSocialNegocio>().Insert(red);
    }

    public async Task ActualizarRedSocialAsync(RedSocialNegocio red)
    {
        // Updating requires an id and throws without one, while EliminarRedSocialAsync silently
        // does nothing in that case.
        if (red.Id is not long id)
            throw new InvalidOperationException("La red social no tiene id.");
        await _client.Postgrest.Table<RedSocialNegocio>()
            .Filter("id", Operator.Equals, id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Set(r => r.Plataforma!, red.Plataforma!)
            .Set(r => r.HandleOUrl!, red.HandleOUrl!)
            .Set(r => r.UrlCompleta!, red.UrlCompleta!)
            .Set(r => r.TextoPersonalizado!, red.TextoPersonalizado!)
            .Set(r => r.Orden, red.Orden)
            .Set(r => r.IncluirQrEnTicket, red.IncluirQrEnTicket)
            .Set(r => r.UpdatedAt!, DateTime.UtcNow.ToString("o"))
            .Update();
    }

    public async Task EliminarRedSocialAsync(RedSocialNegocio red)
    {
        if (red.Id is not long id) return;
        // This deletes the row outright, unlike the soft delete used for devices.
        await _client.Postgrest.Table<RedSocialNegocio>()
            .Filter("id", Operator.Equals, id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Delete();
    }

    /// <summary>
    /// Descarga el logo (cachea en /branding) y regresa sus bytes.
    /// Regresa null si no hay logo o no se pudo descargar.
    /// </summary>
    public async Task<byte[]?> DescargarLogoAsync(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath)) return null;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelriVikLC", "branding");
        Directory.CreateDirectory(dir);
        // Slashes become underscores to keep the cache file flat; for example "abc/logo-5.webp" is
        // cached as "abc_logo-5.webp".
        var cache = Path.Combine(dir, logoPath.Replace('/', '_'));
        // A cached file is returned without contacting the server.
        if (File.Exists(cache))
            return await File.ReadAllBytesAsync(cache);

        try
        {
            var bytes = await _client.Storage.From(BucketBranding).DownloadPublicFile(logoPath);
            await File.WriteAllBytesAsync(cache, bytes);
            return bytes;
        }
        catch
        {
            return null;
        }
    }
}

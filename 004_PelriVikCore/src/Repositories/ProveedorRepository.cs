/*
 * Keeps providers in the local sync table and handles their logo images in a storage bucket with a
 * local file cache. Creation, update and deactivation go only through the local store. Uploading a
 * logo needs a connection and fills the cache afterwards; reads try the cache before downloading,
 * and deletion clears both places while ignoring errors.
 */
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase;

namespace PelriVik.Core.Repositories;

public sealed class ProveedorRepository
{
    public const string Tabla = "proveedores";

    public static readonly TablaSync<Proveedor> Sync = new TablaSync<Proveedor>(
        Tabla, p => p.Id, (p, id) => p.Id = id, p => p.SyncId, p => p.UpdatedAt);

    private readonly Client _client;
    private readonly AccesoLocal _local;

    public ProveedorRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local)
    {
        _client = provider.Client;
        _local = local;
    }

    public async Task<List<Proveedor>> ListarAsync()
    {
        await _local.RefrescarAsync();

        // Inactive providers are not filtered out, since DesactivarAsync only sets Activo to
        // false.
        return Sync.Todos(_local.Db)
            .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<Proveedor> CrearAsync(Proveedor proveedor, bool importado = false)
    {
        var empresaId = await _local.EmpresaIdAsync();
        var ahora = AccesoLocal.Ahora();

        proveedor.Id = _local.NuevoIdTemporal();
        proveedor.SyncId = Guid.NewGuid().ToString();
        proveedor.EmpresaId = empresaId;

        // Imported providers keep a non-empty creation date; all others get the current time.
        if (!importado || string.IsNullOrEmpty(proveedor.FechaCreacion))
            proveedor.FechaCreacion = ahora;

        proveedor.CreatedAt = ahora;
        proveedor.UpdatedAt = ahora;

        return await _local.GuardarAsync(Sync, proveedor);
    }

    public Task<Proveedor> ActualizarAsync(Proveedor proveedor)
    {
        proveedor.UpdatedAt = AccesoLocal.Ahora();
        return _local.GuardarAsync(Sync, proveedor);
    }

    public Task DesactivarAsync(Proveedor proveedor)
    {
        proveedor.Activo = false;
        return ActualizarAsync(proveedor);
    }

    // ---- Logo (foto) ----

    public const string BucketLogos = "proveedor-fotos";

    private static string CacheDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PelriVikLC", "proveedor_logos");
        // The folder is created on every call if it is missing, so callers can write into it
        // directly.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string ArchivoCache(string logoPath)
        => Path.Combine(CacheDir(), logoPath.Split('/').Last());

    /// <summary>
    /// Sube el logo (ya convertido a WebP), lo guarda en la caché local y devuelve su ruta.
    /// </summary>
    public async Task<string> SubirLogoAsync(byte[] bytesWebp)
    {
        _local.ExigirConexion("subir el logo del proveedor");
        var empresaId = await _local.EmpresaIdAsync();
        // The company id folder plus a new Guid gives each upload a new name.
        var path = $"{empresaId}/{Guid.NewGuid()}.webp";

        await _client.Storage.From(BucketLogos).Upload(bytesWebp, path,
            new Supabase.Storage.FileOptions { Upsert = true, ContentType = "image/webp" });

        // The cache is written only after the upload returns.
        await File.WriteAllBytesAsync(ArchivoCache(path), bytesWebp);
        return path;
    }

    public async Task<byte[]?> ObtenerLogoAsync(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath)) return null;

        var cache = ArchivoCache(logoPath);
        // An empty cache file counts as a miss and is fetched again.
        if (File.Exists(cache) && new FileInfo(cache).Length > 0)
            return await File.ReadAllBytesAsync(cache);

        try
        {
            var bytes = await _client.Storage.From(BucketLogos).Download(logoPath, (EventHandler<float>?)null);
            await File.WriteAllBytesAsync(cache, bytes);
            return bytes;
        }
        catch
        {
            // Any download or cache-write failure yields null instead of an exception.
            return null;
        }
    }

    public async Task BorrarLogoAsync(string? logoPath)
    {
        // Each step is tried separately with errors swallowed, so a missing local file does not
        // stop the remote removal.
        try { File.Delete(ArchivoCache(logoPath!)); } catch { }
        try { await _client.Storage.From(BucketLogos).Remove(logoPath!); } catch { }
    }
}

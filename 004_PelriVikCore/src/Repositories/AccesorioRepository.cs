using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Repository for accessories; every write goes through the local store via GuardarAsync, and only
/// photo operations talk to Supabase directly.
/// </summary>
public sealed class AccesorioRepository
{
    public const string Tabla = "accesorios";

    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly CodigoPelrivikGenerator _codigoGenerator;
    private readonly AccesoLocal _local;

    public const string BucketFotos = "accesorio-fotos";

    // Fotos vistas por el comprador en la tienda online. Las fotos nuevas de la
    // tienda se suben a este bucket; las de `accesorio-fotos` son las de la app.
    public const string BucketTienda = "accesorios-tienda";

    // Prefijo del nombre de archivo que marca la foto principal (orden = 0) en
    // `accesorios_imagenes`. `SincronizarFotoTiendaAsync` borra las fotos con
    // este prefijo antes de subir la nueva, para no dejar varias marcadas como
    // principal al cambiar la foto desde la app de escritorio.
    private const string PrefijoFotoPrincipal = "principal-";

    public AccesorioRepository(SupabaseClientProvider provider, AuthService auth,
                               CodigoPelrivikGenerator codigoGenerator, AccesoLocal local)
    {
        _client = provider.Client;
        _auth = auth;
        _codigoGenerator = codigoGenerator;
        _local = local;
    }

    /// <summary>
    /// Sync descriptor shared by all instances; SyncId and UpdatedAt identify and order rows across
    /// syncs, and ConStock registers Stock as a stock column for the local store.
    /// </summary>
    public static readonly TablaSync<Accesorio> Sync = new TablaSync<Accesorio>(
        tabla: "accesorios",
        id: a => a.Id, fijarId: (a, id) => a.Id = id,
        syncId: a => a.SyncId, updatedAt: a => a.UpdatedAt)
    .ConStock(a => a.Stock, (a, v) => a.Stock = v);

    public async Task<List<Accesorio>> ListarAsync()
    {
        await _local.RefrescarAsync();
        // Soft-deleted rows stay in the local store, so callers only see rows with DeletedAt null,
        // sorted by name ignoring case in the current culture.
        return Sync.Todos(_local.Db)
            .Where(a => a.DeletedAt == null)
            .OrderBy(a => a.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<Accesorio> CrearAsync(Accesorio accesorio, bool importado = false)
    {
        var empresaId = await _local.EmpresaIdAsync();
        var ahora = AccesoLocal.Ahora();

        // A temporary local id is used until sync; SyncId is the stable identity across devices.
        accesorio.Id = _local.NuevoIdTemporal();
        accesorio.SyncId = Guid.NewGuid().ToString();
        accesorio.EmpresaId = empresaId;
        accesorio.UsuarioId = _auth.CurrentUid;
        // Imported rows keep their own creation date and code when they bring one; otherwise both
        // are regenerated now.
        if (!importado || string.IsNullOrEmpty(accesorio.FechaCreacion))
            accesorio.FechaCreacion = ahora;
        accesorio.CreatedAt = ahora;
        accesorio.UpdatedAt = ahora;

        if (!importado || string.IsNullOrEmpty(accesorio.CodigoPelrivik))
        {
            accesorio.CodigoPelrivik = _codigoGenerator.Generar("ACC");
            accesorio.FechaGeneracionCodigo = ahora;
        }

        return await _local.GuardarAsync(Sync, accesorio);
    }

    public Task<Accesorio> ActualizarAsync(Accesorio accesorio)
    {
        accesorio.UpdatedAt = AccesoLocal.Ahora();
        return _local.GuardarAsync(Sync, accesorio);
    }

    /// <summary>
    /// Soft delete: the row is kept with DeletedAt set and saved as an update, so the deletion
    /// syncs like any other change.
    /// </summary>
    public Task EliminarAsync(Accesorio accesorio)
    {
        accesorio.DeletedAt = AccesoLocal.Ahora();
        return ActualizarAsync(accesorio);
    }

    // Caché en disco de las fotos del bucket, igual que los modelos.
    private static string ArchivoCacheFoto(string fotoPath)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelriVikLC", "accesorio_fotos");
        Directory.CreateDirectory(dir);
        // Only the last path segment names the cache file, so two paths with the same file name in
        // different folders share one cache entry; the upload path uses a new Guid per photo.
        return Path.Combine(dir, fotoPath.Split('/').Last());
    }

    public async Task<string> SubirFotoAsync(byte[] bytesWebp)
    {
        // Uploading needs a connection even though the accessory itself can be saved offline.
        _local.ExigirConexion("subir la foto del accesorio");
        var empresaId = await _local.EmpresaIdAsync();
        var path = $"{empresaId}/{Guid.NewGuid()}.webp";
        await _client.Storage.From(BucketFotos).Upload(
            bytesWebp,
            path,
            new Supabase.Storage.FileOptions { Upsert = true, ContentType = "image/webp" });

        // The upload is cached right away so ObtenerFotoAsync does not download it again.
        await File.WriteAllBytesAsync(ArchivoCacheFoto(path), bytesWebp);

        return path;
    }

    public async Task<byte[]?> ObtenerFotoAsync(string fotoPath)
    {
        if (string.IsNullOrWhiteSpace(fotoPath)) return null;

        var cache = ArchivoCacheFoto(fotoPath);
        // An empty cache file is ignored and downloaded again.
        if (File.Exists(cache) && new FileInfo(cache).Length > 0)
            return await File.ReadAllBytesAsync(cache);

        try
        {
            var bytes = await _client.Storage.From(BucketFotos).Download(fotoPath);
            await File.WriteAllBytesAsync(cache, bytes);
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    public async Task BorrarFotoAsync(string fotoPath)
    {
        if (string.IsNullOrWhiteSpace(fotoPath)) return;

        // The local copy is removed first and on its own, so a storage failure still clears the
        // cache.
        try { File.Delete(ArchivoCacheFoto(fotoPath)); } catch { }

        try
        {
            await _client.Storage.From(BucketFotos).Remove(fotoPath);
        }
        catch
        {
            // Si no se pudo borrar la foto tolero la omisión: lo
            // importante es no bloquear el guardado del accesorio.
        }
    }

    private static bool EsDeFotoPrincipal(AccesorioImagen img)
        => img.StoragePath.Split('/').Last().StartsWith(PrefijoFotoPrincipal, StringComparison.Ordinal);

    // Publica (o despublica) la foto del accesorio en el bucket y la tabla que lee
    // la tienda online. Best-effort a propósito: una falla de red o de storage no
    // debe bloquear el guardado del accesorio en sí.
    public async Task SincronizarFotoTiendaAsync(Accesorio accesorio, byte[]? bytesWebp)
    {
        // Only published accessories without variants and with a server id above zero are synced;
        // a temporary or null id skips the whole step.
        if (!accesorio.PublicadoEnTienda || accesorio.TieneVariantes
            || accesorio.Id is null or <= 0)
            return;

        try
        {
            // The filters pick the rows whose variant is null, meaning photos of the accessory
            // itself.
            var fotosPrincipales = (await _client.Postgrest.Table<AccesorioImagen>()
                .Filter("accesorio_id", Supabase.Postgrest.Constants.Operator.Equals,
                    accesorio.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Filter("variante_id", Supabase.Postgrest.Constants.Operator.Is, "null")
                .Get()).Models;

            // Si el accesorio tiene fotos que no llevan el prefijo de principal,
            // no se tocan sus fotos desde la app.
            if (fotosPrincipales.Any(f => !EsDeFotoPrincipal(f)))
                return;

            // Borra TODAS las fotos marcadas como principal, no solo una, para
            // no dejar varias colgadas al cambiar la foto desde la app.
            foreach (var foto in fotosPrincipales)
            {
                try { await _client.Storage.From(BucketTienda).Remove(foto.StoragePath); }
                catch { /* tolero el archivo inexistente */ }

                // The row is deleted even when the storage removal failed, so the table never
                // keeps a row whose file was removed; the file may remain.
                await _client.Postgrest.Table<AccesorioImagen>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, foto.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Delete();
            }

            // A null photo only unpublishes: the old main photos are removed and nothing is
            // uploaded.
            if (bytesWebp is null) return;

            var empresaId = await _local.EmpresaIdAsync();
            // The path is company/accessory/principal-Guid.webp, so EsDeFotoPrincipal recognises
            // it the next time.
            var path = $"{empresaId}/{accesorio.Id}/{PrefijoFotoPrincipal}{Guid.NewGuid()}.webp";
            await _client.Storage.From(BucketTienda).Upload(
                bytesWebp, path,
                new Supabase.Storage.FileOptions { Upsert = true, ContentType = "image/webp" });

            await _client.Postgrest.Table<AccesorioImagen>().Insert(new AccesorioImagen
            {
                AccesorioId = accesorio.Id.Value,
                EmpresaId = empresaId,
                StoragePath = path,
                Orden = 0
            });
        }
        catch
        {
            // Tolero que la sincronización de la foto falle: lo importante es que el
            // accesorio quede guardado aunque la foto no se suba.
        }
    }

    /// <summary>
    /// No range check here: a negative amount lowers the stock and it can fall below zero.
    /// </summary>
    public Task<Accesorio> AgregarStockAsync(Accesorio accesorio, int cantidad)
    {
        accesorio.Stock += cantidad;
        return ActualizarAsync(accesorio);
    }

    public Task<Accesorio> DescontarStockAsync(Accesorio accesorio, int cantidad)
    {
        // The stock is clamped at zero; for example 3 minus 5 stores 0, not -2.
        accesorio.Stock = Math.Max(0, accesorio.Stock - cantidad);
        return ActualizarAsync(accesorio);
    }
}

/*
 * Keeps device photos and signature images in a Supabase storage bucket, with a flat local copy of
 * each file under the user's local application data folder. Photo metadata rows live in the local
 * offline store and are handled through the static Sync table descriptor. Uploads first require a
 * connection, then write the remote object, then cache the bytes, and only then save the row.
 * Reads try the local cache first and download only on a miss. Deletions clear the cache, then the
 * remote object, then the local row, and commit with ConfirmarAsync at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase;
using FileOptions = Supabase.Storage.FileOptions;

namespace PelriVik.Core.Repositories;

public sealed class FotoDispositivoRepository
{
    public const string Bucket = "dispositivo-fotos";

    public const string Tabla = "fotos_dispositivo";

    private readonly Client _client;

    private readonly AccesoLocal _local;

    public FotoDispositivoRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local)
    {
        _client = provider.Client;
        _local = local;
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so every cache lookup can call
    /// this without checking first.
    /// </summary>
    private static string CacheDir()
    {
        var tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelriVikLC", "fotos_sync");
        Directory.CreateDirectory(tmp);
        return tmp;
    }

    private static string ArchivoCache(string fotoPath)
    {
        // Only the last path segment is kept, so "42/abc.webp" and "42/firmas/def.png" both land
        // in the same folder as "abc.webp" and "def.png". The names are GUIDs generated by this
        // class.
        return Path.Combine(CacheDir(), fotoPath.Split('/').Last());
    }

    public Task<List<FotoDispositivo>> ListarAsync(long dispositivoId)
    {
        var db = _local.Db;
        // Rows match either the resolved id or the id as passed, so a photo is listed whichever of
        // the two values it was stored under.
        long id = db.Resolver("dispositivos", dispositivoId);

        // The query reads only the local store, with no refresh and no await. Rows are ordered by
        // an ordinal comparison of the stored FechaCaptura text.
        return Task.FromResult(
            Sync.Todos(db)
                .Where(f =>
                    (f.DispositivoId == id || f.DispositivoId == dispositivoId)
                    && !string.IsNullOrWhiteSpace(f.FotoPath)
                )
                .OrderBy(f => f.FechaCaptura, System.StringComparer.Ordinal)
                .ToList()
        );
    }

    public async Task<FotoDispositivo> SubirAsync(long dispositivoId, byte[] bytesWebp)
    {
        // The connection check runs before anything else, so no storage object, cache file or row
        // is created while offline.
        _local.ExigirConexion("subir fotos");
        var empresaId = await _local.EmpresaIdAsync();
        // The company id is the first path segment and a new GUID names the object, so two uploads
        // never share a path.
        var path = $"{empresaId}/{System.Guid.NewGuid()}.webp";

        await _client.Storage.From(Bucket).Upload(
            bytesWebp,
            path,
            new FileOptions { Upsert = true, ContentType = "image/webp" }
        );

        // The bytes are cached only after the upload returns, so a failed upload leaves neither a
        // cache file nor a row.
        await File.WriteAllBytesAsync(ArchivoCache(path), bytesWebp);

        var ahora = AccesoLocal.Ahora();
        var foto = new FotoDispositivo
        {
            Id = _local.NuevoIdTemporal(),
            DispositivoId = dispositivoId,
            FotoPath = path,
            FechaCaptura = ahora,
            SyncId = System.Guid.NewGuid().ToString(),
            EmpresaId = empresaId,
            CreatedAt = ahora,
            UpdatedAt = ahora
        };

        // The row is saved through the Sync descriptor, and the saved entity is returned in place
        // of the local object.
        return await _local.GuardarAsync(Sync, foto);
    }

    public async Task<string?> ObtenerArchivoLocalAsync(FotoDispositivo foto)
    {
        string cache = ArchivoCache(foto.FotoPath);
        // A zero-length cache file counts as missing, which forces a fresh download.
        if (File.Exists(cache) && new FileInfo(cache).Length > 0)
        {
            return cache;
        }

        try
        {
            byte[] bytes = await _client.Storage.From(Bucket).Download(foto.FotoPath);
            await File.WriteAllBytesAsync(cache, bytes);
            return cache;
        }
        catch
        {
            return null;
        }
    }

    public async Task EliminarAsync(FotoDispositivo foto)
    {
        try
        {
            // Failures here are swallowed so that the remote and local deletions still run.
            File.Delete(ArchivoCache(foto.FotoPath));
        }
        catch
        {
        }

        // The storage object is removed only while online. When offline, the row is still deleted
        // and the object stays in the bucket.
        if (_local.EnLinea)
        {
            try
            {
                await _client.Storage.From(Bucket).Remove(foto.FotoPath);
            }
            catch
            {
            }
        }

        Sync.ActualizarIds(_local.Db, foto);
        Sync.BorrarLocal(_local.Db, foto);
        await _local.ConfirmarAsync();
    }

    public static bool EsFirmaRemota(string? firmaUri)
    {
        // Null, empty or whitespace values and values starting with '/' are not remote. For
        // example, "7/firmas/a.png" is remote and "/home/u/a.png" is not.
        return !string.IsNullOrWhiteSpace(firmaUri)
               && !firmaUri!.StartsWith('/');
    }

    public async Task<string> SubirFirmaAsync(byte[] png)
    {
        _local.ExigirConexion("guardar la firma");
        var empresaId = await _local.EmpresaIdAsync();
        var path = $"{empresaId}/firmas/{System.Guid.NewGuid()}.png";

        await _client.Storage.From(Bucket).Upload(
            png,
            path,
            new FileOptions { Upsert = true, ContentType = "image/png" }
        );

        await File.WriteAllBytesAsync(ArchivoCache(path), png);

        // The storage path is returned, and ObtenerFirmaAsync and EliminarFirmaAsync later take
        // that same path as firmaUri.
        return path;
    }

    /// <summary>
    /// Unlike ObtenerArchivoLocalAsync, this returns the bytes themselves, read from the cache or
    /// freshly downloaded and cached.
    /// </summary>
    public async Task<byte[]?> ObtenerFirmaAsync(string? firmaUri)
    {
        if (!EsFirmaRemota(firmaUri))
        {
            return null;
        }

        string cache = ArchivoCache(firmaUri!);
        if (File.Exists(cache) && new FileInfo(cache).Length > 0)
        {
            return await File.ReadAllBytesAsync(cache);
        }

        try
        {
            byte[] bytes = await _client.Storage.From(Bucket).Download(firmaUri!);
            await File.WriteAllBytesAsync(cache, bytes);
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    public async Task EliminarFirmaAsync(string? firmaUri)
    {
        if (!EsFirmaRemota(firmaUri))
        {
            return;
        }

        try
        {
            File.Delete(ArchivoCache(firmaUri!));
        }
        catch
        {
        }

        try
        {
            // Unlike EliminarAsync, this is not gated on EnLinea. A failed remote removal is
            // silently ignored.
            await _client.Storage.From(Bucket).Remove(firmaUri!);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The descriptor takes the local table name, the Id getter and setter, the SyncId and
    /// UpdatedAt getters, and a foreign key from DispositivoId to "dispositivos".
    /// </summary>
    public static readonly TablaSync<FotoDispositivo> Sync = new TablaSync<FotoDispositivo>(
        "fotos_dispositivo",
        (FotoDispositivo f) => f.Id,
        delegate(FotoDispositivo f, long? id)
        {
            f.Id = id;
        },
        (FotoDispositivo f) => f.SyncId,
        (FotoDispositivo f) => f.UpdatedAt
    ).ConFk("dispositivos", (FotoDispositivo f) => f.DispositivoId, delegate(FotoDispositivo f, long? id)
    {
        // A null id from the foreign-key mapping is stored as 0, because DispositivoId is set from
        // a non-null value.
        f.DispositivoId = id ?? 0L;
    });
}

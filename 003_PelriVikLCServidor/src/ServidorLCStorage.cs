/*
 * Exposes a file store under /storage/v1/object that speaks the Storage dialect, keeping each
 * bucket as a folder under _db.CarpetaArchivos. Uploads, downloads, deletions and listings all
 * resolve their target through RutaArchivo, which rejects bad bucket names and any path that
 * resolves outside the bucket folder. Writing handlers check Identificar first and then
 * BloqueoEscritura, returning whichever refusal comes first. Reads need identification except on
 * the public route for the buckets in BucketsPublicos. Most errors are JSON bodies sent with
 * status 400, even when the body says 404 or 409.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Los archivos: el mismo dialecto que Storage, guardados en una carpeta por bucket.
/// </summary>
public sealed partial class ServidorLC
{
    /// <summary>
    /// Shared by every download in ServirArchivo to map a file's extension to its content type.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider Tipos = new();

    /// <summary>Los únicos buckets que la ruta pública sirve sin token: el logo y las fotos de
    /// perfil, y las fotos que ve el comprador de la tienda en línea.</summary>
    private static readonly HashSet<string> BucketsPublicos = ["empresa-branding", "accesorios-tienda"];

    /// <returns>La ruta completa dentro del bucket, o null si se sale de él o el bucket no es válido.</returns>
    private string? RutaArchivo(string bucket, string ruta)
    {
        if (!NombreBucket(bucket))
        {
            return null;
        }
        // GetFullPath resolves ".." segments, so for bucket "fotos" and ruta "../otro/a.png" the
        // result lands beside the bucket folder and fails the prefix check below.
        string raiz = Path.GetFullPath(Path.Combine(_db.CarpetaArchivos, bucket));
        string completa = Path.GetFullPath(Path.Combine(raiz, ruta.Replace('/', Path.DirectorySeparatorChar)));
        // The appended separator stops a sibling such as "fotos-viejas" from passing as inside
        // "fotos", and also rejects a ruta that resolves to the bucket root itself, such as an
        // empty one.
        return completa.StartsWith(raiz + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? completa
            : null;
    }

    /// <summary>
    /// Only lowercase ASCII letters, digits, '-' and '_' are allowed and the name must not be
    /// empty, so "." or ".." can never name a bucket.
    /// </summary>
    private static bool NombreBucket(string b) =>
        b.Length > 0 && b.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-' || c == '_');

    private void MapearStorage(IEndpointRouteBuilder app)
    {
        // POST and PUT share one handler; SubirArchivo reads the method to decide whether an
        // existing file may be overwritten.
        app.MapPost("/storage/v1/object/{bucket}/{**ruta}", (HttpContext ctx, string bucket, string ruta) => SubirArchivo(ctx, bucket, ruta));
        app.MapPut("/storage/v1/object/{bucket}/{**ruta}", (HttpContext ctx, string bucket, string ruta) => SubirArchivo(ctx, bucket, ruta));

        // Needs no token, but any bucket outside BucketsPublicos gets NoAutorizado even if the
        // file exists.
        app.MapGet("/storage/v1/object/public/{bucket}/{**ruta}", (string bucket, string ruta) =>
            BucketsPublicos.Contains(bucket) ? ServirArchivo(bucket, ruta) : NoAutorizado());

        app.MapGet("/storage/v1/object/authenticated/{bucket}/{**ruta}", (HttpContext ctx, string bucket, string ruta) =>
            Identificar(ctx) is null ? NoAutorizado() : ServirArchivo(bucket, ruta));

        app.MapGet("/storage/v1/object/{bucket}/{**ruta}", (HttpContext ctx, string bucket, string ruta) =>
        {
            // Estos nombres son rutas de Storage, no buckets.
            if (bucket is "public" or "authenticated" or "sign" or "list")
            {
                return Results.NotFound();
            }
            if (Identificar(ctx) is null)
            {
                return NoAutorizado();
            }
            return ServirArchivo(bucket, ruta);
        });

        // Bulk delete: each entry of the body's "prefixes" array is used as an exact file path,
        // not a prefix, and the reply lists only files that were really removed.
        app.MapDelete("/storage/v1/object/{bucket}", async (HttpContext ctx, string bucket) =>
        {
            if (Identificar(ctx) is null)
            {
                return NoAutorizado();
            }
            if (BloqueoEscritura() is { } cerrado)
            {
                return cerrado;
            }
            // A body that is not a JSON object leaves cuerpo null, so nothing is deleted and an
            // empty array is returned.
            var cuerpo = await LeerCuerpo(ctx.Request) as JsonObject;
            var borrados = new JsonArray();
            // OfType<string> drops null entries; names that are invalid or missing are skipped
            // silently.
            var nombres = (cuerpo?["prefixes"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString()).OfType<string>();
            foreach (string nombre in nombres)
            {
                string? archivo = RutaArchivo(bucket, nombre);
                if (archivo != null && File.Exists(archivo))
                {
                    File.Delete(archivo);
                    borrados.Add(new JsonObject { ["name"] = nombre, ["bucket_id"] = bucket });
                }
            }
            return Json(borrados);
        });

        app.MapDelete("/storage/v1/object/{bucket}/{**ruta}", (HttpContext ctx, string bucket, string ruta) =>
        {
            if (Identificar(ctx) is null)
            {
                return NoAutorizado();
            }
            if (BloqueoEscritura() is { } cerrado)
            {
                return cerrado;
            }
            string? archivo = RutaArchivo(bucket, ruta);
            if (archivo != null && File.Exists(archivo))
            {
                File.Delete(archivo);
            }
            // The same success message is sent when the path is invalid or the file did not exist.
            return Json(new JsonObject { ["message"] = "Successfully deleted" });
        });

        app.MapPost("/storage/v1/object/list/{bucket}", async (HttpContext ctx, string bucket) =>
        {
            if (Identificar(ctx) is null)
            {
                return NoAutorizado();
            }
            string prefijo = (await LeerCuerpo(ctx.Request) as JsonObject)?["prefix"]?.ToString() ?? string.Empty;
            var lista = new JsonArray();
            // Sin prefijo se lista la raíz del bucket.
            string? ruta = RutaArchivo(bucket, string.IsNullOrEmpty(prefijo) ? "_" : prefijo);
            if (ruta != null)
            {
                // With no prefix, "_" is resolved only to get a path whose parent is the bucket
                // root, since RutaArchivo rejects the root itself; for bucket "fotos" this gives
                // ".../fotos/_" and then ".../fotos".
                string? carpeta = string.IsNullOrEmpty(prefijo) ? Path.GetDirectoryName(ruta) : ruta;
                if (Directory.Exists(carpeta))
                {
                    // Only files directly inside the folder are listed; subfolders are not
                    // entered.
                    foreach (string archivo in Directory.GetFiles(carpeta))
                    {
                        lista.Add(new JsonObject
                        {
                            ["name"] = Path.GetFileName(archivo),
                            ["id"] = Path.GetFileName(archivo),
                            ["updated_at"] = File.GetLastWriteTimeUtc(archivo).ToString("o")
                        });
                    }
                }
            }
            return Json(lista);
        });
    }

    /// <summary>Guarda el archivo que llega, sea como formulario o como cuerpo entero.</summary>
    private async Task<IResult> SubirArchivo(HttpContext ctx, string bucket, string ruta)
    {
        if (Identificar(ctx) is null)
        {
            return NoAutorizado();
        }
        if (BloqueoEscritura() is { } cerrado)
        {
            return cerrado;
        }
        string? destino = RutaArchivo(bucket, ruta);
        if (destino == null)
        {
            return Json(new JsonObject { ["error"] = "ruta_invalida" }, 400);
        }
        // Creates any missing nested folders named in ruta before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        // PUT o x-upsert reemplazan; un POST sobre un archivo existente es un duplicado.
        bool reemplazar = ctx.Request.Headers["x-upsert"].ToString() == "true" || HttpMethods.IsPut(ctx.Request.Method);
        // A duplicate reports statusCode "409" in the body but is sent with HTTP status 400.
        if (File.Exists(destino) && !reemplazar)
        {
            return Json(new JsonObject
            {
                ["statusCode"] = "409",
                ["error"] = "Duplicate",
                ["message"] = "The resource already exists"
            }, 400);
        }

        // For a form upload only the first file part is stored and other form fields are ignored;
        // otherwise the raw request body becomes the file content.
        if (ctx.Request.HasFormContentType)
        {
            IFormFile? archivo = (await ctx.Request.ReadFormAsync()).Files.FirstOrDefault();
            if (archivo == null)
            {
                return Json(new JsonObject { ["error"] = "sin_archivo" }, 400);
            }
            // File.Create truncates an existing file, which is how a replacing upload overwrites
            // it.
            await using FileStream fs = File.Create(destino);
            await archivo.CopyToAsync(fs);
        }
        else
        {
            await using FileStream fs = File.Create(destino);
            await ctx.Request.Body.CopyToAsync(fs);
        }
        // The Id is a new GUID generated for each response.
        return Json(new JsonObject { ["Key"] = bucket + "/" + ruta, ["Id"] = Guid.NewGuid().ToString() });
    }

    private IResult ServirArchivo(string bucket, string ruta)
    {
        string? archivo = RutaArchivo(bucket, ruta);
        if (archivo == null || !File.Exists(archivo))
        {
            return Json(new JsonObject
            {
                ["statusCode"] = "404",
                ["error"] = "not_found",
                ["message"] = "Object not found"
            }, 400);
        }
        // Extensions the provider does not know are served as application/octet-stream.
        if (!Tipos.TryGetContentType(archivo, out string? tipo))
        {
            tipo = "application/octet-stream";
        }
        return Results.File(archivo, tipo);
    }
}

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelriVik.LC.Servidor;

/// <summary>
/// La capa de datos: el mismo dialecto que PostgREST, con el que el programa de
/// Windows lee y escribe. Ahí viven la selección de columnas, los filtros, las
/// preferencias
/// de
/// escritura y la auditoría, porque todo eso comparte las mismas reglas.
/// </summary>
public sealed partial class ServidorLC
{
    /// <summary>
    /// Lo que el programa pidió en la cabecera Prefer y si en Accept pidió un solo objeto.
    /// </summary>
    private sealed record Preferencias(
        bool Representacion,
        bool Contar,
        bool Fusionar,
        bool IgnorarDuplicados,
        bool UnObjeto);

    /// <summary>Nombre válido de tabla; lo demás se responde como tabla inexistente.</summary>
    private static readonly Regex NombreTabla = new("^[a-z_][a-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>Combinaciones que no pueden repetirse aunque cambie el sync_id.</summary>
    private static readonly Dictionary<string, string[]> Unicas = new()
    {
        ["permisos"] = ["empresa_id", "rol", "permiso"]
    };

    /// <summary>Tablas que no se auditan, para no crear auditoría de la auditoría ni guardar secretos.</summary>
    private static readonly HashSet<string> SinAuditoria = new()
    {
        "auditoria", "chat_mensajes",
        "dispositivos_credenciales", "password_cards_secretos"
    };

    /// <summary>Claves que nunca se guardan en claro.</summary>
    private static readonly Regex ClaveSensible = new(
        "(password|contrasena|contraseña|hash|secret|token|credencial|patron|^pin$|clave)",
        RegexOptions.IgnoreCase);

    /// <summary>Campos automáticos: no cuentan como cambio real.</summary>
    private static readonly HashSet<string> IgnorarEnCambios = new()
    {
        "updated_at", "created_at", "sync_id", "last_modified", "synced_at"
    };

    private void MapearRest(IEndpointRouteBuilder app)
    {
        app.MapMethods("/rest/v1/{tabla}", new[] { "GET", "HEAD" }, (HttpContext ctx, string tabla) =>
        {
            // The name is checked before the token, so a bad name is a 404 even without one.
            if (!NombreTabla.IsMatch(tabla))
            {
                return ErrorPostgrest(404, "42P01", "relation does not exist");
            }
            if (Identificar(ctx) is null)
            {
                return NoAutorizado();
            }

            Preferencias pref = LeerPreferencias(ctx.Request);
            var consulta = new Consulta(ctx.Request);
            // total is the count after filtering but before the range is applied.
            List<JsonObject> filas = consulta.Aplicar(_db.Filas(tabla), out int total);
            int desde = consulta.Desplazamiento;

            ctx.Response.Headers["Content-Range"] = filas.Count == 0
                ? $"*/{total}"
                : $"{desde}-{desde + filas.Count - 1}/{(pref.Contar ? total.ToString() : "*")}";

            // HEAD returns only the headers set above.
            if (HttpMethods.IsHead(ctx.Request.Method))
            {
                return Results.Ok();
            }
            return Responder(filas.Select(consulta.Proyectar).ToList(), pref);
        });

        app.MapPost("/rest/v1/{tabla}", async (HttpContext ctx, string tabla) =>
        {
            if (!NombreTabla.IsMatch(tabla))
            {
                return ErrorPostgrest(404, "42P01", "relation does not exist");
            }
            Llamante? quien = Identificar(ctx);
            if (quien is null)
            {
                return NoAutorizado();
            }
            // La bitácora admite escritura aunque la licencia no la permita.
            if (tabla != "auditoria")
            {
                if (BloqueoEscritura() is { } cerrado)
                {
                    return cerrado;
                }
            }

            Preferencias pref = LeerPreferencias(ctx.Request);
            JsonNode? cuerpo = await LeerCuerpo(ctx.Request);

            // Todo lo que viene del programa se copia antes de guardarse. De lo
            // contrario dos llamadas distintas podrían compartir el mismo objeto y
            // terminar cambiándose una a la otra por debajo, o dejar guardado algo
            // que ya no coincide con lo que el programa recibió de vuelta.
            List<JsonObject> nuevas = cuerpo switch
            {
                JsonArray arr => arr.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList(),
                JsonObject obj => [(JsonObject)obj.DeepClone()],
                _ => []
            };

            string? conflicto = ctx.Request.Query["on_conflict"].ToString();
            // on_conflict is split on commas as given, without trimming. Without it, rows match by
            // id.
            string[] columnasConflicto = conflicto is { Length: > 0 } ? conflicto.Split(',') : ["id"];

            try
            {
                // Every row goes through one Escribir call. A conflict on any row answers 409 for
                // the whole request.
                List<JsonObject> guardadas = _db.Escribir(() =>
                {
                    List<JsonObject> salida = new();
                    foreach (JsonObject fila in nuevas)
                    {
                        // upsert (merge-duplicates) o ignore-duplicates: si ya hay una fila
                        // con la misma llave, en vez de reventar por la unique constraint
                        // se la actualiza o se la deja estar.
                        if (pref.Fusionar || pref.IgnorarDuplicados)
                        {
                            JsonObject? existente = BuscarPor(tabla, fila, columnasConflicto);
                            if (existente is not null)
                            {
                                // An ignored duplicate is skipped and does not appear in the
                                // returned rows.
                                if (pref.IgnorarDuplicados)
                                {
                                    continue;
                                }
                                salida.Add(Actualizar(quien, tabla, existente, fila));
                                continue;
                            }
                        }
                        salida.Add(Insertar(quien, tabla, fila));
                    }
                    return salida;
                });

                if (tabla == "usuarios")
                {
                    Licencia.ReportarCambio();
                }

                // 201 either way. The rows are sent back only with return=representation.
                return pref.Representacion ? Responder(guardadas, pref, StatusCodes.Status201Created) : Results.StatusCode(StatusCodes.Status201Created);
            }
            catch (ConflictoException ex)
            {
                return ErrorPostgrest(409, "23505", ex.Message);
            }
        });

        app.MapMethods("/rest/v1/{tabla}", new[] { "PATCH" }, async (HttpContext ctx, string tabla) =>
        {
            if (!NombreTabla.IsMatch(tabla))
            {
                return ErrorPostgrest(404, "42P01", "relation does not exist");
            }
            Llamante? quien = Identificar(ctx);
            if (quien is null)
            {
                return NoAutorizado();
            }

            Preferencias pref = LeerPreferencias(ctx.Request);
            var consulta = new Consulta(ctx.Request);
            JsonNode? cuerpo = await LeerCuerpo(ctx.Request);
            // Only a single object is accepted. Arrays and empty bodies get PGRST102.
            if (cuerpo is not JsonObject cambios)
            {
                return ErrorPostgrest(400, "PGRST102", "cuerpo inválido");
            }
            // The body is validated before the licence, so a bad body gets 400 even in read-only
            // mode.
            if (BloqueoEscritura() is { } cerrado)
            {
                return cerrado;
            }

            // Uses the same filter as the update, so the rows checked are the rows about to
            // change.
            if (tabla == "usuarios"
                && RevisarLimiteReactivacion(consulta.Aplicar(_db.Filas(tabla), out _), cambios) is { } superado)
            {
                return superado;
            }

            try
            {
                // The same changes are applied to every matching row. With no matches it answers
                // with no change.
                List<JsonObject> filas = _db.Escribir(() => consulta.Aplicar(_db.Filas(tabla), out _)
                    .Select(f => Actualizar(quien, tabla, f, cambios))
                    .ToList());
                if (tabla == "usuarios")
                {
                    Licencia.ReportarCambio();
                }
                return pref.Representacion ? Responder(filas, pref) : Results.NoContent();
            }
            catch (ConflictoException ex)
            {
                return ErrorPostgrest(409, "23505", ex.Message);
            }
        });

        app.MapDelete("/rest/v1/{tabla}", (HttpContext ctx, string tabla) =>
        {
            if (!NombreTabla.IsMatch(tabla))
            {
                return ErrorPostgrest(404, "42P01", "relation does not exist");
            }
            if (Identificar(ctx) is not { } quien)
            {
                return NoAutorizado();
            }
            if (BloqueoEscritura() is { } cerrado)
            {
                return cerrado;
            }

            Preferencias pref = LeerPreferencias(ctx.Request);
            var consulta = new Consulta(ctx.Request);
            List<JsonObject> borradas = _db.Escribir(() =>
            {
                List<JsonObject> f = consulta.Aplicar(_db.Filas(tabla), out _);
                // Un DELETE sin filtros es el truco habitual para vaciar una tabla:
                // se borra todo, igual que lo haría PostgREST. No se le pone trampas.
                foreach (JsonObject fila in f)
                {
                    // Rows without an id are not deleted or audited, but still appear in the
                    // reply.
                    if (Id(fila) is { } id)
                    {
                        _db.Borrar(tabla, id);
                        Auditar(quien, "BORRAR", tabla, fila, null);
                    }
                }
                return f;
            });
            if (tabla == "usuarios")
            {
                Licencia.ReportarCambio();
            }
            return pref.Representacion ? Responder(borradas, pref) : Results.NoContent();
        });
    }

    /// <summary>
    /// Lo que el programa dejó escrito en `Prefer`, juntando todas las cabeceras que
    /// lleguen, y si en `Accept` pidió un solo objeto.
    /// </summary>
    private static Preferencias LeerPreferencias(HttpRequest req)
    {
        // Several Prefer headers are joined, so options can come in separate headers.
        string prefer = string.Join(",", req.Headers["Prefer"].ToArray());
        string aceptado = req.Headers.Accept.ToString();
        // Plain substring matches. Any count= value, exact or not, gives the exact total.
        return new Preferencias(
            prefer.Contains("return=representation", StringComparison.Ordinal),
            prefer.Contains("count=", StringComparison.Ordinal),
            prefer.Contains("resolution=merge-duplicates", StringComparison.Ordinal),
            prefer.Contains("resolution=ignore-duplicates", StringComparison.Ordinal),
            aceptado.Contains("vnd.pgrst.object", StringComparison.Ordinal));
    }

    /// <returns>Un arreglo, o un objeto solo si el programa lo pidió.</returns>
    private static IResult Responder(List<JsonObject> filas, Preferencias pref, int estado = 200)
    {
        // Si pidió un objeto tiene que haber exactamente una fila, como en PostgREST.
        if (pref.UnObjeto)
        {
            // Zero or several rows with an object Accept give 406, not an empty object.
            return filas.Count == 1
                ? Json(filas[0], estado)
                : ErrorPostgrest(406, "PGRST116", $"JSON object requested, multiple (or no) rows returned ({filas.Count})");
        }

        var arreglo = new JsonArray();
        foreach (JsonObject f in filas)
        {
            arreglo.Add(f);
        }
        return Json(arreglo, estado);
    }
}

/*
 * Imitates Postgres functions called through /rest/v1/rpc/{funcion}. Every call needs a bearer
 * caller. The body is taken as an object of parameters, and the company comes from the caller's
 * usuarios row or, failing that, from the server. Names in RpcQueEscribe are refused while the
 * licence is read-only, and the other names run regardless. The switch either answers inline or
 * hands off to MoverStock, which applies each stock movement only once; to SiguienteFolio, which
 * issues the day's next order number; or to the key-based helpers that save, read and delete
 * credential and secret rows. Writes run inside _db.Escribir blocks.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Las funciones de Postgres que el programa llama por /rest/v1/rpc, con los mismos
/// nombres y parámetros.
/// </summary>
public sealed partial class ServidorLC
{
    /// <summary>Funciones que escriben y por eso respetan el modo de solo lectura.</summary>
    private static readonly HashSet<string> RpcQueEscribe = new()
    {
        "pelrivik_actualizar_empresa", "pelrivik_upsert_credencial", "pelrivik_delete_credencial",
        "pelrivik_upsert_secreto", "pelrivik_delete_secreto", "pelrivik_mover_stock"
    };

    /// <summary>
    /// Called once from IniciarAsync before the application starts.
    /// </summary>
    private void MapearRpc(IEndpointRouteBuilder app)
    {
        app.MapPost("/rest/v1/rpc/{funcion}", async (HttpContext ctx, string funcion) =>
        {
            Llamante? quien = Identificar(ctx);
            if (quien is null)
            {
                return NoAutorizado();
            }
            // A missing or non-object body becomes an empty object, so every parameter then reads
            // as empty text or 0.
            JsonObject p = await LeerCuerpo(ctx.Request) as JsonObject ?? new JsonObject();
            string empresaUsuario = Consulta.Texto(quien.Usuario?["empresa_id"]);
            // For example, a caller whose row has an empty empresa_id, or who has no row at all,
            // works on the server's company.
            string empresa = empresaUsuario is { Length: > 0 } ? empresaUsuario : EmpresaId ?? string.Empty;
            // pelrivik_auditoria_registrar is not in the set, so audit entries can still be added
            // while the licence is read-only.
            if (RpcQueEscribe.Contains(funcion) && BloqueoEscritura() is { } cerrado)
            {
                return cerrado;
            }

            // A null or absent parameter reads as an empty string.
            string Texto(string k) => Consulta.EsNulo(p[k]) ? string.Empty : Consulta.Texto(p[k]);
            // Anything that doesn't parse as a whole number gives 0. For example, "abc" gives 0
            // and so does "12.5".
            long Numero(string k) => long.TryParse(Texto(k), out long n) ? n : 0;

            switch (funcion)
            {
                case "pelrivik_current_empresa_id":
                    // Returns JSON null when the caller has no usuarios row; otherwise it returns
                    // the resolved company as a string.
                    return Json(quien.Usuario == null ? null : JsonValue.Create(empresa));
                case "pelrivik_vincular_usuario":
                    // Accepted and answered with null without doing anything.
                    return Json(null);
                case "pelrivik_auditoria_registrar":
                    // The row is written directly rather than through Auditar. accion is whatever
                    // p_accion holds, and p_datos is copied exactly as sent.
                    _db.Escribir(() =>
                    {
                        long id = _db.NuevoId("auditoria");
                        _db.Guardar("auditoria", id, new JsonObject
                        {
                            ["id"] = id,
                            ["empresa_id"] = empresa,
                            ["usuario_id"] = quien.CuentaId,
                            ["usuario_nombre"] = quien.Nombre is { Length: > 0 } nombre ? nombre : "Usuario",
                            ["usuario_rol"] = quien.Rol,
                            ["accion"] = Texto("p_accion"),
                            ["tabla"] = Consulta.EsNulo(p["p_tabla"]) ? null : Texto("p_tabla"),
                            ["registro_id"] = Consulta.EsNulo(p["p_registro_id"]) ? null : Texto("p_registro_id"),
                            ["etiqueta"] = null,
                            ["descripcion"] = Consulta.EsNulo(p["p_descripcion"]) ? null : Texto("p_descripcion"),
                            ["cambios"] = null,
                            ["datos"] = p["p_datos"]?.DeepClone(),
                            ["origen"] = "windows",
                            ["ip"] = ctx.Connection.RemoteIpAddress?.ToString(),
                            ["user_agent"] = null,
                            ["created_at"] = BaseServidor.Ahora()
                        });
                        return true;
                    });
                    return Json(null);
                case "pelrivik_actualizar_empresa":
                    // The administrator check comes after the read-only check, so a read-only
                    // licence answers first.
                    if (!quien.EsAdministrador)
                    {
                        return ErrorPostgrest(403, "42501", "permiso_denegado:EDITAR_CONFIGURACION");
                    }
                    _db.Escribir(() =>
                    {
                        JsonObject? fila = _db.Primera("empresas", f => Consulta.Texto(f["sync_id"]) == empresa);
                        if (fila == null)
                        {
                            // A missing company row ends the block with false, but the caller
                            // still receives null and no error.
                            return false;
                        }
                        // Cada parámetro p_xxx que venga con valor cambia la columna xxx.
                        var cambios = new JsonObject();
                        // For example, {"p_nombre":"X","p_telefono":null} yields the changes
                        // {"nombre":"X"}. A null parameter therefore cannot clear a column, and
                        // p_id maps to id, which Actualizar skips.
                        foreach (var (clave, valor) in p)
                        {
                            if (clave.StartsWith("p_", StringComparison.Ordinal) && !Consulta.EsNulo(valor))
                            {
                                cambios[clave[2..]] = valor!.DeepClone();
                            }
                        }
                        // Going through Actualizar applies the triggers, the uniqueness check and
                        // auditing under the caller's name.
                        Actualizar(quien, "empresas", fila, cambios);
                        return true;
                    });
                    return Json(null);
                case "pelrivik_upsert_credencial":
                    // An unparseable p_dispositivo_id gives key 0. The whole row for that key is
                    // replaced, so columns not listed here are not kept.
                    GuardarPorClave("dispositivos_credenciales", "dispositivo_id", Numero("p_dispositivo_id"), new JsonObject
                    {
                        ["empresa_id"] = empresa,
                        ["tipoBloqueo"] = Texto("p_tipo_bloqueo"),
                        ["contrasena_enc"] = Texto("p_contrasena_enc"),
                        ["patron_enc"] = Texto("p_patron_enc"),
                        ["pin_enc"] = Texto("p_pin_enc"),
                        ["notas"] = Texto("p_notas")
                    });
                    return Json(null);
                case "pelrivik_get_credencial":
                    // Returns an array, empty when nothing matches, and matches rows on the key
                    // column alone.
                    return Json(FilasPorClave("dispositivos_credenciales", "dispositivo_id", Numero("p_dispositivo_id")));
                case "pelrivik_delete_credencial":
                    // Every row carrying that key is removed.
                    BorrarPorClave("dispositivos_credenciales", "dispositivo_id", Numero("p_dispositivo_id"));
                    return Json(null);
                case "pelrivik_upsert_secreto":
                    GuardarPorClave("password_cards_secretos", "password_card_remote_id", Numero("p_password_card_remote_id"), new JsonObject
                    {
                        ["empresa_id"] = empresa,
                        ["usuario"] = Texto("p_usuario"),
                        ["contrasena"] = Texto("p_contrasena")
                    });
                    return Json(null);
                case "pelrivik_get_secreto":
                    return Json(FilasPorClave("password_cards_secretos", "password_card_remote_id", Numero("p_password_card_remote_id")));
                case "pelrivik_delete_secreto":
                    BorrarPorClave("password_cards_secretos", "password_card_remote_id", Numero("p_password_card_remote_id"));
                    return Json(null);
                case "pelrivik_siguiente_folio":
                    // The date arrives as text in yyyyMMdd form and is validated inside
                    // SiguienteFolio.
                    return SiguienteFolio(empresa, Texto("p_fecha"));
                case "pelrivik_mover_stock":
                    // An unparseable p_delta counts as 0. A missing or unparseable p_fijar becomes
                    // null, which leaves the delta in effect.
                    return MoverStock(quien, empresa, Texto("p_mov_id"), Texto("p_tabla"), Texto("p_sync_id"),
                        int.TryParse(Texto("p_delta"), out int delta) ? delta : 0,
                        int.TryParse(Texto("p_fijar"), out int fijar) ? fijar : null);
                default:
                    // Unknown names get the PostgREST "function not found" shape.
                    return ErrorPostgrest(404, "PGRST202", "Could not find the function public." + funcion);
            }
        });
    }

    /// <summary>
    /// Suma o fija el stock de una fila una sola vez por movimiento: si el mismo
    /// movimiento llega de nuevo se devuelve el stock sin tocarlo.
    /// </summary>
    private IResult MoverStock(Llamante quien, string empresa, string movId, string tabla, string syncId, int delta, int? fijar)
    {
        // Only these tables have a stock column. Any other table name yields null and is refused
        // with 22023.
        string? columna = tabla switch
        {
            "piezas" => "stockactual",
            "accesorios" or "accesorio_variantes" or "insumos" => "stock",
            _ => null
        };
        // An empty movement id or sync_id is also refused, because the movement id is what makes
        // the operation run only once.
        if (columna == null || movId.Length == 0 || syncId.Length == 0)
        {
            return ErrorPostgrest(400, "22023", "parametros_invalidos");
        }

        // The lookup, the update and the movement marker all run inside one write block.
        int? stock = _db.Escribir<int?>(() =>
        {
            JsonObject? fila = _db.Primera(tabla, f => Consulta.Texto(f["sync_id"]) == syncId && Consulta.Texto(f["empresa_id"]) == empresa);
            string clave = "stockmov:" + movId;
            // The marker key is stockmov:<movId>, kept in the same key store that Leer and
            // Escribir use.
            string? hecho = _db.Leer(clave);
            if (hecho != null)
            {
                // On a repeated movement the current stock is returned untouched. If the row is
                // gone or its stock is not numeric, the value stored with the marker is returned
                // instead.
                return fila != null && int.TryParse(Consulta.Texto(fila[columna]), out int actual)
                    ? actual
                    : int.Parse(hecho, CultureInfo.InvariantCulture);
            }
            if (fila == null)
            {
                // A missing row leaves no marker, so the same movement can be applied later once
                // the row exists.
                return null;
            }
            // A stock value that is not numeric counts as 0.
            int previo = int.TryParse(Consulta.Texto(fila[columna]), out int leido) ? leido : 0;
            // For example, a stock of 3 with delta -5 becomes max(0, -2) = 0. With p_fijar set to
            // 7 the result is 7 and the delta is ignored.
            int nuevo = Math.Max(0, fijar ?? previo + delta);
            Actualizar(quien, tabla, fila, new JsonObject { [columna] = nuevo });
            // The marker stores the new stock and is written only after the update succeeds.
            _db.Escribir(clave, nuevo.ToString(CultureInfo.InvariantCulture));
            return nuevo;
        });
        if (stock is not { } valor)
        {
            // Null means the row was not found in this company and no marker existed.
            return ErrorPostgrest(404, "P0002", "registro_no_encontrado");
        }
        return Json(JsonValue.Create(valor));
    }

    /// <summary>El siguiente número de orden del día: FS-aaaammdd-nnn.</summary>
    private IResult SiguienteFolio(string empresa, string fecha)
    {
        // The date must be exactly eight digits, form a valid calendar date, and fall within two
        // days of the server's local date in either direction.
        if (!Regex.IsMatch(fecha, "^\\d{8}$")
            || !DateTime.TryParseExact(fecha, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dia)
            || Math.Abs((dia - DateTime.Today).TotalDays) > 2)
        {
            return ErrorPostgrest(400, "22023", "fecha_invalida");
        }

        // A date given as yyyyMMdd becomes the prefix FS-yyyyMMdd-, followed by the sequence
        // number.
        string prefijo = "FS-" + fecha + "-";
        int numero = _db.Escribir(() =>
        {
            // Finds the highest sequence already used on this company's orders. A suffix that
            // isn't plain digits counts as 0, and no match at all gives 0.
            int mayor = _db.Filas("dispositivos")
                .Where(f => Consulta.Texto(f["empresa_id"]) == empresa)
                .Select(f => Consulta.Texto(f["numeroorden"]))
                .Where(o => o.StartsWith(prefijo, StringComparison.Ordinal))
                .Select(o => int.TryParse(o.AsSpan(prefijo.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max();
            string clave = "folio:" + empresa + ":" + fecha;
            // The counter is kept per company and date. A stored 4 with a highest existing 6 gives
            // 7; a stored 9 with a highest existing 6 gives 10.
            int siguiente = Math.Max(int.TryParse(_db.Leer(clave), out int guardado) ? guardado : 0, mayor) + 1;
            _db.Escribir(clave, siguiente.ToString(CultureInfo.InvariantCulture));
            return siguiente;
        });
        // D3 pads to three digits, so 7 becomes 007. Numbers above 999 simply show more digits.
        return Json(JsonValue.Create(prefijo + numero.ToString("D3", CultureInfo.InvariantCulture)));
    }

    /// <summary>Guarda la fila de la clave, reemplazando la que ya hubiera.</summary>
    private void GuardarPorClave(string tabla, string columna, long valor, JsonObject datos)
    {
        // The lookup and the save share one write block.
        _db.Escribir(() =>
        {
            // The key column is set before the lookup, so the saved row always carries it.
            datos[columna] = valor;
            JsonObject? previa = _db.Primera(tabla, f => Consulta.Texto(f[columna]) == valor.ToString());
            // An existing row keeps its id and is overwritten in full; otherwise a new id is
            // assigned.
            long id = previa != null && Id(previa) is { } existente ? existente : _db.NuevoId(tabla);
            datos["id"] = id;
            datos["updated_at"] = BaseServidor.Ahora();
            _db.Guardar(tabla, id, datos);
            return true;
        });
    }

    /// <summary>
    /// Matching compares text, so a stored 15 matches the key 15 whether it was saved as a number
    /// or as a string.
    /// </summary>
    private JsonArray FilasPorClave(string tabla, string columna, long valor)
    {
        var filas = new JsonArray();
        foreach (JsonObject f in _db.Filas(tabla).Where(f => Consulta.Texto(f[columna]) == valor.ToString()))
        {
            filas.Add(f);
        }
        return filas;
    }

    /// <summary>
    /// Deletes every row with the key and skips rows without a readable id. No audit entry is
    /// written here.
    /// </summary>
    private void BorrarPorClave(string tabla, string columna, long valor)
    {
        _db.Escribir(() =>
        {
            foreach (JsonObject f in _db.Filas(tabla).Where(f => Consulta.Texto(f[columna]) == valor.ToString()))
            {
                if (Id(f) is { } id)
                {
                    _db.Borrar(tabla, id);
                }
            }
            return true;
        });
    }
}

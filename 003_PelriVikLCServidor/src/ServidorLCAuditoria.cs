using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// La bitácora: lo que escribiría el disparador de auditoría de Postgres. El programa
/// muestra estas filas en la pantalla de Auditoría, así que lo que quede mal ahí es lo
/// que se ve mal.
/// </summary>
public sealed partial class ServidorLC
{
    /// <summary>
    /// Tables in SinAuditoria are never audited.
    /// </summary>
    private void Auditar(Llamante? quien, string? accion, string tabla, JsonObject? previa, JsonObject? nueva)
    {
        if (SinAuditoria.Contains(tabla))
        {
            return;
        }
        JsonObject? fila = nueva ?? previa;
        // Rows without empresa_id are skipped, except empresas, whose company is its own sync_id.
        if (fila is null || (!fila.ContainsKey("empresa_id") && tabla != "empresas"))
        {
            return;
        }

        // Sin acción es una edición: se comparan los campos, y de lo que cambió sale
        // si fue editar, eliminar, restaurar o desactivar. Lo que cambió queda en
        // `cambios`; en las demás acciones la fila completa va en `datos`.
        JsonObject? cambiosGuardados = null;
        if (accion is null)
        {
            cambiosGuardados = new JsonObject();
            // A null accion requires nueva. Only Actualizar calls with a null accion, and it
            // always passes the new row.
            foreach (var (clave, despues) in nueva!)
            {
                if (IgnorarEnCambios.Contains(clave))
                {
                    continue;
                }
                JsonNode? antes = previa?[clave];
                // A field counts as unchanged only when both its text and its nullness match.
                if (Consulta.Texto(antes) == Consulta.Texto(despues) && Consulta.EsNulo(antes) == Consulta.EsNulo(despues))
                {
                    continue;
                }
                cambiosGuardados[clave] = new JsonObject { ["antes"] = Limpiar(clave, antes), ["despues"] = Limpiar(clave, despues) };
            }
            if (cambiosGuardados.Count == 0)
            {
                // Una edición sin cambios reales no se guarda.
                return;
            }
            // Order matters. A deleted_at change wins over activo: set means ELIMINAR and cleared
            // means RESTAURAR. Otherwise activo turned false is DESACTIVAR, and anything else is
            // EDITAR.
            accion = cambiosGuardados.ContainsKey("deleted_at") && !Consulta.EsNulo(nueva!["deleted_at"])
                ? "ELIMINAR"
                : cambiosGuardados.ContainsKey("deleted_at") ? "RESTAURAR"
                : cambiosGuardados.ContainsKey("activo") && Consulta.Texto(nueva["activo"]) == "false" ? "DESACTIVAR"
                : "EDITAR";
        }

        // An empty company id falls back to the server's company, or to "" before setup.
        string? empresa = tabla == "empresas" ? Consulta.Texto(fila["sync_id"]) : Consulta.Texto(fila["empresa_id"]);
        if (empresa.Length == 0)
        {
            empresa = EmpresaId ?? string.Empty;
        }

        // Postgres guarda la etiqueta ya calculada, y la pantalla la muestra tal cual.
        string? etiqueta = Campo("numeroorden") ?? Persona("nombre", "apellido") ?? Campo("concepto") ?? Campo("descripcion") ?? Campo("folio")
            ?? Campo("titulo") ?? Persona("marca", "modelo") ?? Campo("permiso");
        // The first non-empty candidate wins. Longer labels are cut to 200 characters.
        if (etiqueta is not null && etiqueta.Length > 200)
        {
            etiqueta = etiqueta[..200];
        }

        // Los datos completos solo se guardan cuando no hubo campos por editar, que es
        // cuando vienen el alta, la baja o la eliminación definitiva.
        long idAuditoria = _db.NuevoId("auditoria");
        // registro_id is the row id, or its sync_id when the row has no id.
        _db.Guardar("auditoria", idAuditoria, new JsonObject
        {
            ["id"] = idAuditoria,
            ["empresa_id"] = empresa,
            ["usuario_id"] = quien?.CuentaId,
            ["usuario_nombre"] = quien is null ? "Sistema" : quien.Nombre is { Length: > 0 } n ? n : "Usuario",
            ["usuario_rol"] = quien?.Rol,
            ["accion"] = accion,
            ["tabla"] = tabla,
            ["registro_id"] = Consulta.EsNulo(fila["id"])
                ? Campo("sync_id")
                : Consulta.Texto(fila["id"]),
            ["etiqueta"] = etiqueta,
            ["descripcion"] = null,
            ["cambios"] = accion is "EDITAR" or "ELIMINAR" or "RESTAURAR" or "DESACTIVAR"
                ? cambiosGuardados : null,
            ["datos"] = cambiosGuardados is null ? LimpiarFila(fila) : null,
            ["origen"] = "windows",
            ["ip"] = null,
            ["user_agent"] = null,
            ["created_at"] = BaseServidor.Ahora()
        });

        // text en la base: vacío queda null.
        string? Campo(string k) => Consulta.EsNulo(fila[k]) ? null : Consulta.Texto(fila[k]).Trim() is { Length: > 0 } t ? t : null;
        // Gives both parts joined by a space, or whichever one exists.
        string? Persona(string a, string b) => Campo(a) is { } x && Campo(b) is { } y ? $"{x} {y}" : Campo(a) ?? Campo(b);
    }

    /// <summary>Lo sensible se enmascara antes de llegar a la bitácora.</summary>
    private static JsonNode? Limpiar(string clave, JsonNode? valor)
    {
        // Matched on the key name, ignoring case. "contrasena_enc" and "pin" are masked, but
        // "pin_enc" is not, since pin must be the whole name.
        if (ClaveSensible.IsMatch(clave))
        {
            return "••••";
        }
        // Los textos largos se cortan a 300 caracteres.
        if (valor is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.ToString() is { Length: > 300 } largo)
        {
            return largo[..300] + "…";
        }
        return valor?.DeepClone();
    }

    private static JsonObject LimpiarFila(JsonObject fila)
    {
        var salida = new JsonObject();
        foreach (var (clave, valor) in fila)
        {
            // Timestamps and sync_id are left out of datos.
            if (clave is "updated_at" or "created_at" or "sync_id")
            {
                continue;
            }
            salida[clave] = Limpiar(clave, valor);
        }
        return salida;
    }
}

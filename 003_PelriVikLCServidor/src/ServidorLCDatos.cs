using System.Globalization;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Lo que se apila encima de las escrituras: el id, las fechas y los registros, y las
/// reglas que tendría un disparador de Postgres. Va aparte del código de HTTP para
/// que no se mezcle la forma de hablar por la red con la forma de guardar.
/// </summary>
public sealed partial class ServidorLC
{
    /// <summary>Choque de claves: se responde como el 23505 de Postgres.</summary>
    private sealed class ConflictoException(string mensaje) : Exception(mensaje);

    /// <returns>El id de la fila, o null si viene vacío o no se puede leer.</returns>
    public static long? Id(JsonObject fila) =>
        fila["id"] is JsonValue v && v.TryGetValue<long>(out long id) ? id
        : fila["id"] is JsonValue s && long.TryParse(s.ToString(), out long sid) ? sid
        : null;

    /// <summary>
    /// La fila que se actualiza en vez de insertar, como hace una cláusula de Postgres:  Prefer: resolution=merge-duplicates.
    ///
    /// Se casa por las columnas de on_conflict, que si no vienen son el id.
    ///
    /// Si alguna columna de la llave viene sin valor no hay nada que comparar —igual que
    /// en Postgres, donde null no es igual a nada— y se inserta una fila nueva.
    /// </summary>
    private JsonObject? BuscarPor(string tabla, JsonObject fila, string[] columnas)
    {
        // Example: with on_conflict=empresa_id,rol and rol null in the body, nothing is matched
        // and the row is inserted.
        return columnas.Any(c => Consulta.EsNulo(fila[c])) ? null
        : _db.Primera(tabla, f => columnas.All(c => !Consulta.EsNulo(f[c])
            && Consulta.CompararValores(f[c], Consulta.Texto(fila[c])) == 0));
    }

    private JsonObject Insertar(Llamante quien, string tabla, JsonObject fila)
    {
        string ahora = BaseServidor.Ahora();
        long id;
        // A supplied id above 0 is kept. A missing, zero, negative or unreadable id gets a new
        // one.
        if (Id(fila) is { } previsto && previsto > 0)
        {
            id = previsto;
            // Dos filas con el mismo id romperían la selección por id, que es la que el
            // programa usa para leer. Postgres lo evitaba solo con la clave primaria.
            if (_db.Fila(tabla, id) is not null)
            {
                throw new ConflictoException($"duplicate key value violates unique constraint \"{tabla}_pkey\"");
            }
        }
        else
        {
            id = _db.NuevoId(tabla);
            fila["id"] = id;
        }

        // A supplied created_at is kept. updated_at is set only when the column is already
        // present, so rows without it do not gain one.
        if (Consulta.EsNulo(fila["created_at"]))
        {
            fila["created_at"] = ahora;
        }
        if (fila.ContainsKey("updated_at"))
        {
            fila["updated_at"] = ahora;
        }
        // Una fila que trae empresa_id vacío se queda con la empresa del servidor.
        if (fila.ContainsKey("empresa_id") && string.IsNullOrEmpty(Consulta.Texto(fila["empresa_id"])) && EmpresaId is { } empresaDueña)
        {
            fila["empresa_id"] = empresaDueña;
        }

        // Disparadores runs before RevisarUnicas so computed values are what get checked. Both run
        // before Guardar, so this row is not saved on conflict.
        Disparadores(tabla, fila, null);
        RevisarUnicas(tabla, fila, id);
        _db.Guardar(tabla, id, fila);
        Auditar(quien, "CREAR", tabla, null, fila);
        return fila;
    }

    /// <summary>PostgREST solo actualiza lo que viene en el cuerpo y deja el resto como estaba.</summary>
    private JsonObject Actualizar(Llamante quien, string tabla, JsonObject previa, JsonObject cambios)
    {
        // Id reads a number or a numeric string, so 12 and "12" both give 12.
        if (Id(previa) is not { } id)
        {
            throw new ConflictoException("fila sin id");
        }
        // Changes are applied to a copy, so previa keeps the old values for the triggers and the
        // audit.
        var fila = (JsonObject)previa.DeepClone();
        foreach (var (clave, valor) in cambios)
        {
            // An id in the body is ignored, so an update cannot move a row to another id.
            if (clave == "id")
            {
                continue;
            }
            fila[clave] = valor?.DeepClone();
        }

        if (fila.ContainsKey("updated_at"))
        {
            fila["updated_at"] = BaseServidor.Ahora();
        }
        // A created_at sent as null is restored from the previous row.
        if (Consulta.EsNulo(fila["created_at"]) && !Consulta.EsNulo(previa["created_at"]))
        {
            fila["created_at"] = previa["created_at"]!.DeepClone();
        }

        Disparadores(tabla, fila, previa);
        RevisarUnicas(tabla, fila, id);
        _db.Guardar(tabla, id, fila);
        Auditar(quien, null, tabla, previa, fila);
        return fila;
    }

    /// <summary>
    /// Revisa las combinaciones que no pueden repetirse aunque les cambie el sync_id.
    /// La propia fila, con su mismo id, no cuenta como duplicada.
    /// </summary>
    private void RevisarUnicas(string tabla, JsonObject fila, long id)
    {
        // sync_id must be unique per table. An empty or missing sync_id is not checked.
        if (fila["sync_id"] is JsonValue s)
        {
            string sync = s.ToString();
            if (sync is { Length: > 0 } && _db.Existe(tabla, f =>
                Id(f) != id && f["sync_id"]?.ToString() == sync))
            {
                throw new ConflictoException($"duplicate key value violates unique constraint \"{tabla}_sync_id_key\"");
            }
        }
        // Applies only when the row has every column listed. Values are compared as text.
        if (Unicas.TryGetValue(tabla, out string[]? cols) && cols.All(fila.ContainsKey)
            && _db.Existe(tabla, f => Id(f) != id && cols.All(c => Consulta.Texto(f[c]) == Consulta.Texto(fila[c]))))
        {
            throw new ConflictoException($"duplicate key value violates unique constraint \"{tabla}_pkey\"");
        }
    }

    /// <summary>
    /// Lo que haría el respectivo disparador de Postgres al guardar.
    /// </summary>
    private static void Disparadores(string tabla, JsonObject fila, JsonObject? previa)
    {
        switch (tabla)
        {
            case "venta_items":
                // subtotal = preciounitario * cantidad, calculado acá y no con lo que
                // mande cada equipo.
                if (fila.ContainsKey("preciounitario") && fila.ContainsKey("cantidad"))
                {
                    // Example: preciounitario 12.5 and cantidad 3 store a subtotal of 37.5. A
                    // value that cannot be parsed counts as 0. The product is computed in decimal
                    // and stored as double.
                    decimal precio = decimal.TryParse(Consulta.Texto(fila["preciounitario"]), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
                    decimal cant = decimal.TryParse(Consulta.Texto(fila["cantidad"]), NumberStyles.Float, CultureInfo.InvariantCulture, out var c) ? c : 0;
                    fila["subtotal"] = (double)(precio * cant);
                }
                break;
            case "chat_mensajes":
                if (previa is null)
                {
                    // En el alta se normalizan los correos y el texto; la fecha y la
                    // lectura las pone el servidor.
                    fila["de_correo"] = Consulta.Texto(fila["de_correo"]).Trim().ToLowerInvariant();
                    fila["para_correo"] = Consulta.Texto(fila["para_correo"]).Trim().ToLowerInvariant();
                    fila["texto"] = Consulta.Texto(fila["texto"]).Trim();
                    fila["created_at"] = BaseServidor.Ahora();
                    fila["leido_at"] = null;
                }
                else
                {
                    // En la edición solo puede cambiar leido_at: lo demás queda como estaba.
                    foreach (string campo in new[] { "empresa_id", "de_correo", "de_nombre", "para_correo", "texto", "created_at" })
                    {
                        // Copied back from previa, so a sent value for these fields is discarded.
                        fila[campo] = previa[campo]?.DeepClone();
                    }
                    // Un mensaje ya leído no vuelve a quedar sin leer.
                    if (!Consulta.EsNulo(previa["leido_at"]))
                    {
                        fila["leido_at"] = previa["leido_at"]!.DeepClone();
                    }
                }
                break;
        }
    }
}

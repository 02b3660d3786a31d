/*
 * Persists the server's data in one SQLite file: synced tables kept as JSON rows in a shared table
 * keyed by table name and id, loose key/value entries, accounts and refresh sessions. Each table's
 * rows are loaded lazily into an in-memory sorted cache, and writes update disk first and the
 * cache second. All access goes through one connection and one lock. The current transaction is
 * held in a field that every command picks up, so several writes run inside Escribir commit or
 * roll back together. NuevoId, Guardar and Borrar take no lock of their own; inside Escribir they
 * run under its lock and transaction.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Base propia del servidor: SQLite por debajo para las tablas sincronizadas —ids enteros
/// únicos, versión creciente al tocar cada tabla—, más lo que hay que persistir en el
/// servidor: cuentas y sesiones. Las filas se guardan como JSON por nombre de campo
/// (no por orden), así columnas nuevas no obligan a recrear nada.
/// </summary>
public sealed class BaseServidor : IDisposable
{
    /// <summary>
    /// A single connection is shared by every method, so it is only used while _candado is held.
    /// </summary>
    private readonly SqliteConnection _cx;
    private readonly object _candado = new();

    /// <summary>
    /// Filled per table on first access by Tabla and emptied entirely when a transaction rolls
    /// back, so it reloads from disk afterwards.
    /// </summary>
    private readonly Dictionary<string, SortedDictionary<long, JsonObject>> _tablas =
        new(StringComparer.Ordinal);                   // caché en memoria, tabla → id → fila

    /// <summary>
    /// Kept only in memory, so every table counts from zero again after a restart.
    /// </summary>
    private readonly Dictionary<string, long> _versiones = new(StringComparer.Ordinal);

    /// <summary>
    /// Non-null only while Escribir runs its action; Comando attaches it to each new command so
    /// nested writes join the same transaction.
    /// </summary>
    private SqliteTransaction? _tx;

    public string CarpetaArchivos { get; }

    public BaseServidor(string carpetaDatos)
    {
        Directory.CreateDirectory(carpetaDatos);
        CarpetaArchivos = Path.Combine(carpetaDatos, "archivos");
        Directory.CreateDirectory(CarpetaArchivos);
        // The database file and the "archivos" folder both live under carpetaDatos, which is
        // created first if missing.
        _cx = new SqliteConnection($"Data Source={Path.Combine(carpetaDatos, "pelrivik_lc.db")}");
        _cx.Open();
        // Switches SQLite to write-ahead logging; the schema below uses IF NOT EXISTS, so
        // reopening an existing database leaves its data intact.
        Ejecutar("PRAGMA journal_mode=WAL;");
        Ejecutar(@"
CREATE TABLE IF NOT EXISTS filas (
    tabla TEXT NOT NULL, id INTEGER NOT NULL, datos TEXT NOT NULL,
    PRIMARY KEY (tabla, id));
CREATE TABLE IF NOT EXISTS secuencias (tabla TEXT PRIMARY KEY, ultimo INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS kv (clave TEXT PRIMARY KEY, valor TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS cuentas (
    id TEXT PRIMARY KEY, correo TEXT NOT NULL UNIQUE COLLATE NOCASE, hash TEXT NOT NULL,
    creada TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sesiones (refresh TEXT PRIMARY KEY, cuenta TEXT NOT NULL, creada TEXT NOT NULL);
");
    }

    private SqliteCommand Comando()
    {
        var cmd = _cx.CreateCommand();
        cmd.Transaction = _tx;
        return cmd;
    }

    /// <summary>
    /// The offset is written as a literal +00:00 because the time is always UTC; the invariant
    /// culture keeps the digits and separators independent of the machine's locale.
    /// </summary>
    public static string Ahora() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'",
        CultureInfo.InvariantCulture);

    private void Ejecutar(string sql, params (string, object?)[] ps)
    {
        using var cmd = Comando();
        cmd.CommandText = sql;
        // Null values are bound as DBNull.Value so they reach SQLite as NULL.
        foreach (var (nombre, valor) in ps) cmd.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private object? Escalar(string sql, params (string, object?)[] ps)
    {
        using var cmd = Comando();
        cmd.CommandText = sql;
        foreach (var (nombre, valor) in ps) cmd.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        var v = cmd.ExecuteScalar();
        // Both a missing row (ExecuteScalar returns null) and a NULL column come back as null,
        // which lets callers test with "is long" or "as string".
        return v is DBNull ? null : v;
    }

    // ---------------------------------------------------------------
    // Tablas sincronizadas
    // ---------------------------------------------------------------

    private SortedDictionary<long, JsonObject> Tabla(string tabla)
    {
        // Callers must already hold _candado, because this reads and fills the shared cache.
        if (_tablas.TryGetValue(tabla, out var ya)) return ya;
        var filas = new SortedDictionary<long, JsonObject>();
        using (var cmd = Comando())
        {
            cmd.CommandText = "SELECT id, datos FROM filas WHERE tabla = $t";
            cmd.Parameters.AddWithValue("$t", tabla);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (JsonNode.Parse(r.GetString(1)) is JsonObject o) filas[r.GetInt64(0)] = o;
        }
        _tablas[tabla] = filas;
        return filas;
    }

    /// <summary>Copias de todas las filas guardadas de la tabla (orden por Id).</summary>
    public List<JsonObject> Filas(string tabla)
    {
        // Deep clones keep callers from changing the cached rows; SortedDictionary yields them in
        // ascending id order.
        lock (_candado)
            return Tabla(tabla).Values.Select(o => (JsonObject)o.DeepClone()).ToList();
    }

    public bool Existe(string tabla, Func<JsonObject, bool> condicion)
    {
        // The condition sees the cached objects themselves, not copies.
        lock (_candado) return Tabla(tabla).Values.Any(condicion);
    }

    public JsonObject? Primera(string tabla, Func<JsonObject, bool> condicion)
    {
        lock (_candado) return Tabla(tabla).Values.FirstOrDefault(condicion)?.DeepClone() as JsonObject;
    }

    public JsonObject? Fila(string tabla, long id)
    {
        lock (_candado) return Tabla(tabla).TryGetValue(id, out var o) ? (JsonObject)o.DeepClone() : null;
    }

    /// <summary>Varias escrituras dentro de una transacción: todo o nada.
    /// Si la transacción ya está abierta, se une a ella en vez de abrir otra:
    /// SQLite no admite anidadas.</summary>
    public T Escribir<T>(Func<T> accion)
    {
        lock (_candado)
        {
            // Re-entry on the same thread works because lock is reentrant; the inner action just
            // runs inside the outer transaction, which alone commits.
            if (_tx != null) return accion();
            _tx = _cx.BeginTransaction();
            try
            {
                var v = accion();
                _tx.Commit();
                return v;
            }
            catch
            {
                _tx.Rollback();
                // Guardar and Borrar update the cache as they go, so after a rollback it may hold
                // rows that never reached disk.
                _tablas.Clear();                       // lo de la caché podía no haber llegado a disco
                throw;
            }
            finally
            {
                _tx.Dispose();
                _tx = null;
            }
        }
    }

    /// <summary>El siguiente Id de la tabla: max(último pedido, mayor Id guardado) + 1.</summary>
    public long NuevoId(string tabla)
    {
        // Example: secuencias holds 7 and the largest cached id is 9, so ultimo becomes 9, the
        // result is 10 and 10 is stored. With no sequence row and an empty table the result is 1.
        // Keeping the sequence means ids of deleted rows are not handed out again.
        long ultimo = Escalar("SELECT ultimo FROM secuencias WHERE tabla = $t", ("$t", tabla)) is long x ? x : 0L;
        var filas = Tabla(tabla);
        if (filas.Count > 0) ultimo = Math.Max(ultimo, filas.Keys.Max());
        var nuevo = ultimo + 1;
        Ejecutar("INSERT INTO secuencias(tabla, ultimo) VALUES($t, $u) ON CONFLICT(tabla) DO UPDATE SET ultimo = $u",
            ("$t", tabla), ("$u", nuevo));
        return nuevo;
    }

    public void Guardar(string tabla, long id, JsonObject fila)
    {
        // Insert or replace by (tabla, id); the JSON keeps fields by name.
        Ejecutar("INSERT INTO filas(tabla, id, datos) VALUES($t, $i, $d) ON CONFLICT(tabla, id) DO UPDATE SET datos = $d",
            ("$t", tabla), ("$i", id), ("$d", fila.ToJsonString()));
        // A clone goes into the cache, so later edits to the caller's object do not change it.
        Tabla(tabla)[id] = (JsonObject)fila.DeepClone();
        Tocar(tabla);
    }

    public void Borrar(string tabla, long id)
    {
        Ejecutar("DELETE FROM filas WHERE tabla = $t AND id = $i", ("$t", tabla), ("$i", id));
        Tabla(tabla).Remove(id);
        Tocar(tabla);
    }

    /// <summary>
    /// A table's version starts at 1 on its first write and grows by one with each Guardar or
    /// Borrar.
    /// </summary>
    private void Tocar(string tabla) =>
        _versiones[tabla] = _versiones.TryGetValue(tabla, out var v) ? v + 1 : 1;

    /// <summary>Versión de cada tabla tocada desde el arranque (las que no figuran no han cambiado).</summary>
    public Dictionary<string, long> Versiones()
    {
        // Returns a copy so the caller can enumerate it without holding the lock.
        lock (_candado) return new Dictionary<string, long>(_versiones);
    }

    // ---------------------------------------------------------------
    // Datos sueltos (kv)
    // ---------------------------------------------------------------

    public string? Leer(string clave)
    {
        lock (_candado) return Escalar("SELECT valor FROM kv WHERE clave = $c", ("$c", clave)) as string;
    }

    public void Escribir(string clave, string valor)
    {
        lock (_candado)
            Ejecutar("INSERT INTO kv(clave, valor) VALUES($c, $v) ON CONFLICT(clave) DO UPDATE SET valor = $v",
                ("$c", clave), ("$v", valor));
    }

    public void BorrarClave(string clave)
    {
        lock (_candado) Ejecutar("DELETE FROM kv WHERE clave = $c", ("$c", clave));
    }

    // ---------------------------------------------------------------
    // Cuentas y sesiones
    // ---------------------------------------------------------------

    public sealed record Cuenta(string Id, string Correo, string Hash, string Creada);

    public Cuenta? CuentaPorCorreo(string correo)
    {
        // The input is trimmed and compared case-insensitively, matching how CrearCuenta stores
        // addresses.
        lock (_candado) return LeerCuenta("SELECT id, correo, hash, creada FROM cuentas WHERE correo = $c COLLATE NOCASE",
            ("$c", correo.Trim()));
    }

    public Cuenta? CuentaPorId(string id)
    {
        lock (_candado) return LeerCuenta("SELECT id, correo, hash, creada FROM cuentas WHERE id = $c", ("$c", id));
    }

    private Cuenta? LeerCuenta(string sql, (string, object?) p)
    {
        using var cmd = Comando();
        cmd.CommandText = sql;
        // Unlike Ejecutar, the value is bound as given, without mapping null to DBNull; only the
        // first matching row is read.
        cmd.Parameters.AddWithValue(p.Item1, p.Item2);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new Cuenta(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)) : null;
    }

    public int ContarCuentas()
    {
        // COUNT(*) comes back from SQLite as a 64-bit integer, hence the conversion.
        lock (_candado) return Convert.ToInt32(Escalar("SELECT COUNT(*) FROM cuentas"));
    }

    /// <param name="correo">Se guarda en minúsculas (la unicidad ya es case-insensitive gracias al COLLATE NOCASE).</param>
    public Cuenta CrearCuenta(string correo, string hash)
    {
        // The email is trimmed and lowercased; the UNIQUE NOCASE column makes a second account
        // with the same address fail the insert with an exception.
        var c = new Cuenta(Guid.NewGuid().ToString(), correo.Trim().ToLowerInvariant(), hash, Ahora());
        lock (_candado)
            Ejecutar("INSERT INTO cuentas(id, correo, hash, creada) VALUES($i, $c, $h, $f)",
                ("$i", c.Id), ("$c", c.Correo), ("$h", c.Hash), ("$f", c.Creada));
        return c;
    }

    /// <summary>Cambiar el hash cierra todas las sesiones de esa cuenta.</summary>
    public void CambiarHash(string id, string hash)
    {
        lock (_candado)
        {
            Ejecutar("UPDATE cuentas SET hash = $h WHERE id = $i", ("$h", hash), ("$i", id));
            // Removing the refresh tokens means CuentaDeSesion returns null for every earlier
            // session of that account.
            Ejecutar("DELETE FROM sesiones WHERE cuenta = $i", ("$i", id));
        }
    }

    public string NuevaSesion(string cuenta)
    {
        // 32 random bytes become a 64-character lowercase hex token, which is also the table's
        // primary key.
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        lock (_candado)
            Ejecutar("INSERT INTO sesiones(refresh, cuenta, creada) VALUES($r, $c, $f)",
                ("$r", refresh), ("$c", cuenta), ("$f", Ahora()));
        return refresh;
    }

    public string? CuentaDeSesion(string refresh)
    {
        lock (_candado) return Escalar("SELECT cuenta FROM sesiones WHERE refresh = $r", ("$r", refresh)) as string;
    }

    public void CerrarSesion(string refresh)
    {
        lock (_candado) Ejecutar("DELETE FROM sesiones WHERE refresh = $r", ("$r", refresh));
    }

    /// <summary>
    /// Closes the connection; the in-memory cache and versions are simply dropped.
    /// </summary>
    public void Dispose() => _cx.Dispose();
}

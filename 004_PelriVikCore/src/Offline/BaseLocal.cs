using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace PelriVik.Core.Offline;
/// <summary>
/// Base de datos local del usuario (SQLite) para el trabajo sin conexión.
/// Guarda una fila por cada registro con su JSON, la "pendiente" de subir y
/// la cola de movimientos a enviar. Es la pieza central de la función offline.
/// </summary>
public sealed class BaseLocal : IDisposable
{
    private SqliteConnection? _cx;
    private SqliteTransaction? _tx;
    private readonly object _lock = new();

    private const string ColumnasFila = "clave, id, json, pendiente, version, borrado";

    /// <summary>UID con el que está abierta la base (o null si está cerrada).</summary>
    public string? UsuarioAbierto { get; private set; }

    /// <summary>Carpeta donde se guardan las bases locales de la app.</summary>
    public static string Carpeta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelriVikLC", "offline");

    /// <summary>
    /// Abre la base del usuario <paramref name="uid"/>, creando el fichero y las
    /// tablas si hace falta. Una base por usuario, para que varios empleados del
    /// mismo equipo no se vean ni mezclen sus datos pendientes.
    /// </summary>
    public void Abrir(string uid)
    {
        lock (_lock)
        {
            // Opening again for the same user keeps the current connection; a different uid closes
            // the previous base first.
            if (UsuarioAbierto == uid && _cx is not null)
                return;

            CerrarSinLock();
            Directory.CreateDirectory(Carpeta);
            // Only letters, digits and '-' are kept, so the uid cannot add path separators to the
            // file name. Two uids that differ only in removed characters share the same file.
            var seguro = new string([.. uid.Where(ch => char.IsLetterOrDigit(ch) || ch == '-')]);
            var ruta = Path.Combine(Carpeta, $"{seguro}.db");

            _cx = new SqliteConnection($"Data Source={ruta}");
            _cx.Open();

            // WAL journaling lets readers run while one write is in progress. Every CREATE uses IF
            // NOT EXISTS, so this runs on every open without touching existing data.
            Ejecutar(@"
PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS filas (
    tabla     TEXT    NOT NULL,
    clave     TEXT    NOT NULL,
    id        INTEGER,
    json      TEXT    NOT NULL,
    pendiente INTEGER NOT NULL DEFAULT 0,
    version   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (tabla, clave));
CREATE INDEX IF NOT EXISTS ix_filas_id ON filas (tabla, id);
CREATE TABLE IF NOT EXISTS cola (
    tabla    TEXT    NOT NULL,
    clave    TEXT    NOT NULL,
    creado   TEXT    NOT NULL,
    intentos INTEGER NOT NULL DEFAULT 0,
    error    TEXT,
    PRIMARY KEY (tabla, clave));
CREATE TABLE IF NOT EXISTS ids_temporales (
    tabla       TEXT    NOT NULL,
    id_temporal INTEGER NOT NULL,
    id_real     INTEGER NOT NULL,
    PRIMARY KEY (tabla, id_temporal));
CREATE TABLE IF NOT EXISTS kv (
    clave TEXT PRIMARY KEY,
    valor TEXT);
CREATE TABLE IF NOT EXISTS movimientos_stock (
    id       TEXT    PRIMARY KEY,
    tabla    TEXT    NOT NULL,
    clave    TEXT    NOT NULL,
    delta    INTEGER NOT NULL,
    creado   TEXT    NOT NULL,
    intentos INTEGER NOT NULL DEFAULT 0,
    error    TEXT);");

            // Migración no destructiva: añade la columna "borrado" si la base es
            // anterior a añadir el borrado en local (ALTER, para no tener que
            // recrear la tabla ni perder datos).
            if (Escalar("SELECT COUNT(*) FROM pragma_table_info('filas') WHERE name = 'borrado'") is long n
                && n == 0)
                Ejecutar("ALTER TABLE filas ADD COLUMN borrado INTEGER NOT NULL DEFAULT 0");

            // This is set only after the schema steps succeed, so a failed open does not report
            // the user as open.
            UsuarioAbierto = uid;
        }
    }

    /// <summary>Cierra la base (al cerrar sesión).</summary>
    public void Cerrar()
    {
        lock (_lock) CerrarSinLock();
    }

    private void CerrarSinLock()
    {
        _cx?.Dispose();
        _cx = null;
        UsuarioAbierto = null;
    }

    public void Dispose() => Cerrar();

    /// <summary>
    /// Every helper goes through this property, so using the base before Abrir, or after Cerrar,
    /// throws instead of failing on a null connection.
    /// </summary>
    private SqliteConnection Cx => _cx
        ?? throw new InvalidOperationException("La base local no está abierta (no hay sesión).");

    // ------------------------------------------------------------------
    // Utilidades
    // ------------------------------------------------------------------

    private void Ejecutar(string sql, params (string, object?)[] parametros)
    {
        using var c = Cx.CreateCommand();
        // Commands join the transaction opened by EnTransaccion when one exists; SQLite rejects
        // commands on a connection with an active transaction unless they carry it.
        c.Transaction = _tx;
        c.CommandText = sql;
        foreach (var (n, v) in parametros) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        c.ExecuteNonQuery();
    }

    private object? Escalar(string sql, params (string, object?)[] parametros)
    {
        using var c = Cx.CreateCommand();
        c.Transaction = _tx;
        c.CommandText = sql;
        foreach (var (n, v) in parametros) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        var r = c.ExecuteScalar();
        // A NULL result is returned as null, so callers can use "is long" and "as string" checks.
        return r is DBNull ? null : r;
    }

    private List<FilaLocal> LeerFilas(string sql, params (string, object?)[] parametros)
    {
        using var c = Cx.CreateCommand();
        c.Transaction = _tx;
        c.CommandText = sql;
        foreach (var (n, v) in parametros) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        using var r = c.ExecuteReader();
        var lista = new List<FilaLocal>();
        while (r.Read())
            lista.Add(new FilaLocal(r.GetString(0), r.IsDBNull(1) ? null : r.GetInt64(1),
                r.GetString(2), r.GetInt64(3) != 0, r.GetInt64(4), r.GetInt64(5) != 0));
        return lista;
    }

    /// <summary>
    /// Ejecuta <paramref name="accion"/> dentro de una transacción (si ya hay
    /// una abierta la reutiliza). Garantiza que los datos y la cola de un cambio
    /// se escriben juntos o no se escribe ninguno.
    /// </summary>
    private void EnTransaccion(Action accion)
    {
        // A nested call runs inside the outer transaction and does not commit, so only the
        // outermost caller commits. If the action throws, the transaction is disposed without
        // Commit, which rolls back.
        if (_tx is not null)
        {
            accion();
            return;
        }
        using var tx = Cx.BeginTransaction();
        _tx = tx;
        try
        {
            accion();
            tx.Commit();
        }
        finally
        {
            // This is cleared in finally so that commands after a failure do not attach to a
            // disposed transaction.
            _tx = null;
        }
    }

    // ------------------------------------------------------------------
    // Datos de las tablas
    // ------------------------------------------------------------------

    /// <summary>
    /// Filas VIVAS de la tabla <paramref name="tabla"/> (las marcadas como borradas
    /// no cuentan). Las borradas pendientes de subir siguen existiendo para el
    /// sincronizador — usa <see cref="ListarConBorradas"/> en ese caso.
    /// </summary>
    public List<FilaLocal> Listar(string tabla)
    {
        lock (_lock)
            return LeerFilas(
                "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND borrado = 0",
                ("$t", tabla));
    }

    /// <summary>Todas las filas, incluidas las borradas pendientes de subir (para el sincronizador).</summary>
    public List<FilaLocal> ListarConBorradas(string tabla)
    {
        lock (_lock)
            return LeerFilas(
                "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t",
                ("$t", tabla));
    }

    /// <summary>Busca una fila por su clave estable, o null si no existe.</summary>
    public FilaLocal? PorClave(string tabla, string clave)
    {
        lock (_lock)
            return LeerFilas(
                "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND clave = $c",
                ("$t", tabla), ("$c", clave)).FirstOrDefault();
    }

    /// <summary>
    /// Busca una fila VIVA por su id (o su id temporal). Null si no existe o
    /// está marcada como borrada.
    /// </summary>
    public FilaLocal? PorId(string tabla, long id)
    {
        lock (_lock)
        {
            var f = LeerFilas(
                "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND id = $i AND borrado = 0",
                ("$t", tabla), ("$i", id)).FirstOrDefault();
            // A non-negative id is a real id and has no mapping to look up, so a miss is final
            // here.
            if (f is not null || id >= 0)
                return f;

            // id negativo que no está tal cual: quizá el id con el que le
            // pedimos el registro es el temporal viejo, ya sustituido por el
            // real. Resolvemos la correspondencia guardada al subir y lo
            // buscamos por su id real.
            if (Escalar(
                    "SELECT id_real FROM ids_temporales WHERE tabla = $t AND id_temporal = $i",
                    ("$t", tabla), ("$i", id)) is long real)
                return LeerFilas(
                    "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND id = $i AND borrado = 0",
                    ("$t", tabla), ("$i", real)).FirstOrDefault();

            return null;
        }
    }

    /// <summary>
    /// Id real (subido al servidor) correspondiente a un id temporal de una
    /// tabla concreta, o null si todavía no se ha subido.
    /// </summary>
    public long? IdReal(string tabla, long idTemporal)
    {
        lock (_lock)
            return Escalar(
                "SELECT id_real FROM ids_temporales WHERE tabla = $t AND id_temporal = $i",
                ("$t", tabla), ("$i", idTemporal)) as long?;
    }

    /// <summary>
    /// Versión sin tabla de <see cref="IdReal"/>: busca el id real en cualquier
    /// tabla. Útil cuando la tabla no se conoce a priori.
    /// </summary>
    public long? IdRealEnCualquierTabla(long idTemporal)
    {
        lock (_lock)
            return Escalar(
                "SELECT id_real FROM ids_temporales WHERE id_temporal = $i LIMIT 1",
                ("$i", idTemporal)) as long?;
    }

    /// <summary>
    /// Si el id es temporal (negativo) y ya se ha subido a Supabase devuelve el
    /// id real guardado en <c>ids_temporales</c>; si no devuelve el mismo id.
    /// </summary>
    public long Resolver(string tabla, long id)
    {
        // Only negative ids are looked up; a mapping missing because the row has not been uploaded
        // yet returns the same temporary id.
        if (id < 0 && IdReal(tabla, id) is long real)
            return real;
        return id;
    }

    /// <summary>
    /// Si no está null lanza <see cref="InvalidOperationException"/> con este
    /// motivo cada vez que se intenta escribir en la base local. Default null =
    /// sin bloqueo.
    /// </summary>
    public static string? BloqueoEscritura { get; set; }

    private static void ExigirEscritura()
    {
        // The check runs before the lock, on the calls that use it, and it applies to every
        // instance because the property is static.
        if (BloqueoEscritura is { } motivo)
            throw new InvalidOperationException(motivo);
    }

    /// <summary>
    /// Inserta o actualiza una fila y la apunta en la cola de movimientos (una
    /// única vez por registro: si ya hay un cambio anterior sin subir, solo se
    /// actualiza el contenido y se borra el error). Devuelve la versión que ha
    /// quedado escrita.
    ///
    /// Si llega con un cambio de stock (<paramref name="deltaStock"/>), lo
    /// apunta en la misma transacción que la fila, para que cuadren siempre.
    /// </summary>
    public long GuardarLocal(string tabla, string clave, long? id, string json, int deltaStock = 0)
    {
        // A write block raises an exception before any transaction opens, so nothing is written.
        ExigirEscritura();
        lock (_lock)
        {
            long version = 0;
            EnTransaccion(() =>
            {
                // The stock row is written in the same transaction as the record, so a failure
                // leaves neither one behind.
                if (deltaStock != 0)
                    Ejecutar(
                        "INSERT INTO movimientos_stock (id, tabla, clave, delta, creado) VALUES ($id, $t, $c, $d, $f)",
                        ("$id", Guid.NewGuid().ToString()),
                        ("$t", tabla), ("$c", clave), ("$d", deltaStock),
                        ("$f", DateTime.UtcNow.ToString("o")));

                // On conflict, borrado is reset to 0, so saving a row that was deleted locally
                // brings it back as a live, pending row. The version rises by 1 on every save. A
                // new row starts at 1, so a saved row never has version 0, which is the value rows
                // taken from the server start with.
                Ejecutar(@"
INSERT INTO filas (tabla, clave, id, json, pendiente, version, borrado) VALUES ($t, $c, $i, $j, 1, 1, 0)
ON CONFLICT (tabla, clave) DO UPDATE SET id = excluded.id, json = excluded.json,
    pendiente = 1, version = filas.version + 1, borrado = 0",
                    ("$t", tabla), ("$c", clave), ("$i", id), ("$j", json));

                // INSERT OR IGNORE keeps a single queue entry per (tabla, clave) and keeps its
                // original creado and intentos; only the error is cleared below.
                Ejecutar(
                    "INSERT OR IGNORE INTO cola (tabla, clave, creado) VALUES ($t, $c, $f)",
                    ("$t", tabla), ("$c", clave), ("$f", DateTime.UtcNow.ToString("o")));

                Ejecutar(
                    "UPDATE cola SET error = NULL WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave));

                // The version is read back inside the transaction. The uploader must hand this
                // value to MarcarSubida.
                version = (long)Escalar(
                    "SELECT version FROM filas WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave))!;
            });
            return version;
        }
    }

    /// <summary>
    /// Marca una fila como borrada en local. Si no tiene id se quita del todo
    /// sin dejar rastro. Si tiene id (real o temporal, que puede estar subiéndose)
    /// se queda como borrada pendiente de subir, y el sincronizador
    /// mandará el borrado cuando tenga conexión.
    /// </summary>
    public void BorrarLocal(string tabla, string clave)
    {
        ExigirEscritura();
        lock (_lock)
        {
            EnTransaccion(() =>
            {
                var id = Escalar(
                    "SELECT id FROM filas WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave)) as long?;

                // A missing row or a row without id was never on the server, so there is nothing
                // to delete remotely. The row and its queue entry are removed outright.
                if (id is null)
                {
                    Ejecutar("DELETE FROM filas WHERE tabla = $t AND clave = $c",
                        ("$t", tabla), ("$c", clave));
                    Ejecutar("DELETE FROM cola WHERE tabla = $t AND clave = $c",
                        ("$t", tabla), ("$c", clave));
                    return;
                }

                // The row is kept with borrado = 1 so that ListarConBorradas still returns it for
                // the uploader. The version bump lets MarcarSubida notice the change if an upload
                // was in flight.
                Ejecutar(
                    "UPDATE filas SET borrado = 1, pendiente = 1, version = version + 1 WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave));

                Ejecutar(
                    "INSERT OR IGNORE INTO cola (tabla, clave, creado) VALUES ($t, $c, $f)",
                    ("$t", tabla), ("$c", clave), ("$f", DateTime.UtcNow.ToString("o")));

                Ejecutar(
                    "UPDATE cola SET error = NULL WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave));
            });
        }
    }

    /// <summary>Quita del todo la fila y su entrada en cola (una vez subido el borrado al servidor).</summary>
    public void ConfirmarBorrado(string tabla, string clave)
    {
        lock (_lock)
        {
            EnTransaccion(() =>
            {
                Ejecutar("DELETE FROM filas WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave));
                Ejecutar("DELETE FROM cola WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave));
            });
        }
    }

    /// <summary>Cambia el JSON de una fila sin tocar el resto (lo usa el sincronizador al corregir referencias a ids temporales).</summary>
    public void ReemplazarJson(string tabla, string clave, string json)
    {
        lock (_lock)
            Ejecutar("UPDATE filas SET json = $j WHERE tabla = $t AND clave = $c",
                ("$t", tabla), ("$c", clave), ("$j", json));
    }

    /// <summary>
    /// Cambia la clave estable de una fila. Si en destino ya había otra fila con
    /// la clave nueva, la que se sobreescribe es la destino, no la que se está
    /// migrando.
    /// </summary>
    public void CambiarClave(string tabla, string claveVieja, string claveNueva)
    {
        // Without this early return, the equal-key case would delete the very row being renamed.
        if (claveVieja == claveNueva)
            return;
        lock (_lock)
            EnTransaccion(() =>
            {
                // Any row already holding the new key is removed first; otherwise the rename would
                // violate the (tabla, clave) primary key.
                Ejecutar("DELETE FROM filas WHERE tabla = $t AND clave = $n",
                    ("$t", tabla), ("$n", claveNueva));
                Ejecutar("UPDATE filas SET clave = $n WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", claveVieja), ("$n", claveNueva));
                // Las entradas de la cola apuntadas a la clave destino se quitan
                // primero para no chocar el renombrado con (tabla, clave).
                Ejecutar("DELETE FROM cola WHERE tabla = $t AND clave = $n",
                    ("$t", tabla), ("$n", claveNueva));
                Ejecutar("UPDATE cola SET clave = $n WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", claveVieja), ("$n", claveNueva));
            });
    }

    /// <summary>
    /// Siguiente id temporal (negativo) para una fila creada sin conexión.
    /// Persistido en la base para no repetirse entre reinicios.
    /// </summary>
    public long SiguienteIdTemporal()
    {
        lock (_lock)
        {
            // The counter is stored as text in kv and counts down from 0: the first call stores
            // and returns -1, then -2. A missing or unparsable value restarts from 0.
            var actual = (long.TryParse(Escalar("SELECT valor FROM kv WHERE clave = 'id_temporal'") as string, out var n)
                ? n : 0) - 1; // -1 la primera vez, -2 la siguiente...
            Ejecutar(
                "INSERT INTO kv (clave, valor) VALUES ('id_temporal', $v) " +
                "ON CONFLICT (clave) DO UPDATE SET valor = excluded.valor",
                ("$v", actual.ToString()));
            return actual;
        }
    }

    /// <summary>
    /// Registra que la fila con la clave dada se subió con éxito en la versión
    /// <paramref name="versionSubida"/>. Si no hubo cambios mientras tanto, la
    /// fila queda sincronizada con <paramref name="jsonServidor"/> y sale de la
    /// cola. Si se hicieron cambios nuevos (la versión es mayor), la fila sigue
    /// "pendiente" con el JSON local pasado por
    /// <paramref name="fijarIdEnJsonLocal"/> y se vuelve a mandar más adelante.
    ///
    /// Cuando el id pasa de temporal a real se guarda la correspondencia en
    /// <c>ids_temporales</c>.
    /// </summary>
    public void MarcarSubida(string tabla, string clave, long versionSubida, long? idReal,
        string jsonServidor, Func<string, string> fijarIdEnJsonLocal)
    {
        lock (_lock)
        {
            EnTransaccion(() =>
            {
                var f = LeerFilas(
                    "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave)).FirstOrDefault();
                // The row was deleted locally, for example by ConfirmarBorrado or
                // EliminarNoPresentes, so the queue entry is dropped and not retried.
                if (f is null)
                {
                    // La fila ya no existe en local: se da por despachada la
                    // entrada de la cola para no reintentar siempre.
                    Ejecutar("DELETE FROM cola WHERE tabla = $t AND clave = $c",
                        ("$t", tabla), ("$c", clave));
                    return;
                }

                // The mapping is written only while the stored id is still negative, so a second
                // confirmation for the same row cannot overwrite it with another id.
                if (f.Id is { } idTemp && idTemp < 0 && idReal is { } real)
                    Ejecutar(
                        "INSERT OR REPLACE INTO ids_temporales (tabla, id_temporal, id_real) VALUES ($t, $tmp, $r)",
                        ("$t", tabla), ("$tmp", idTemp), ("$r", real));

                // Equal versions mean no local edit landed while the upload was in flight;
                // GuardarLocal and BorrarLocal both bump version, so any later edit makes this
                // comparison fail.
                if (f.Version == versionSubida)
                {
                    // No hubo cambios mientras subía: queda sincronizada.
                    Ejecutar(
                        "UPDATE filas SET id = $i, json = $j, pendiente = 0 WHERE tabla = $t AND clave = $c",
                        ("$t", tabla), ("$c", clave), ("$i", idReal), ("$j", jsonServidor));
                    Ejecutar("DELETE FROM cola WHERE tabla = $t AND clave = $c",
                        ("$t", tabla), ("$c", clave));
                    return;
                }

                // Hubo cambios después de la subida: se sigue pendiente.
                Ejecutar(
                    "UPDATE filas SET id = $i, json = $j WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave), ("$i", idReal), ("$j", fijarIdEnJsonLocal(f.Json)));
            });
        }
    }

    /// <summary>Guarda el motivo de un fallo de subida y suma un intento.</summary>
    public void MarcarError(string tabla, string clave, string error)
    {
        lock (_lock)
            Ejecutar(
                "UPDATE cola SET intentos = intentos + 1, error = $e WHERE tabla = $t AND clave = $c",
                ("$t", tabla), ("$c", clave), ("$e", error.Length > 500 ? error[..500] : error));
    }

    /// <summary>Quita una entrada de la cola (selector "ignorar error").</summary>
    public void QuitarDeCola(string tabla, string clave)
    {
        lock (_lock)
            Ejecutar("DELETE FROM cola WHERE tabla = $t AND clave = $c", ("$t", tabla), ("$c", clave));
    }

    /// <summary>Entradas de la cola para que el operador sepa qué queda por subir.</summary>
    public List<EntradaCola> Cola()
    {
        lock (_lock)
        {
            using var c = Cx.CreateCommand();
            // Ordering by rowid gives insertion order. Entries keep their first insertion position
            // even after later edits, because GuardarLocal ignores duplicates.
            c.CommandText = "SELECT tabla, clave, intentos, error FROM cola ORDER BY rowid";
            using var r = c.ExecuteReader();
            var lista = new List<EntradaCola>();
            while (r.Read())
                lista.Add(new EntradaCola(r.GetString(0), r.GetString(1),
                    r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3)));
            return lista;
        }
    }

    /// <summary>
    /// Resumen barato para el aviso "cambios sin guardar": cuántas entradas (o
    /// movimientos de stock) hay en la cola y cuántas de ellas llevan un error de
    /// subida sin resolver. Solo conteos (sin json), para llamarse en cada cambio
    /// de estado de la ventana.
    /// </summary>
    public (int Pendientes, int ConError) ContarCola()
    {
        lock (_lock)
        {
            // A closed base reports zero, so the unsaved-changes notice can be refreshed after
            // logout without an exception.
            if (_cx is null) return (0, 0);
            // Both tables count toward the total: one queue entry per record plus one row per
            // stock adjustment.
            var p = Convert.ToInt32(Escalar(
                "SELECT (SELECT COUNT(*) FROM cola) + (SELECT COUNT(*) FROM movimientos_stock)"));
            var e = Convert.ToInt32(Escalar(
                "SELECT (SELECT COUNT(*) FROM cola WHERE error IS NOT NULL) + " +
                "(SELECT COUNT(*) FROM movimientos_stock WHERE error IS NOT NULL)"));
            return (p, e);
        }
    }

    // --- Stock ----------------------------------------------------------------

    /// <summary>
    /// Guarda un registro cuyo único cambio es el stock: sustituye el json y
    /// apunta el ajuste como un movimiento más. Si quedara un ajuste sin aplicar
    /// para la misma clave, se acumulan: el delta total es la suma de los dos.
    /// </summary>
    /// <remarks>
    /// Sin tocar "pendiente": el registro no tiene cambios sin subir; el ajuste
    /// va aparte, en <c>movimientos_stock</c>, añadiendo en vez de sustituir.
    /// </remarks>
    public void GuardarSoloStock(string tabla, string clave, string json, int delta)
    {
        ExigirEscritura();
        lock (_lock)
        {
            EnTransaccion(() =>
            {
                // pendiente and version are left alone, so the row is not re-uploaded and the
                // stock change travels only as a movement.
                Ejecutar("UPDATE filas SET json = $j WHERE tabla = $t AND clave = $c",
                    ("$t", tabla), ("$c", clave), ("$j", json));
                // Each call adds its own movement row with a new GUID; earlier rows stay, and the
                // total for a key is their sum, as computed in StockPendiente.
                Ejecutar(
                    "INSERT INTO movimientos_stock (id, tabla, clave, delta, creado) VALUES ($id, $t, $c, $d, $f)",
                    ("$id", Guid.NewGuid().ToString()),
                    ("$t", tabla), ("$c", clave), ("$d", delta),
                    ("$f", DateTime.UtcNow.ToString("o")));
            });
        }
    }

    /// <summary>
    /// Apunta un movimiento de stock a la cola sin tocar el json ni "pendiente".
    /// Si ya hay uno esperando para ese registro se suman los deltas — no se
    /// pierde ninguno.
    /// </summary>
    public void EncolarMovimientoStock(string tabla, string clave, int delta)
    {
        // A zero delta would add a row that changes nothing, so none is written.
        if (delta == 0) return;
        lock (_lock)
            Ejecutar(
                "INSERT INTO movimientos_stock (id, tabla, clave, delta, creado) VALUES ($id, $t, $c, $d, $f)",
                ("$id", Guid.NewGuid().ToString()),
                ("$t", tabla), ("$c", clave), ("$d", delta),
                ("$f", DateTime.UtcNow.ToString("o")));
    }

    public sealed record MovimientoStock(string Id, string Tabla, string Clave, int Delta);

    /// <summary>Movimientos de stock todavía sin aplicar en el servidor, en orden de creación.</summary>
    public List<MovimientoStock> MovimientosStock()
    {
        lock (_lock)
        {
            using var c = Cx.CreateCommand();
            // Rowid order replays adjustments in the order they were recorded.
            c.CommandText = "SELECT id, tabla, clave, delta FROM movimientos_stock ORDER BY rowid";
            using var r = c.ExecuteReader();
            var lista = new List<MovimientoStock>();
            while (r.Read())
                lista.Add(new MovimientoStock(r.GetString(0), r.GetString(1),
                    r.GetString(2), r.GetInt32(3)));
            return lista;
        }
    }

    /// <summary>Suma de stock todavía sin aplicar en el servidor de un registro (lo usa el sincronizador para no machacar el stock verdadero al traer la versión remota).</summary>
    public int StockPendiente(string tabla, string clave)
    {
        lock (_lock)
            return Convert.ToInt32(Escalar(
                "SELECT COALESCE(SUM(delta), 0) FROM movimientos_stock WHERE tabla = $t AND clave = $c",
                ("$t", tabla), ("$c", clave)));
    }

    public void QuitarMovimientoStock(string id)
    {
        lock (_lock)
            Ejecutar("DELETE FROM movimientos_stock WHERE id = $id", ("$id", id));
    }

    public void MarcarErrorMovimientoStock(string id, string error)
    {
        lock (_lock)
            Ejecutar(
                "UPDATE movimientos_stock SET intentos = intentos + 1, error = $e WHERE id = $id",
                ("$id", id), ("$e", error.Length > 500 ? error[..500] : error));
    }

    /// <summary>
    /// Aplica una versión del servidor sobre la copia local, pero solo si no
    /// hay cambios locales pendientes de subir y la fila ha cambiado. Devuelve
    /// false si se ha respetado la versión local o no había nada que cambiar.
    /// </summary>
    public bool AplicarRemota(string tabla, string clave, long? id, string json)
    {
        lock (_lock)
        {
            var local = LeerFilas(
                "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND clave = $c",
                ("$t", tabla), ("$c", clave)).FirstOrDefault();
            // A pendiente row is never overwritten by the server copy, so unsent local edits win
            // until MarcarSubida clears the flag. An identical JSON and id also return false, so
            // unchanged rows are not counted as changed.
            if (local is not null
                && (local.Pendiente
                    || (local.Json == json && local.Id == id)))
                return false;

            // The version column is left untouched on conflict, so a later MarcarSubida comparison
            // still matches the version the uploader read.
            Ejecutar(
                "INSERT INTO filas (tabla, clave, id, json, pendiente, version) VALUES ($t, $c, $i, $j, 0, 0) " +
                "ON CONFLICT (tabla, clave) DO UPDATE SET id = excluded.id, json = excluded.json",
                ("$t", tabla), ("$c", clave), ("$i", id), ("$j", json));
            return true;
        }
    }

    /// <summary>
    /// Aplica un lote de versiones del servidor respetando la misma regla que
    /// <see cref="AplicarRemota"/>, dentro de una única transacción. Devuelve
    /// cuántas filas llegaron a cambiar.
    /// </summary>
    public int AplicarRemotas(string tabla, IEnumerable<(string clave, long? id, string json)> filas)
    {
        lock (_lock)
        {
            var cambiadas = 0;
            // AplicarRemota reuses the open transaction through EnTransaccion, and the lock is
            // reentrant on the same thread, so the whole batch commits or rolls back as one.
            EnTransaccion(() =>
            {
                foreach (var fila in filas)
                    if (AplicarRemota(tabla, fila.clave, fila.id, fila.json))
                        cambiadas++;
            });
            return cambiadas;
        }
    }

    /// <summary>
    /// Elimina de local las filas que ya no existen en el servidor (otro equipo
    /// del mismo usuario las ha borrado por su lado).
    ///
    /// <paramref name="clavesServidor"/> son las claves que el servidor cree que
    /// existen; se borran solo las que no estén en el set y no tengan cambios
    /// locales pendientes (para no llevarse por delante un alta o una edición
    /// hecha justo después de la pasada). Devuelve cuántas se han borrado de local.
    /// </summary>
    public int EliminarNoPresentes(string tabla, HashSet<string> clavesServidor)
    {
        lock (_lock)
        {
            // The pendiente = 0 filter is in the query, so rows with unsent edits or unsent
            // deletions are never candidates, even when the server no longer lists them.
            var locales = LeerFilas(
                "SELECT clave, id, json, pendiente, version, borrado FROM filas WHERE tabla = $t AND pendiente = 0",
                ("$t", tabla));
            var n = 0;
            // Solo las ausentes sin cambios pendientes: las marcadas como
            // borrada local (pendientes de subir el borrado) sobreviven igual
            // que el resto de pendientes.
            EnTransaccion(() =>
            {
                // The rows are read before the transaction opens; all deletions then commit
                // together or none do.
                foreach (var f in locales.Where(f => !clavesServidor.Contains(f.Clave)))
                {
                    Ejecutar("DELETE FROM filas WHERE tabla = $t AND clave = $c",
                        ("$t", tabla), ("$c", f.Clave));
                    n++;
                }
            });
            return n;
        }
    }

    // ------------------------------------------------------------------
    // Contadores y preferencias de la app (tabla kv)
    // ------------------------------------------------------------------

    /// <summary>Lee una preferencia (o null si no existe o la base está cerrada).</summary>
    public string? Leer(string clave)
    {
        lock (_lock)
            return _cx is null ? null : Escalar("SELECT valor FROM kv WHERE clave = $k", ("$k", clave)) as string;
    }

    /// <summary>Todas las preferencias cuya clave empieza por <paramref name="prefijo"/> (base por usuario, así que no hay que archivarlas por usuario).</summary>
    public List<(string Clave, string? Valor)> LeerPorPrefijo(string prefijo)
    {
        lock (_lock)
        {
            var lista = new List<(string Clave, string? Valor)>();
            if (_cx is null) return lista;
            using var c = Cx.CreateCommand();
            // Prefix matching uses substr rather than LIKE, so '%' and '_' in the prefix are
            // matched literally. An empty prefix returns every key.
            c.CommandText = "SELECT clave, valor FROM kv WHERE substr(clave, 1, length($p)) = $p ORDER BY clave";
            c.Parameters.AddWithValue("$p", prefijo);
            using var r = c.ExecuteReader();
            while (r.Read())
                lista.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
            return lista;
        }
    }

    /// <summary>Borra una preferencia (si no existe, no hace nada).</summary>
    public void Borrar(string clave)
    {
        lock (_lock)
        {
            // Preference writes are silently skipped while the base is closed. Unlike the record
            // methods, they do not throw.
            if (_cx is null) return;
            Ejecutar("DELETE FROM kv WHERE clave = $k", ("$k", clave));
        }
    }

    /// <summary>Guarda una preferencia (base por usuario, así que no hay que archivarla por usuario).</summary>
    public void Escribir(string clave, string valor)
    {
        lock (_lock)
        {
            if (_cx is null) return;
            Ejecutar(
                "INSERT INTO kv (clave, valor) VALUES ($k, $v) " +
                "ON CONFLICT (clave) DO UPDATE SET valor = excluded.valor",
                ("$k", clave), ("$v", valor));
        }
    }
}

using System.Globalization;
using Newtonsoft.Json;
using Supabase;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using QueryFilter = Supabase.Postgrest.QueryFilter;

namespace PelriVik.Core.Offline;

/// <summary>
/// Resultado de subir una fila: el Id temporal que tenía en local y el Id real
/// que le dio el servidor.
/// </summary>
public sealed record ResultadoSubida(long? IdTemporal, long? IdReal);

/// <summary>
/// Una fila apunta a un registro de otra tabla creado offline que todavía no tiene
/// Id <i>real</i>: hay que esperar a que ese registro se suba.
/// </summary>
public sealed class PadrePendienteException : Exception
{
    /// <summary>
    /// Thrown while translating foreign keys when the parent row still has only its temporary Id.
    /// </summary>
    public PadrePendienteException(string tabla)
        : base($"Espera a que se suba su registro de {tabla}.")
    {
    }
}

/// <summary>
/// Sincronización de una tabla arbitraria. Solo necesita dos cosas de cada modelo:
/// su Id y una función que serialice/deserialice. Así el motor sirve para catálogos
/// simples y también—con columnas extra de conteo—para pedidos y recuentos.
/// </summary>
/// <remarks>
/// Sin reloj: el avance se lee de los datos—el mayor updated_at de lo descargado—y
/// la siguiente descarga incremental retrocede dos segundos desde ahí.
/// </remarks>
public sealed class TablaSync<T> : ITablaSync where T : BaseModel, new()
{
    /// <summary>
    /// This is the page size for every request. A page shorter than this ends the download.
    /// </summary>
    private const int TamanoPagina = 1000;

    private readonly Func<T, long?> _id;
    private readonly Action<T, long?> _fijarId;
    private readonly Func<T, string> _syncId;
    /// <summary>Null en las tablas append-only: sin updated_at no hay descarga por fecha.</summary>
    private readonly Func<T, string?>? _updatedAt;
    private readonly List<Fk> _fks = new();

    private Func<T, int>? _leerStock;
    private Action<T, int>? _fijarStock;

    /// <summary>
    /// Cada cuánto toca una descarga completa, la que detecta los borrados que la
    /// pasada incremental no ve. 24 horas salvo que se indique otra cosa.
    /// </summary>
    public TimeSpan IntervaloCompleto { get; private set; } = TimeSpan.FromHours(24);

    public TablaSync(string tabla, Func<T, long?> id, Action<T, long?> fijarId,
                     Func<T, string> syncId, Func<T, string?>? updatedAt)
    {
        Tabla = tabla;
        _id = id;
        _fijarId = fijarId;
        _syncId = syncId;
        _updatedAt = updatedAt;
    }

    /// <summary>Necesita updated_at; sin él solo se siguen inserciones.</summary>
    private bool SoloInsercion => _updatedAt is null;

    public string Tabla { get; }

    /// <summary>Declara una columna que apunta a otra tabla. Devuelve <c>this</c> para encadenar.</summary>
    public TablaSync<T> ConFk(string tablaPadre, Func<T, long?> leer, Action<T, long?> fijar)
    {
        _fks.Add(new Fk(tablaPadre, leer, fijar));
        return this;
    }

    /// <summary>Declara la columna de stock. Devuelve <c>this</c> para encadenar.</summary>
    public TablaSync<T> ConStock(Func<T, int> leer, Action<T, int> fijar)
    {
        _leerStock = leer;
        _fijarStock = fijar;
        return this;
    }

    /// <summary>Cambia la cadencia de la descarga completa de esta tabla.</summary>
    public TablaSync<T> DescargaCompletaCada(TimeSpan intervalo)
    {
        IntervaloCompleto = intervalo;
        return this;
    }

    /// <summary>
    /// The sync id is the key when it is non-empty. Otherwise the key falls back to the Id, so an
    /// Id of 42 gives "id:42".
    /// </summary>
    public string Clave(T modelo) =>
        _syncId(modelo) is { Length: > 0 } clave
            ? clave
            : "id:" + _id(modelo)?.ToString(CultureInfo.InvariantCulture);

    public static string Serializar(T modelo) => JsonConvert.SerializeObject(modelo);
    public static T Deserializar(string json) => JsonConvert.DeserializeObject<T>(json)!;

    public List<T> Todos(BaseLocal db) =>
        db.Listar(Tabla).Select(f => Deserializar(f.Json)).ToList();

    public T? PorId(BaseLocal db, long id)
    {
        var fila = db.PorId(Tabla, id);
        return fila is null ? null : Deserializar(fila.Json);
    }

    public T? PorClave(BaseLocal db, string clave)
    {
        var fila = db.PorClave(Tabla, clave);
        // Deleted rows count as absent here, unlike PorId, which returns the row whatever its
        // Borrado flag.
        return fila is null || fila.Borrado ? null : Deserializar(fila.Json);
    }

    public void GuardarLocal(BaseLocal db, T modelo)
    {
        string clave = Clave(modelo);
        int delta = 0;
        if (_leerStock is not null && _fijarStock is not null)
        {
            {
                // Stock is merged only against a row that already has a positive (server) Id and
                // is not deleted. New or offline-only rows fall through to a full save with a
                // delta of zero.
                FilaLocal? previa = db.PorClave(Tabla, clave);
                if (previa is not null && !previa.Borrado && previa.Id is > 0)
                {
                    T anterior = Deserializar(previa.Json);
                    // The delta is the stock change not yet uploaded. For example, a previous
                    // stock of 10 and a new one of 7 give a delta of -3.
                    delta = _leerStock(modelo) - _leerStock(anterior);
                    if (delta != 0)
                    {
                        string jsonErp = Serializar(modelo);
                        int stockNuevo = _leerStock(modelo);
                        // This rebuilds the model with the old stock but every other field new. If
                        // that matches the stored row apart from updated_at, only the stock
                        // changed.
                        _fijarStock(modelo, _leerStock(anterior));
                        string justaPasada = Serializar(modelo);
                        _fijarStock(modelo, stockNuevo);
                        if (MismosDatos(justaPasada, previa.Json))
                        {
                            // This is the stock-only path. It saves the new JSON together with the
                            // delta and skips the full save below.
                            db.GuardarSoloStock(Tabla, clave, jsonErp, delta);
                            return;
                        }
                    }
                }
            }
        }

        // Any other change is a full save, which still carries the stock delta computed above.
        db.GuardarLocal(Tabla, clave, _id(modelo), Serializar(modelo), delta);
    }

    /// <summary>Iguales ignorando la marca de cambio (updated_at).</summary>
    private static bool MismosDatos(string jsonA, string jsonB)
    {
        Newtonsoft.Json.Linq.JObject a = Newtonsoft.Json.Linq.JObject.Parse(jsonA);
        Newtonsoft.Json.Linq.JObject b = Newtonsoft.Json.Linq.JObject.Parse(jsonB);
        foreach (string n in new[] { "UpdatedAt", "updated_at" })
        {
            a.Remove(n);
            b.Remove(n);
        }

        return Newtonsoft.Json.Linq.JToken.DeepEquals(a, b);
    }

    private void SumarStockPendiente(BaseLocal db, T modelo)
    {
        if (_leerStock is null || _fijarStock is null)
        {
            return;
        }

        // Stock changes made offline and not yet uploaded are added on top of the downloaded
        // value, so a download does not hide them.
        int pendiente = db.StockPendiente(Tabla, Clave(modelo));
        if (pendiente != 0)
        {
            // The result is clamped at zero. For example, a server stock of 5 with -3 pending
            // gives 2, and with -8 pending gives 0, not -3.
            _fijarStock(modelo, Math.Max(0, _leerStock(modelo) + pendiente));
        }
    }

    /// <summary>Guarda la fila tal como llega del servidor.</summary>
    public void GuardarRemota(BaseLocal db, T modelo)
    {
        db.AplicarRemota(Tabla, Clave(modelo), _id(modelo), Serializar(modelo));
    }

    public void BorrarLocal(BaseLocal db, T modelo)
    {
        db.BorrarLocal(Tabla, Clave(modelo));
    }

    /// <summary>
    /// Lleva al modelo los Id reales ya conocidos: el suyo, si era temporal
    /// (negativo), y los de sus FK.
    /// </summary>
    public void ActualizarIds(BaseLocal db, T modelo)
    {
        long? actual = _id(modelo);
        // Only a negative Id is temporary. If no real Id is known for it yet, it is kept as it is.
        if (actual is < 0)
        {
            long? real = db.IdReal(Tabla, actual.Value);
            if (real is not null)
            {
                _fijarId(modelo, real);
            }
        }

        TraducirFks(db, modelo, lanzar: false);
    }

    /// <summary>Relee la fila por su clave: sus Id ya apuntan a los reales.</summary>
    public T Releer(BaseLocal db, T modelo) => PorClave(db, Clave(modelo)) ?? modelo;

    private void TraducirFks(BaseLocal db, T modelo, bool lanzar)
    {
        foreach (Fk fk in _fks)
        {
            // Only negative (temporary) foreign-key values are translated. Null, zero and positive
            // values are left alone.
            if (fk.Leer(modelo) is not ( < 0 and long idFicticio))
            {
                continue;
            }

            // With no parent table declared, the temporary Id is looked up across every table.
            long? real = fk.TablaPadre is null
                ? db.IdRealEnCualquierTabla(idFicticio)
                : db.IdReal(fk.TablaPadre, idFicticio);

            if (real is not null)
            {
                fk.Fijar(modelo, real);
            }
            else if (lanzar)
            {
                // This is only thrown when lanzar is true. Otherwise an unresolved foreign key
                // keeps its temporary value.
                throw new PadrePendienteException(fk.TablaPadre ?? "otra tabla");
            }
        }
    }

    /// <summary>
    /// Reescribe en las filas de esta tabla las FK que apuntan a un Id temporal de
    /// <paramref name="tablaPadre"/> con el Id real que ya se conoce.
    /// </summary>
    public void ReescribirFks(BaseLocal db, string tablaPadre, long idTemporal, long idReal)
    {
        // A foreign key declared without a parent table matches any parent table.
        List<Fk> aplicables = _fks.Where(f => f.TablaPadre is null || f.TablaPadre == tablaPadre).ToList();
        if (aplicables.Count == 0)
        {
            return;
        }

        string marca = idTemporal.ToString(CultureInfo.InvariantCulture);
        // Deleted rows are rewritten too, so their foreign keys stay consistent.
        foreach (FilaLocal fila in db.ListarConBorradas(Tabla))
        {
            // Filtro rápido: casi toda la tabla no apunta a lo que toca.
            if (!fila.Json.Contains(marca, StringComparison.Ordinal))
            {
                continue;
            }

            T modelo = Deserializar(fila.Json);
            bool cambio = false;
            foreach (Fk fk in aplicables)
            {
                if (fk.Leer(modelo) == idTemporal)
                {
                    fk.Fijar(modelo, idReal);
                    cambio = true;
                }
            }

            if (cambio)
            {
                db.ReemplazarJson(Tabla, fila.Clave, Serializar(modelo));
            }
        }
    }

    // ------------------------------------------------------------ subida

    /// <summary>
    /// Sube la fila de la clave. La borrada en local se borra en el servidor; la que solo tiene
    /// Id temporal se inserta, salvo que una subida anterior ya haya llegado (se encuentra por
    /// su sync_id); la que tiene Id real se actualiza, y se vuelve a crear si ya no está.
    /// Devuelve el Id temporal y el real para que las tablas hijas corrijan sus FK.
    /// </summary>
    public async Task<ResultadoSubida> SubirAsync(Client client, BaseLocal db, string clave)
    {
        FilaLocal? fila = db.PorClave(Tabla, clave);
        if (fila is null)
        {
            db.QuitarDeCola(Tabla, clave);
            return new ResultadoSubida(null, null);
        }

        if (fila.Borrado)
        {
            await client.Postgrest.Table<T>().Filter("id", Operator.Equals, fila.Id!.Value).Delete().ConfigureAwait(false);
            db.ConfirmarBorrado(Tabla, clave);
            return new ResultadoSubida(null, null);
        }

        T modelo = Deserializar(fila.Json);
        ActualizarIds(db, modelo);
        TraducirFks(db, modelo, lanzar: true);

        // Una subida anterior pudo llegar al servidor sin que llegara su respuesta.
        if (_id(modelo) is not > 0 && _syncId(modelo) is { Length: > 0 } syncId
            && (await client.Postgrest.Table<T>().Filter("sync_id", Operator.Equals, syncId).Get()
                .ConfigureAwait(false)).Models.FirstOrDefault() is { } previa)
        {
            _fijarId(modelo, _id(previa));
        }

        ModeledResponse<T> respuesta = _id(modelo) is > 0
            ? await client.Postgrest.Table<T>().Update(modelo).ConfigureAwait(false)
            : await client.Postgrest.Table<T>().Insert(modelo).ConfigureAwait(false);
        if (respuesta.Models.Count == 0)
        {
            // La fila ya no estaba en el servidor: se vuelve a crear.
            respuesta = await client.Postgrest.Table<T>().Insert(modelo).ConfigureAwait(false);
        }

        T subido = respuesta.Models[0];
        SumarStockPendiente(db, subido);
        long? idReal = _id(subido);
        db.MarcarSubida(Tabla, clave, fila.Version, idReal, Serializar(subido), json =>
        {
            T local = Deserializar(json);
            _fijarId(local, idReal);
            TraducirFks(db, local, lanzar: false);
            return Serializar(local);
        });

        // Sin sync_id la clave sale del Id, así que con el Id real cambia.
        string claveNueva = Clave(subido);
        if (claveNueva != clave)
        {
            db.CambiarClave(Tabla, clave, claveNueva);
        }

        return new ResultadoSubida(fila.Id is < 0 ? fila.Id : null, idReal);
    }

    // ------------------------------------------------------------ descarga

    public Task<int> DescargarAsync(Client client, BaseLocal db, bool completo) =>
        SoloInsercion ? DescargarPorIdAsync(client, db, completo) : DescargarPorFechaAsync(client, db, completo);

    /// <summary>
    /// Descarga por marca de cambio: solo lo creado o alterado desde la última
    /// vuelta, o todo cuando toca la descarga completa, que además detecta borrados.
    /// </summary>
    private async Task<int> DescargarPorFechaAsync(Client client, BaseLocal db, bool completo)
    {
        // The same cursor key holds a date for tables with updated_at, and an Id for tables
        // without it.
        string claveCursor = "cursor:" + Tabla;

        // El cursor retrocede dos segundos por precaución: updated_at se marca en el
        // momento en que se hizo el cambio, pero el reloj del servidor y lo que
        // leemos como cursor no tienen por qué ser idénticos.
        DateTimeOffset? desde = completo
            ? null
            : ParsearFecha(db.Leer(claveCursor))?.AddSeconds(-2);

        // El avance del cursor se lee de los datos mismos—el mayor updated_at de lo
        // descargado—y nunca del reloj de esta máquina.
        DateTimeOffset? maximo = ParsearFecha(db.Leer(claveCursor));

        // El último de cada página marca el corte de la siguiente.
        var filas = new List<(string Clave, long? Id, string Json)>();
        // This holds the keys seen in the pass. A full pass uses them to find the local rows that
        // are no longer in the cloud.
        var claves = new HashSet<string>();

        DateTimeOffset? corteFecha = default;
        long? corteId = null;

        do
        {
            IPostgrestTable<T> consulta = client.Postgrest.Table<T>();
            // After the first page, the (updated_at, id) keyset replaces the desde filter. Both
            // orderings below must stay on those same two columns for it to be correct.
            if (corteFecha is DateTimeOffset f && corteId is long id)
            {
                string fechaCorte = FechaUrl(f);

                // Corte por (updated_at, id): las filas con el mismo updated_at que el
                // último de la página siguen entrando si su id es mayor, así no se
                // pierde ninguna que comparta instante con él.
                consulta = consulta.Filter("updated_at", Operator.GreaterThanOrEqual, fechaCorte)
                    .Or(new List<IPostgrestQueryFilter>
                    {
                        new QueryFilter("updated_at", Operator.GreaterThan, fechaCorte),
                        new QueryFilter("id", Operator.GreaterThan, id.ToString(CultureInfo.InvariantCulture))
                    });
            }
            else if (desde is DateTimeOffset d)
            {
                // A full download sets no filter at all and reads the whole table.
                consulta = consulta.Filter("updated_at", Operator.GreaterThan, FechaUrl(d));
            }

            ModeledResponse<T> respuesta = await consulta
                .Order("updated_at", Ordering.Ascending).Order("id", Ordering.Ascending)
                .Limit(TamanoPagina)
                .Get().ConfigureAwait(false);

            foreach (T modelo in respuesta.Models)
            {
                string k = Clave(modelo);
                claves.Add(k);
                {
                    DateTimeOffset? leido = ParsearFecha(_updatedAt!(modelo));
                    if (leido is DateTimeOffset leida && (maximo is null || leida > maximo))
                    {
                        maximo = leida;
                    }
                }

                SumarStockPendiente(db, modelo);
                filas.Add((k, _id(modelo), Serializar(modelo)));
            }

            // A short page is the last one. A full page of exactly 1000 rows triggers one more
            // request, which returns empty.
            if (respuesta.Models.Count < TamanoPagina)
            {
                break;
            }

            T ultimo = respuesta.Models[^1];
            // If the last row has no updated_at or Id, the loop stops, because no cut point can be
            // built.
            corteFecha = ParsearFecha(_updatedAt!(ultimo));
            corteId = _id(ultimo);
        }
        while (corteFecha is not null && corteId is not null);

        // Rows are applied only after every page has been read, so a failed request leaves the
        // local data and the cursor untouched.
        int n = AplicarDescarga(db, filas, claves, completo);

        // The cursor is written after the rows are applied. It never goes back, because maximo
        // starts from the stored value.
        if (maximo is DateTimeOffset m)
        {
            db.Escribir(claveCursor, m.ToString("o", CultureInfo.InvariantCulture));
        }

        return n;
    }

    /// <summary>
    /// Tablas sin updated_at (append-only): siguen todas con el cursor por Id, y la
    /// pasada completa detecta los borrados.
    /// </summary>
    private async Task<int> DescargarPorIdAsync(Client client, BaseLocal db, bool completo)
    {
        string claveCursor = "cursor:" + Tabla;
        // If the cursor is missing or unreadable, maximo is 0 and the download starts from the
        // first Id.
        _ = long.TryParse(db.Leer(claveCursor), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out long maximo);

        long ultimoId = completo ? 0 : maximo;
        var filas = new List<(string Clave, long? Id, string Json)>();
        var claves = new HashSet<string>();

        while (true)
        {
            IPostgrestTable<T> consulta = client.Postgrest.Table<T>();
            // An ultimoId of 0 means no filter, so Ids of 0 or below are only read on the first
            // page.
            if (ultimoId > 0)
            {
                consulta = consulta.Filter("id", Operator.GreaterThan, ultimoId.ToString(CultureInfo.InvariantCulture));
            }

            ModeledResponse<T> respuesta = await consulta.Order("id", Ordering.Ascending)
                .Limit(TamanoPagina)
                .Get().ConfigureAwait(false);

            foreach (T modelo in respuesta.Models)
            {
                string k = Clave(modelo);
                claves.Add(k);
                filas.Add((k, _id(modelo), Serializar(modelo)));
                if (_id(modelo) is long idLeido && idLeido > maximo)
                {
                    maximo = idLeido;
                }
            }

            if (respuesta.Models.Count < TamanoPagina)
            {
                break;
            }

            long? ultimoPagina = _id(respuesta.Models[^1]);
            // If the last row has no Id, paging stops here.
            if (ultimoPagina is null)
            {
                break;
            }

            long ultimoPaginaValor = ultimoPagina.GetValueOrDefault();
            ultimoId = ultimoPaginaValor;
        }

        int n = AplicarDescarga(db, filas, claves, completo);
        // The cursor is only written once some positive Id has been seen.
        if (maximo > 0)
        {
            db.Escribir(claveCursor, maximo.ToString(CultureInfo.InvariantCulture));
        }

        return n;
    }

    private int AplicarDescarga(BaseLocal db, List<(string Clave, long? Id, string Json)> filas,
                                HashSet<string> claves, bool completo)
    {
        // Downloaded rows are applied first. Deletions are only worked out on a full pass.
        int n = db.AplicarRemotas(Tabla, filas);
        if (completo)
        {
            // Sin nada en remoto y nada en local, nada que borrar. Pero no confiar en
            // "sin nada en remoto" a secas: una lectura transitoriamente parcial con
            // locales presentes borraría de más. Por eso el vacío solo activa la
            // comprobación cuando ya sabemos que no hay nada local.
            if (claves.Count > 0 || db.Listar(Tabla).Count == 0)
            {
                // Every local row whose key did not come down in this full pass is removed.
                n += db.EliminarNoPresentes(Tabla, claves);
            }

            // The time of the last full pass is recorded whether or not anything was deleted.
            db.Escribir("completo:" + Tabla, DateTime.UtcNow.ToString("o"));
        }

        return n;
    }

    private static string FechaUrl(DateTimeOffset f) =>
        f.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    private static DateTimeOffset? ParsearFecha(string? valor) =>
        DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset f)
            ? f
            : null;

    // ---------------------------------------------------------------- tipos

    private sealed record Fk(string? TablaPadre, Func<T, long?> Leer, Action<T, long?> Fijar);
}

using System.Globalization;
using Supabase.Postgrest.Constants;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// CRUD de clientes sobre la base local offline: todas las operaciones son locales y se
/// marcan para sincronizar. Al crear se genera <c>sync_id</c> (UUID) que identifica al
/// registro de forma estable entre este equipo, su copia local y el servidor.
/// </summary>
public sealed class ClienteRepository
{
    public const string Tabla = "clientes";

    /// <summary>Configuración del espejo local para este repositorio.</summary>
    public static readonly TablaSync<Cliente> Sync = new(Tabla,
        c => c.Id, (c, id) => c.Id = id, c => c.SyncId, c => c.UpdatedAt);

    /// <summary>Esperas acotadas: la lista NUNCA se bloquea por un refresco.</summary>
    private static readonly TimeSpan EsperaLectura = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan EsperaEscritura = TimeSpan.FromSeconds(8);

    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly MotorSync _motor;

    public ClienteRepository(SupabaseClientProvider provider, AuthService auth, MotorSync motor)
    {
        _client = provider.Client;
        _auth = auth;
        _motor = motor;
        _motor.DatosDescargados += (_, tabla) =>
        {
            if (tabla == Tabla) CambiosRecibidos?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>Se dispara cuando llegan datos nuevos de clientes de la nube.</summary>
    public event EventHandler? CambiosRecibidos;

    private BaseLocal Db
    {
        get
        {
            if (!_motor.AsegurarBase())
                throw new InvalidOperationException("No hay sesión iniciada.");
            return _motor.Base;
        }
    }

    // ---------- LECTURAS (espejo local + refresco best-effort) ----------

    public async Task<List<Cliente>> ListarAsync()
    {
        await _motor.RefrescarAsync(EsperaLectura);
        return Sync.Todos(Db).Where(c => c.DeletedAt is null)
                   .OrderBy(c => c.Nombre, OrdenNombre).ToList();
    }

    public async Task<Cliente?> ObtenerPorIdAsync(long id)
    {
        var local = Sync.PorId(Db, id);
        if (local is not null) return local;

        // Solo IDs reales (>0): una consulta a ciegas con un id temporal devolvería un
        // cliente cualquiera de la nube.
        if (!_motor.EnLinea || id <= 0) return null;
        try
        {
            var remoto = (await _client.Postgrest.Table<Cliente>()
                .Filter("id", Operator.Equals, id).Get()).Models.FirstOrDefault();
            if (remoto is not null) Sync.GuardarRemota(Db, remoto);
            return remoto;
        }
        catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex))
        {
            return null;
        }
    }

    // ---------- ESCRITURAS (locales + pendiente de subir) ----------

    public async Task<Cliente> CrearAsync(Cliente cliente, bool importado = false)
    {
        // Sin copia local de la empresa (primera vez sin red, tras una limpieza…) se
        // intenta recuperarla antes de fallar: así no se pierde un cliente.
        var empresaId = await _motor.ObtenerEmpresaIdAsync()
            ?? throw new InvalidOperationException(_motor.EnLinea
                ? "El usuario no tiene una empresa vinculada."
                : "Sin conexión: esta PC aún no conoce la empresa de la cuenta. Conéctate al servidor del negocio una vez para poder trabajar sin conexión.");

        // Timestamps are round-trip ISO 8601 UTC strings, the same format used by ActualizarAsync
        // and EliminarAsync.
        var ahora = DateTime.UtcNow.ToString("o");
        cliente.Id = Db.SiguienteIdTemporal(); // el id real lo asigna PostgreSQL
        // Un id único asignado AL CREAR, nunca derivado del contenido.
        cliente.SyncId = Guid.NewGuid().ToString();
        cliente.EmpresaId = empresaId;
        cliente.UsuarioId = _auth.CurrentUid;
        // Imported records keep their own creation date when they have one; all other cases take
        // the current time.
        if (!importado || string.IsNullOrEmpty(cliente.FechaCreacion))
            cliente.FechaCreacion = ahora;
        cliente.CreatedAt = ahora;
        cliente.UpdatedAt = ahora;
        return await GuardarAsync(cliente);
    }

    public Task<Cliente> ActualizarAsync(Cliente cliente)
    {
        cliente.UpdatedAt = DateTime.UtcNow.ToString("o");
        return GuardarAsync(cliente);
    }

    /// <summary>
    /// Deletion is a soft delete: the row stays with DeletedAt set so the change can sync, and
    /// listings skip it.
    /// </summary>
    public Task EliminarAsync(Cliente cliente)
    {
        cliente.DeletedAt = DateTime.UtcNow.ToString("o");
        return ActualizarAsync(cliente);
    }

    /// <summary>
    /// Guarda el cliente en local y sube en cuanto hay red. Un cliente que viene con id
    /// NEGATIVO (seleccionado mientras estuvo offline y ya creado en el servidor) se
    /// traduce a su id real ANTES de escribir, para no duplicarlo.
    /// </summary>
    private async Task<Cliente> GuardarAsync(Cliente cliente)
    {
        // A temporary id whose row was already uploaded maps to its server id; writing under the
        // old id would store a second copy.
        if (cliente.Id is { } viejo && viejo < 0 && Db.IdReal(Tabla, viejo) is { } real)
            cliente.Id = real;

        Sync.GuardarLocal(Db, cliente);
        // The wait is bounded to EsperaEscritura so saving is not blocked indefinitely by an
        // upload.
        await _motor.NotificarCambioLocalAsync(EsperaEscritura);
        // Releer de la BASE (no usar el objeto que llegó): así el resultado trae el Id
        // real que asignó PostgreSQL en la subida inmediata. Si no se encuentra por su
        // clave se devuelve el objeto original.
        return Sync.PorClave(Db, Sync.Clave(cliente)) ?? cliente;
    }

    // ---------- Métodos de dominio ----------

    public Task<Cliente> ReducirDeudaAsync(Cliente cliente, double monto)
    {
        // Debt is clamped at zero, so paying more than owed leaves zero debt instead of a negative
        // balance.
        cliente.DeudaActual = Math.Max(0, cliente.DeudaActual - monto);
        return ActualizarAsync(cliente);
    }

    /// <summary>Ajusta la deuda actual del cliente por id (útil al originar o cobrar un crédito).</summary>
    public async Task<Cliente?> AjustarDeudaAsync(long clienteId, double delta)
    {
        var c = await ObtenerPorIdAsync(clienteId);
        if (c is null) return null;
        // Positive delta raises the debt and negative lowers it, never below zero; an unknown id
        // returns null with nothing saved.
        c.DeudaActual = Math.Max(0, c.DeudaActual + delta);
        return await ActualizarAsync(c);
    }

    public Task<Cliente> AgregarAbonoAsync(Cliente cliente, double monto)
    {
        cliente.SaldoAbonado += monto;
        return ActualizarAsync(cliente);
    }

    // ---------- Puntos (fidelización) ----------

    /// <summary>
    /// Ajusta el saldo de puntos vigentes de un cliente y deja el movimiento en el
    /// historial para la transparencia con el cliente. El saldo parte de los puntos
    /// vigentes del año para no arrastrar saldos viejos que ya expiraron.
    /// </summary>
    public async Task<Cliente?> AjustarPuntosAsync(long clienteId, double delta,
        string tipo = "AJUSTE", string? referencia = "", string? nota = "")
    {
        var cliente = await ObtenerPorIdAsync(clienteId);
        // A zero change writes nothing and records no history entry.
        if (cliente is null || delta == 0) return cliente;
        var anio = Puntos.AnioActual;
        // Example: 120 points from last year that Vigentes treats as expired give 0, so adding 50
        // leaves 50, not 170; a negative result is clamped to 0.
        cliente.Puntos = Math.Max(0, Puntos.Vigentes(cliente.Puntos, cliente.PuntosAnio, anio) + delta);
        cliente.PuntosAnio = anio;
        var actualizado = await ActualizarAsync(cliente);

        // The history entry is written after saving so it records the id and balance of the stored
        // record.
        await RegistrarMovimientoAsync(actualizado, tipo, delta, referencia, nota);
        return actualizado;
    }

    /// <summary>
    /// Bitácora de puntos (best-effort, solo con red y con id real): queda el saldo que
    /// tenía el cliente justo después del cambio.
    /// </summary>
    private async Task RegistrarMovimientoAsync(Cliente c, string tipo, double puntos,
        string? referencia, string? nota)
    {
        // Without a real id or a connection the history entry is skipped; the points balance
        // itself is still saved.
        if (c.Id is not { } id || id <= 0 || !_motor.EnLinea) return;
        try
        {
            await _client.Postgrest.Table<PuntoMovimiento>().Insert(new PuntoMovimiento
            {
                EmpresaId = c.EmpresaId ?? await _motor.ObtenerEmpresaIdAsync(),
                ClienteId = id,
                Tipo = tipo,
                Puntos = puntos,
                Saldo = c.Puntos,
                Referencia = referencia,
                Nota = nota,
                UsuarioId = _auth.CurrentUid,
            });
        }
        catch { }
    }

    /// <summary>Movimientos de puntos de un cliente, del más reciente al más antiguo.</summary>
    public async Task<List<PuntoMovimiento>> HistorialPuntosAsync(long clienteId, int limite = 100)
    {
        var r = await _client.Postgrest.Table<PuntoMovimiento>()
            .Filter("clienteid", Operator.Equals, clienteId.ToString(CultureInfo.InvariantCulture))
            .Order("fecha", Ordering.Descending)
            .Limit(limite)
            .Get();
        return r.Models;
    }

    /// <summary>Cliente al que está vinculada una tarjeta (código limpio), o null.</summary>
    public Cliente? ObtenerPorTarjeta(string codigo)
    {
        var c = Puntos.NormalizarCodigo(codigo);
        if (c.Length == 0) return null;
        // Only the local copy is searched, and soft-deleted clients no longer own their card.
        return Sync.Todos(Db).FirstOrDefault(x => x.DeletedAt is null && x.TarjetaCodigo == c);
    }

    /// <summary>
    /// Asigna (o limpia, si el código queda vacío) la tarjeta de fidelización del cliente.
    /// No permite que dos clientes compartan la misma tarjeta: devuelve el cliente dueño
    /// actual si el código ya está tomado, en cuyo caso no guarda nada.
    /// </summary>
    public async Task<Cliente?> VincularTarjetaAsync(Cliente cliente, string? codigo)
    {
        var limpio = Puntos.NormalizarCodigo(codigo);
        if (limpio.Length > 0)
        {
            var dueno = ObtenerPorTarjeta(limpio);
            // The same client passing its own code again is not a conflict and is saved.
            if (dueno is not null && dueno.Id != cliente.Id)
                return dueno;
        }
        // An empty normalized code clears the card from this client.
        cliente.TarjetaCodigo = limpio;
        await ActualizarAsync(cliente);
        return null;
    }

    /// <summary>Corrige el saldo abonado de un cliente a un valor absoluto (uso excepcional).</summary>
    public Task<Cliente> CorregirSaldoAbonadoAsync(Cliente cliente, double nuevoSaldo)
    {
        cliente.SaldoAbonado = Math.Max(0, nuevoSaldo);
        return ActualizarAsync(cliente);
    }

    private static readonly StringComparer OrdenNombre =
        StringComparer.Create(new CultureInfo("es-MX"), ignoreCase: true);
}

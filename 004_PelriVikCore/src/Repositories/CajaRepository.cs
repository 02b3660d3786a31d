using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

public sealed class CajaRepository
{
    public const string TablaSesiones = "cash_sessions";
    public const string TablaMovimientos = "cash_movements";

    public static readonly TablaSync<CashSession> SyncSesiones = new(TablaSesiones,
        s => s.Id, (s, id) => s.Id = id, s => s.SyncId, s => s.UpdatedAt);

    /// <summary>
    /// Movements have no update timestamp. They hang off a session and off a reference whose table
    /// is not fixed, and the full set is downloaded again every 30 minutes.
    /// </summary>
    public static readonly TablaSync<CashMovement> SyncMovimientos = new TablaSync<CashMovement>(TablaMovimientos,
        m => m.Id, (m, id) => m.Id = id, m => m.SyncId, null)
        .ConFk(TablaSesiones, m => m.SessionId, (m, id) => m.SessionId = id ?? 0)
        .ConFk(null, m => m.ReferenceId, (m, id) => m.ReferenceId = id)
        .DescargaCompletaCada(TimeSpan.FromMinutes(30));

    private readonly AccesoLocal _local;

    public CajaRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local)
    {
        _local = local;
    }

    private List<CashMovement> Movimientos() => SyncMovimientos.Todos(_local.Db);

    /// <summary>Movimientos de ese tipo cuyo PDV fue ese dispositivo. El número se resuelve
    /// en ambos sentidos para tolerar filas que vienen con el id remoto sin traducir.</summary>
    private List<CashMovement> MovimientosPorDispositivo(long dispositivoId, string tipo)
    {
        // The id is matched both resolved and as given, because rows may still hold the remote id.
        var idLocal = _local.Db.Resolver("dispositivos", dispositivoId);
        return Movimientos()
            .Where(m => m.Type == tipo
                        && (m.ReferenceId == idLocal || m.ReferenceId == dispositivoId))
            .ToList();
    }

    /// <summary>Si el movimiento es de esa sesión, con su id tal cual o ya resuelto.</summary>
    private bool EsDeSesion(CashMovement m, long? sesionId) =>
        sesionId is { } s && (m.SessionId == s || m.SessionId == _local.Db.Resolver(TablaSesiones, s));

    /// <summary>Si este dispositivo tiene plata en la caja, al ser retirado hay que revertirla.
    /// Se consulta con sincronización previa porque sus ventas pueden estar hechas en otra PC.
    /// </summary>
    public async Task<bool> HayIngresoPorDispositivoAsync(long dispositivoId)
    {
        await _local.RefrescarAsync();
        return MovimientosPorDispositivo(dispositivoId, "SALE").Count > 0;
    }

    /// <summary>
    /// Deshace el ingreso de cada venta de este dispositivo: borra sus movimientos de la sesión
    /// abierta y compensa con un ajuste los de otras sesiones, para que el retiro no deje saldo
    /// fantasma en la caja.
    /// </summary>
    public async Task RevertirIngresoDispositivoAsync(long dispositivoId)
    {
        // All matching rows are handled locally first, and then confirmed once.
        var sesionActualId = SesionActivaLocal()?.Id;
        // A sale already compensated by an earlier undo keeps its ADJUSTMENT and is not compensated again.
        var ajustes = MovimientosPorDispositivo(dispositivoId, "ADJUSTMENT");
        foreach (var m in MovimientosPorDispositivo(dispositivoId, "SALE"))
            if (EsDeSesion(m, sesionActualId))
                SyncMovimientos.BorrarLocal(_local.Db, m);
            else if (ajustes.FirstOrDefault(a => a.PaymentMethod == m.PaymentMethod && Math.Abs(a.Amount + m.Amount) < 0.005) is { } hecho)
                ajustes.Remove(hecho);
            else
                await AgregarMovimientoLocalAsync("ADJUSTMENT", m.PaymentMethod, -m.Amount,
                    m.ReferenceId, null, "default");

        await _local.ConfirmarAsync();
    }

    /// <summary>Revierte el movimiento de caja de una venta o compra. Si pertenece a la sesión
    /// abierta se borra; en cualquier otro caso se compensa con un ajuste por reversa.</summary>
    internal async Task<bool> RevertirMovimientoLocalAsync(string tipo, string tablaReferencia,
        long? referenceId, double monto, string fecha, string nota)
    {
        // Returns false for a zero or negative amount, or a date that cannot be parsed, without
        // touching anything.
        if (monto <= 0 || Fechas.UtcONulo(fecha) is not { } cuando) return false;

        long? refId = referenceId is { } r ? _local.Db.Resolver(tablaReferencia, r) : null;

        // A candidate must have the same type and no note, an amount within half a cent, and a
        // creation time within two minutes of the given date. Rows with a note are left out, so
        // transfers and notes from the reversal adjustments below are never picked.
        var candidatos = Movimientos().Where(m =>
            m.Type == tipo && string.IsNullOrEmpty(m.Nota) && Math.Abs(m.Amount - monto) < 0.005
            && Fechas.UtcONulo(m.CreatedAt) is { } a && Math.Abs((a - cuando).TotalMinutes) <= 2).ToList();

        // A row whose reference matches wins, in either the raw or the resolved id form. Without a
        // reference, or with no such row, the candidate closest in time is taken.
        var mov = candidatos.FirstOrDefault(m => referenceId != null
                && (m.ReferenceId == referenceId || m.ReferenceId == refId))
            ?? candidatos.OrderBy(m => Math.Abs((Fechas.Utc(m.CreatedAt) - cuando).TotalSeconds)).FirstOrDefault();
        if (mov == null) return false;

        // The session id is compared in both forms too. A movement in the open session is simply
        // deleted. Otherwise a compensating ADJUSTMENT is added with the opposite sign: reversing
        // an EXPENSE of 50 adds +50, and reversing a 100 sale adds −100.
        if (EsDeSesion(mov, SesionActivaLocal()?.Id))
            SyncMovimientos.BorrarLocal(_local.Db, mov);
        else
            await AgregarMovimientoLocalAsync("ADJUSTMENT", mov.PaymentMethod,
                tipo == "EXPENSE" ? monto : -monto, referenceId, nota, "default");

        return true;
    }

    /// <summary>La sesión abierta más reciente según el catálogo local.</summary>
    private CashSession? SesionActivaLocal() =>
        SyncSesiones.Todos(_local.Db)
            .Where(s => s.Status == "OPEN")
            .OrderByDescending(s => s.OpenedAt, StringComparer.Ordinal)
            .FirstOrDefault();

    public async Task<CashSession?> ObtenerSesionActivaAsync()
    {
        await _local.RefrescarAsync();
        return SesionActivaLocal();
    }

    public async Task<CashSession> ObtenerOCrearSesionActivaAsync(string userId = "default")
    {
        var activa = await ObtenerSesionActivaAsync();
        // When no session is open, a new one is opened with an opening amount of 0.
        return activa ?? await AbrirSesionAsync(0, userId);
    }

    public async Task<CashSession> AbrirSesionAsync(double openingAmount, string userId = "default")
    {
        var ahora = AccesoLocal.Ahora();
        var sesion = new CashSession
        {
            Id = _local.NuevoIdTemporal(),
            UserId = userId,
            OpenedAt = ahora,
            Status = "OPEN",
            OpeningAmount = openingAmount,
            SyncId = Guid.NewGuid().ToString(),
            EmpresaId = await _local.EmpresaIdAsync(),
            CreatedAt = ahora,
            UpdatedAt = ahora
        };
        return await _local.GuardarAsync(SyncSesiones, sesion);
    }

    public async Task<List<CashSession>> ListarSesionesAsync()
    {
        await _local.RefrescarAsync();
        return SyncSesiones.Todos(_local.Db)
            .OrderByDescending(s => s.OpenedAt, StringComparer.Ordinal).ToList();
    }

    public Task<List<CashMovement>> ObtenerMovimientosSesionAsync(long sessionId)
    {
        // Rows are matched on the resolved session id and on the raw one.
        var idLocal = _local.Db.Resolver(TablaSesiones, sessionId);
        List<CashMovement> lista = Movimientos()
            .Where(m => m.SessionId == idLocal || m.SessionId == sessionId)
            .OrderBy(m => m.CreatedAt, StringComparer.Ordinal).ToList();
        return Task.FromResult(lista);
    }

    /// <summary>Alta local de un movimiento (ventas, compras, pagos, gastos e ingresos):
    /// el catálogo local es la fuente de verdad del cobro, el transporte lo lleva al
    /// servidor. Abre la sesión si no hay ninguna, como el flujo de "Abrir caja".</summary>
    internal async Task<CashMovement> AgregarMovimientoLocalAsync(string type, string? paymentMethod,
        double amount, long? referenceId, string? nota = null, string userId = "default")
    {
        // Opens a session with an opening amount of 0 when none is open. The movement always gets
        // a session.
        var sesion = SesionActivaLocal() ?? await AbrirSesionAsync(0, userId);

        var mov = new CashMovement
        {
            Id = _local.NuevoIdTemporal(),
            SessionId = sesion.Id!.Value,
            Type = type,
            PaymentMethod = paymentMethod,
            Amount = amount,
            ReferenceId = referenceId,
            Nota = nota,
            CreatedAt = AccesoLocal.Ahora(),
            SyncId = Guid.NewGuid().ToString(),
            EmpresaId = await _local.EmpresaIdAsync()
        };
        SyncMovimientos.GuardarLocal(_local.Db, mov);
        return mov;
    }

    /// <summary>Refresca, guarda el movimiento en local, confirma y devuelve su id releído.</summary>
    public async Task<long> InsertarMovimientoAsync(string type, string? paymentMethod, double amount,
        long? referenceId = null, string? nota = null, string userId = "default")
    {
        // Refreshing first lets SesionActivaLocal see a session opened on another machine before a
        // new one is created.
        await _local.RefrescarAsync();
        var mov = await AgregarMovimientoLocalAsync(type, paymentMethod, amount, referenceId, nota, userId);
        await _local.ConfirmarAsync();
        return SyncMovimientos.Releer(_local.Db, mov).Id ?? 0;
    }

    /// <summary>
    /// Mueve plata entre dos cajas de la misma sesión (por ejemplo, llevarse efectivo a la
    /// cuenta digital). No es ingreso ni gasto: es un movimiento interno, así que dos cobros
    /// apareados dejan el arqueo en cero y no distorsionan ventas ni ganancias.
    /// Registra una salida atada a la caja origen y una entrada atada a la caja destino, ambas
    /// con la nota opcional.
    /// </summary>
    public async Task TraspasoEntreCajasAsync(double monto, string deOrigen, string aDestino,
        string? nota = null)
    {
        if (monto <= 0)
            throw new ArgumentException("El monto del traspaso debe ser mayor a cero.");
        // Any method other than CASH counts as the same digital account. CASH to CASH throws, and
        // so does a transfer between two non-CASH methods.
        if (Efectivo(deOrigen) == Efectivo(aDestino))
            throw new ArgumentException("El origen y el destino del traspaso no pueden ser la misma caja.");

        var extra = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim();
        // With a note of " pago " the suffix is " — pago". A blank note leaves no suffix.
        var sufijo = extra == null ? "" : $" — {extra}";

        // The returned id is the one reread after confirming, or 0 if the reread row has no id.
        var id = await InsertarMovimientoAsync(
            "TRASPASO_SALIDA", deOrigen, monto, null,
            $"Traspaso a {Nombre(aDestino)}{sufijo}");

        // The incoming leg carries the outgoing leg's id as its reference, which pairs the two
        // rows.
        await InsertarMovimientoAsync(
            "TRASPASO_ENTRADA", aDestino, monto, id,
            $"Traspaso desde {Nombre(deOrigen)}{sufijo}");
    }

    internal static bool Efectivo(string? m) => m == "CASH";
    internal static string Nombre(string? m) => Efectivo(m) ? "efectivo" : "cuenta digital";

    /// <summary>
    /// Movements whose type is in neither Ingresos nor Gastos add nothing. Any method other than
    /// CASH counts as non-cash, including null.
    /// </summary>
    public static TotalesPorMetodo TotalesPorMetodoDe(IEnumerable<CashMovement> movimientos)
    {
        double ingEf = 0, ingNo = 0, gastEf = 0, gastNo = 0;

        foreach (var m in movimientos)
        {
            bool efectivo = m.PaymentMethod == "CASH";

            if (CashMovementTypes.Ingresos.Contains(m.Type))
            {
                if (efectivo) ingEf += m.Amount;
                else ingNo += m.Amount;
            }
            else if (CashMovementTypes.Gastos.Contains(m.Type))
            {
                if (efectivo) gastEf += m.Amount;
                else gastNo += m.Amount;
            }
        }

        return new TotalesPorMetodo
        {
            IngresosEfectivo = ingEf,
            IngresosNoEfectivo = ingNo,
            GastosEfectivo = gastEf,
            GastosNoEfectivo = gastNo
        };
    }

    public async Task<TotalesPorMetodo> ObtenerTotalesPorMetodoAsync(long sessionId)
    {
        var movs = await ObtenerMovimientosSesionAsync(sessionId);
        return TotalesPorMetodoDe(movs);
    }

    /// <summary>Saldo actual de la caja en efectivo: apertura + ventas − gastos en efectivo.</summary>
    public async Task<double> SaldoEfectivoActualAsync()
    {
        var session = await ObtenerSesionActivaAsync();
        // With no open session the balance is 0.
        if (session == null) return 0;

        var totales = await ObtenerTotalesPorMetodoAsync(session.Id!.Value);
        // Opening 500 plus cash income 300 minus cash expenses 120 gives 680. Non-cash totals
        // never enter this balance.
        return session.OpeningAmount + totales.IngresosEfectivo - totales.GastosEfectivo;
    }

    public async Task<CashSession> CerrarSesionYAbrirNuevaAsync(
        long sessionId,
        double efectivoContado,
        double openingAmountNuevaSesion,
        string? observaciones,
        string userId = "default")
    {
        // The session is read from the local catalog without refreshing first.
        var sessionActual = SyncSesiones.PorId(_local.Db, sessionId)
            ?? throw new InvalidOperationException($"No se encontró la sesión con id {sessionId}");

        var totales = await ObtenerTotalesPorMetodoAsync(sessionActual.Id!.Value);

        // This is the same formula as the current cash balance, frozen into the closed session.
        var esperado = sessionActual.OpeningAmount + totales.IngresosEfectivo - totales.GastosEfectivo;
        // A positive value means more cash was counted than expected. Counting 700 against an
        // expected 680 gives 20.
        var diferencia = efectivoContado - esperado;
        var ahora = AccesoLocal.Ahora();

        sessionActual.Status = "CLOSED";
        sessionActual.ClosedAt = ahora;
        sessionActual.TotalIngresosEfectivo = totales.IngresosEfectivo;
        sessionActual.TotalIngresosNoEfectivo = totales.IngresosNoEfectivo;
        sessionActual.TotalGastosEfectivo = totales.GastosEfectivo;
        sessionActual.TotalGastosNoEfectivo = totales.GastosNoEfectivo;
        sessionActual.EfectivoEsperado = esperado;
        sessionActual.EfectivoContado = efectivoContado;
        sessionActual.Diferencia = diferencia;
        sessionActual.Observaciones = observaciones;
        sessionActual.UpdatedAt = ahora;

        // Se registra el cierre completo (totales + diferencia) en el catálogo local.
        SyncSesiones.GuardarLocal(_local.Db, sessionActual);

        // The new session opens after the close is saved. Its opening amount is the one passed in,
        // not the counted cash.
        return await AbrirSesionAsync(openingAmountNuevaSesion, userId);
    }
}

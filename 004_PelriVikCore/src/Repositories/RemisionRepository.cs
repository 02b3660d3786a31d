/*
 * Manages credit remissions stored in Supabase, scoped to the signed-in user's company. CrearAsync
 * works out the totals, inserts the header under a consecutive folio that it retries on
 * collisions, and then takes physical items out of stock through the accessory, variant and piece
 * repositories. AbonarAsync first records each payment as a sale through VentaRepository, then
 * saves a payment row linked to it by the sale's SyncId, and RecalcularAsync rewrites Pagado and
 * Estado from the stored payments. QuitarAbonoAsync and CancelarAsync follow the same links
 * backwards: they undo the sales, delete the payments and, on cancel, return stock using the piece
 * reference string that was used when it was taken out.
 */
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using Newtonsoft.Json;
using Supabase.Postgrest.Constants;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Remisiones a crédito (Supabase): cabecera + abonos. Al crear una remisión descuenta
/// el inventario de los artículos físicos, y cada abono se registra como una venta
/// para que entre al corte del día.
/// </summary>
public sealed class RemisionRepository
{
    /// <summary>
    /// Inventory and sales side effects are delegated to these repositories; this class only talks
    /// to Postgrest directly for the remision and remision_abono tables.
    /// </summary>
    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly VentaRepository _ventas;
    private readonly AccesorioRepository _accesorios;
    private readonly AccesorioVarianteRepository _variantes;
    private readonly PiezaRepository _piezas;

    public RemisionRepository(SupabaseClientProvider provider, AuthService auth,
        VentaRepository ventas, AccesorioRepository accesorios, AccesorioVarianteRepository variantes,
        PiezaRepository piezas)
    {
        _client = provider.Client;
        _auth = auth;
        _ventas = ventas;
        _accesorios = accesorios;
        _variantes = variantes;
        _piezas = piezas;
    }

    /// <summary>
    /// Every query that filters by company goes through here, so a user with no linked company gets
    /// an exception instead of an unfiltered query.
    /// </summary>
    private async Task<string> EmpresaIdAsync()
        => await _auth.ObtenerEmpresaIdActualAsync()
           ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");

    /// <summary>
    /// Timestamps are UTC in ISO 8601 round-trip format, and one value is reused for all fields set
    /// within a single operation.
    /// </summary>
    private static string Ahora() => DateTime.UtcNow.ToString("o");

    public async Task<List<Remision>> ListarAsync()
    {
        string emp = await EmpresaIdAsync();
        // Soft-deleted rows are excluded, and the highest folio comes first.
        var response = await _client.Postgrest.Table<Remision>()
            .Filter("empresa_id", Operator.Equals, emp)
            .Filter("deleted_at", Operator.Is, "null")
            .Order("folio", Ordering.Descending)
            .Get();
        return response.Models;
    }

    public async Task<List<RemisionAbono>> AbonosAsync(long remisionId)
    {
        // Filters only by remision id and returns payments oldest first. RecalcularAsync and
        // CancelarAsync rely on this list.
        var response = await _client.Postgrest.Table<RemisionAbono>()
            .Filter("remision_id", Operator.Equals, remisionId)
            .Order("fecha", Ordering.Ascending)
            .Get();
        return response.Models;
    }

    /// <summary>Suma de los abonos de remisiones cobrados desde <paramref name="desdeLocal"/>.</summary>
    public async Task<double> CobradoDesdeAsync(DateTime desdeLocal)
    {
        string emp = await EmpresaIdAsync();
        // The local start time is converted to UTC and formatted with a trailing Z, so it compares
        // correctly against UTC fecha values. The sum is done in memory and rounded to cents.
        var abonos = (await _client.Postgrest.Table<RemisionAbono>()
            .Filter("empresa_id", Operator.Equals, emp)
            .Filter("fecha", Operator.GreaterThanOrEqual, desdeLocal.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))
            .Get()).Models;
        return Math.Round(abonos.Sum(a => a.Monto), 2);
    }

    /// <summary>Crea la remisión y descuenta del inventario los artículos físicos del detalle.</summary>
    public async Task<Remision> CrearAsync(Remision remision, IReadOnlyList<RemisionItem> items)
    {
        string eid = await EmpresaIdAsync();
        string ahora = Ahora();
        remision.EmpresaId = eid;
        remision.Items = JsonConvert.SerializeObject(items);
        remision.Subtotal = Math.Round(items.Sum(i => i.Importe), 2);
        // Discounts larger than the subtotal are floored at zero, e.g. subtotal 100 and discount
        // 150 give a total of 0.
        remision.Total = Math.Max(0, Math.Round(remision.Subtotal - remision.Descuento, 2));
        // Cost is the unit cost times the quantity, summed over all items, while Subtotal sums
        // each item's own Importe.
        remision.Costo = Math.Round(items.Sum(i => i.Costo * i.Cantidad), 2);
        remision.Pagado = 0;
        remision.Estado = "PENDIENTE";
        remision.CreadoPor = _auth.CurrentEmail ?? string.Empty;
        if (string.IsNullOrEmpty(remision.Fecha)) remision.Fecha = ahora;
        remision.CreatedAt = ahora;
        remision.UpdatedAt = ahora;

        Remision? creada = null;
        // At most five attempts are made. After a duplicate on attempts 0 to 3 the folio is
        // recomputed; a duplicate on the fifth attempt, or any other error, propagates to the
        // caller.
        for (int intento = 0; creada == null; intento++)
        {
            // Id is cleared and a new SyncId is generated on every attempt, so a retry is never
            // mistaken for the row that failed.
            remision.Id = null;
            remision.SyncId = Guid.NewGuid().ToString();
            remision.Folio = await SiguienteFolioAsync(eid);
            try
            {
                var response = await _client.Postgrest.Table<Remision>().Insert(remision);
                creada = response.Models.First();
            }
            catch (Exception ex) when (intento < 4 && EsDuplicado(ex))
            {
                // Folio duplicado: recalcula y reintenta en vez de mostrar un error.
            }
        }

        // Stock is only touched after the insert succeeds, so a failed insert leaves inventory
        // unchanged.
        await SacarDelInventarioAsync(creada, items);
        return creada;
    }

    /// <summary>Consecutivo por empresa: el máximo de <c>folio</c> (incluye canceladas) + 1.</summary>
    private async Task<int> SiguienteFolioAsync(string eid)
    {
        // No deleted_at filter is applied here, so deleted and cancelled remissions still reserve
        // their folio. For example, if the max is 41 the result is 42, and with no rows it is 1.
        var ultima = (await _client.Postgrest.Table<Remision>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Order("folio", Ordering.Descending)
            .Limit(1)
            .Get()).Models.FirstOrDefault();
        return (ultima?.Folio ?? 0) + 1;
    }

    /// <summary>
    /// Duplicates are detected only by message text: PostgreSQL's unique-violation SQLSTATE, the
    /// word duplicate, or the folio_unico constraint name.
    /// </summary>
    private static bool EsDuplicado(Exception ex)
        => ex.Message.Contains("23505", StringComparison.Ordinal)
           || ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("folio_unico", StringComparison.OrdinalIgnoreCase);

    private async Task SacarDelInventarioAsync(Remision r, IReadOnlyList<RemisionItem> items)
    {
        // A remission made up only of CONCEPTO lines needs no inventory lists, so the three list
        // queries are skipped.
        if (items.All(i => i.Tipo == "CONCEPTO")) return;
        var accesorios = await _accesorios.ListarAsync();
        var variantes = await _variantes.ListarAsync();
        var piezas = await _piezas.ListarAsync();
        foreach (var it in items)
        {
            // For accessories, a variant id takes precedence over the accessory id. Ids that are
            // not found in the loaded lists are skipped without error.
            if (it.Tipo == "ACCESORIO" && it.VarianteId is { } vid)
            {
                var var = variantes.FirstOrDefault(v => v.Id == vid);
                if (var != null) await _variantes.DescontarStockAsync(var, it.Cantidad);
            }
            else if (it.Tipo == "ACCESORIO" && it.AccesorioId is { } aid)
            {
                var acc = accesorios.FirstOrDefault(a => a.Id == aid);
                if (acc != null) await _accesorios.DescontarStockAsync(acc, it.Cantidad);
            }
            else if (it.Tipo == "PIEZA" && it.PiezaId is { } pid)
            {
                var pieza = piezas.FirstOrDefault(p => p.Id == pid);
                // Pieces are recorded as a sale under ReferenciaPiezas(r), and
                // RegresarAlInventarioAsync later passes that same string to
                // RevertirVentaPosAsync, so the folio text must not change in between.
                if (pieza != null) await _piezas.RegistrarVentaAsync(pieza, it.Cantidad, it.Precio, ReferenciaPiezas(r));
            }
        }
    }

    /// <summary>
    /// Registra un abono: lo convierte en una venta (entra al corte del día), guarda la fila del abono
    /// y recalcula Estado/Pagado en la remisión.
    /// </summary>
    public async Task<Remision> AbonarAsync(Remision r, double monto, string metodo, string nota)
    {
        if (r.Estado == "CANCELADA") throw new InvalidOperationException("La remisión está cancelada.");
        monto = Math.Round(monto, 2);
        if (monto <= 0) throw new InvalidOperationException("El abono debe ser mayor a cero.");
        // The 0.005 tolerance absorbs rounding. With a saldo of 100, an amount of 100.004 rounds
        // to 100.00 and passes, while 100.01 is rejected.
        if (monto > r.Saldo + 0.005) throw new InvalidOperationException($"El abono es mayor que el saldo ({r.Saldo:C2}).");

        string ahora = Ahora();
        // Only the margin share of the payment counts as the sale total. For example, with Total
        // 1000, Costo 600 and a payment of 250, proporcion is 0.4, so Subtotal is 250 and Total is
        // 100. A zero total uses a proportion of 1.
        double proporcion = r.Total > 0.005 ? Math.Clamp((r.Total - r.Costo) / r.Total, 0, 1) : 1;
        var venta = new Venta
        {
            ClienteId = r.ClienteId,
            FechaVenta = ahora,
            Subtotal = monto,
            Descuento = 0,
            Total = Math.Round(monto * proporcion, 2),
            Impuesto = 0,
            Notas = NotasAbono(r),
            Entregado = true
        };
        // The sale is inserted first because the payment row stores its SyncId.
        venta = await _ventas.InsertarVentaConItemsAsync(venta, Array.Empty<VentaItem>(), metodo);

        var abono = new RemisionAbono
        {
            EmpresaId = r.EmpresaId,
            SyncId = Guid.NewGuid().ToString(),
            RemisionId = r.Id!.Value,
            Monto = monto,
            Metodo = metodo,
            Fecha = ahora,
            Nota = nota.Trim(),
            VentaSyncId = venta.SyncId ?? string.Empty,
            CreadoPor = _auth.CurrentEmail ?? string.Empty,
            CreatedAt = ahora,
            UpdatedAt = ahora
        };
        try
        {
            await _client.Postgrest.Table<RemisionAbono>().Insert(abono);
        }
        catch
        {
            // If the payment insert fails, the sale just created is undone so it does not enter
            // the day's cut. That sale has no items, so no stock is returned. The original
            // exception is rethrown.
            try { await _ventas.DeshacerVentaAsync(new VentaConItems { Venta = venta, Items = new() }, sumarStock: false); }
            catch { /* best-effort */ }
            throw;
        }
        return await RecalcularAsync(r);
    }

    /// <summary>Quita un abono: deshace su venta y borra el abono, y recalcula el saldo.</summary>
    public async Task<Remision> QuitarAbonoAsync(Remision r, RemisionAbono abono)
    {
        // The sale is undone before the payment row is deleted, while the payment's VentaSyncId is
        // still at hand.
        await DeshacerVentaDeAbonoAsync(abono);
        await _client.Postgrest.Table<RemisionAbono>()
            .Filter("id", Operator.Equals, abono.Id!.Value)
            .Delete();
        return await RecalcularAsync(r);
    }

    private async Task DeshacerVentaDeAbonoAsync(RemisionAbono abono)
    {
        if (string.IsNullOrEmpty(abono.VentaSyncId)) return;
        // The sale is found by loading every sale with its items and matching on SyncId. Payments
        // without a linked sale, or whose sale no longer exists, are skipped.
        var par = (await _ventas.ListarConItemsAsync()).FirstOrDefault(v => v.Venta.SyncId == abono.VentaSyncId);
        if (par != null) await _ventas.DeshacerVentaAsync(par, sumarStock: false);
    }

    /// <summary>Cancela la remisión: borra sus abonos y regresa los artículos al inventario.</summary>
    public async Task<Remision> CancelarAsync(Remision r, string motivo)
    {
        // Calling this on an already cancelled remission returns it unchanged, so stock is not
        // returned twice.
        if (r.Estado == "CANCELADA") return r;
        var abonos = await AbonosAsync(r.Id!.Value);
        foreach (var ab in abonos)
        {
            await DeshacerVentaDeAbonoAsync(ab);
            await _client.Postgrest.Table<RemisionAbono>()
                .Filter("id", Operator.Equals, ab.Id!.Value)
                .Delete();
        }
        await RegresarAlInventarioAsync(r);

        // The passed object is updated in place as well as in the database, so the caller sees the
        // new state without reloading.
        r.Estado = "CANCELADA";
        r.Pagado = 0;
        r.CanceladaEn = Ahora();
        r.MotivoCancelacion = motivo.Trim();
        await _client.Postgrest.Table<Remision>()
            .Filter("id", Operator.Equals, r.Id!.Value)
            .Set(x => x.Estado, r.Estado)
            .Set(x => x.Pagado, 0)
            .Set(x => x.CanceladaEn, r.CanceladaEn)
            .Set(x => x.MotivoCancelacion, r.MotivoCancelacion)
            .Update();
        return r;
    }

    private async Task RegresarAlInventarioAsync(Remision r)
    {
        // Items are read back from the JSON stored in Items at creation. Pieces are reverted with
        // one call by reference and date rather than line by line.
        var items = r.LeerItems();

        if (items.Any(i => i.Tipo == "PIEZA"))
            await _piezas.RevertirVentaPosAsync(ReferenciaPiezas(r), r.Fecha);

        if (!items.Any(i => i.Tipo == "ACCESORIO")) return;
        var accesorios = await _accesorios.ListarAsync();
        var variantes = await _variantes.ListarAsync();
        foreach (var it in items.Where(i => i.Tipo == "ACCESORIO"))
        {
            if (it.VarianteId is { } vid)
            {
                var v = variantes.FirstOrDefault(x => x.Id == vid);
                if (v != null) await _variantes.AgregarStockAsync(v, it.Cantidad);
            }
            else if (it.AccesorioId is { } aid)
            {
                var acc = accesorios.FirstOrDefault(a => a.Id == aid);
                if (acc != null) await _accesorios.AgregarStockAsync(acc, it.Cantidad);
            }
        }
    }

    private async Task<Remision> RecalcularAsync(Remision r)
    {
        var abonos = await AbonosAsync(r.Id!.Value);
        double pagado = Math.Round(abonos.Sum(a => a.Monto), 2);
        r.Pagado = pagado;
        // With Total 500, payments of 200 + 300 give PAGADA, 200 gives PARCIAL and none gives
        // PENDIENTE. The 0.005 tolerance covers cents lost to rounding.
        r.Estado = pagado <= 0.005 ? "PENDIENTE" : pagado + 0.005 >= r.Total ? "PAGADA" : "PARCIAL";
        await _client.Postgrest.Table<Remision>()
            .Filter("id", Operator.Equals, r.Id!.Value)
            .Set(x => x.Pagado, pagado)
            .Set(x => x.Estado, r.Estado)
            .Update();
        return r;
    }

    public static string NotasAbono(Remision r) => "Remisión " + r.FolioTexto + " · abono";

    /// <summary>Referencia con la que se registran y revierten las piezas de la remisión.</summary>
    public static string ReferenciaPiezas(Remision r) => "Remisión " + r.FolioTexto;

    /// <summary>
    /// This matches only sales whose notes begin with "Remisión R-", so it depends on FolioTexto
    /// starting with R- as it does in NotasAbono.
    /// </summary>
    public static bool EsVentaDeRemision(Venta v) => v.Notas.StartsWith("Remisión R-", StringComparison.Ordinal);
}

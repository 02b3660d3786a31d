/*
 * Records expenses in the local offline store. When a CajaRepository is supplied, cash-register
 * movements are added on creation and reverted when a shipping expense is undone. Listing
 * refreshes the local store and then sorts by the Fecha text in descending order. Creation fills
 * in ids and timestamps, saves the row, adds the movement, and only then confirms and rereads the
 * row. Deletion of a shipping expense first locates the row by concept, amount and time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase.Postgrest;

namespace PelriVik.Core.Repositories;

public sealed class GastoRepository
{
    public const string Tabla = "gastos";

    private readonly CajaRepository? _caja;

    private readonly AccesoLocal _local;

    /// <summary>
    /// With no caja, expenses are stored without any cash movement.
    /// </summary>
    public GastoRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local, CajaRepository caja = null)
    {
        _local = local;
        _caja = caja;
    }

    public async Task<List<Gasto>> ListarAsync()
    {
        await _local.RefrescarAsync();
        return Sync.Todos(_local.Db).OrderByDescending(g => g.Fecha, StringComparer.Ordinal).ToList();
    }

    public async Task<List<Gasto>> ListarDesdeAsync(DateTime inicioUtc)
    {
        // The whole list is loaded and refreshed first, then filtered by parsing each Fecha to
        // UTC.
        return (await ListarAsync()).Where(g => Fechas.Utc(g.Fecha) >= inicioUtc).ToList();
    }

    public async Task<Gasto> CrearAsync(Gasto gasto, string paymentMethod = "CASH")
    {
        string ahora = AccesoLocal.Ahora();
        gasto.Id = _local.NuevoIdTemporal();
        gasto.SyncId = Guid.NewGuid().ToString();
        gasto.EmpresaId = await _local.EmpresaIdAsync();
        gasto.CreatedAt = ahora;
        gasto.UpdatedAt = ahora;

        Sync.GuardarLocal(_local.Db, gasto);

        if (_caja != null)
        {
            // The movement is an "EXPENSE" linked to the temporary gasto.Id, using the given
            // payment method, which defaults to "CASH".
            await _caja.AgregarMovimientoLocalAsync("EXPENSE", paymentMethod, gasto.Monto, gasto.Id);
        }

        // One confirmation covers both the row and the movement, and the row is reread afterwards.
        await _local.ConfirmarAsync();
        return Sync.Releer(_local.Db, gasto);
    }

    /// <summary>
    /// Matches the concept "Envío — " plus the client name, an amount within 0.005 and a date
    /// within 2 minutes. The closest match is chosen. For example, with a payment at 10:00:00,
    /// expenses at 10:01:30 and 09:59:50 both qualify, and the 09:59:50 one (10 s away) is deleted.
    /// </summary>
    public async Task EliminarEnvioTiendaAsync(string nombreCliente, double monto, string fechaPago)
    {
        // A non-positive amount or an unparseable date exits without refreshing or changing
        // anything.
        if (monto <= 0 || Fechas.UtcONulo(fechaPago) is not DateTime cuando)
        {
            return;
        }

        await _local.RefrescarAsync();

        var g = Sync.Todos(_local.Db)
            .Where(g =>
                g.Concepto == ("Envío — " + nombreCliente)
                && Math.Abs(g.Monto - monto) < 0.005
                && Math.Abs((Fechas.Utc(g.Fecha) - cuando).TotalMinutes) <= 2
            )
            .OrderBy(g => Math.Abs((Fechas.Utc(g.Fecha) - cuando).TotalSeconds))
            .FirstOrDefault();

        if (g == null)
        {
            return;
        }

        if (_caja != null)
        {
            // The cash movement is reverted before the row is deleted, and both are committed by
            // the final ConfirmarAsync.
            await _caja.RevertirMovimientoLocalAsync("EXPENSE", Tabla, g.Id, g.Monto, g.Fecha, "Envío de venta deshecha");
        }

        Sync.ActualizarIds(_local.Db, g);
        Sync.BorrarLocal(_local.Db, g);
        await _local.ConfirmarAsync();
    }

    public async Task EliminarAsync(Gasto gasto)
    {
        // Plain deletion leaves any cash movement untouched.
        Sync.ActualizarIds(_local.Db, gasto);
        Sync.BorrarLocal(_local.Db, gasto);
        await _local.ConfirmarAsync();
    }

    public static readonly TablaSync<Gasto> Sync = new TablaSync<Gasto>(
        "gastos",
        (Gasto g) => g.Id,
        delegate(Gasto g, long? id)
        {
            g.Id = id;
        },
        (Gasto g) => g.SyncId,
        (Gasto g) => g.UpdatedAt
    );
}

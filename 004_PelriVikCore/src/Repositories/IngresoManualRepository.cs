/*
 * Records manual income entries in the local offline store, following the same create, list and
 * delete flow as expenses. When a CajaRepository is supplied, each new entry also adds a
 * cash-register movement. Listing refreshes the local store and sorts by the Fecha text in
 * descending order. Creation assigns a temporary id, a SyncId, the company and timestamps, saves
 * the row, adds the movement, and then confirms once and rereads the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase.Postgrest.Models;
using Supabase.Postgrest;

namespace PelriVik.Core.Repositories;

public sealed class IngresoManualRepository
{
    public const string Tabla = "ingresos_manuales";

    private readonly CajaRepository? _caja;

    private readonly AccesoLocal _local;

    /// <summary>
    /// The caja parameter is optional. When it is null, income is stored with no cash movement.
    /// </summary>
    public IngresoManualRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local, CajaRepository caja = null)
    {
        _local = local;
        _caja = caja;
    }

    public async Task<List<IngresoManual>> ListarAsync()
    {
        await _local.RefrescarAsync();
        return Sync.Todos(_local.Db).OrderByDescending(i => i.Fecha, StringComparer.Ordinal).ToList();
    }

    public async Task<List<IngresoManual>> ListarDesdeAsync(DateTime inicioUtc)
    {
        // Filters the refreshed full list by parsing each Fecha to UTC and comparing it with
        // inicioUtc.
        return (await ListarAsync()).Where(i => Fechas.Utc(i.Fecha) >= inicioUtc).ToList();
    }

    public async Task<IngresoManual> CrearAsync(IngresoManual ingreso)
    {
        string ahora = AccesoLocal.Ahora();
        ingreso.Id = _local.NuevoIdTemporal();
        ingreso.SyncId = Guid.NewGuid().ToString();
        ingreso.EmpresaId = await _local.EmpresaIdAsync();
        ingreso.CreatedAt = ahora;
        ingreso.UpdatedAt = ahora;

        Sync.GuardarLocal(_local.Db, ingreso);

        if (_caja != null)
        {
            // Capital contributions become "APORTACION_CAPITAL" and all other entries become
            // "SALE". The payment method is derived from Tipo through
            // TiposIngreso.ToPaymentMethod.
            string tipo = (ingreso.EsAportacion ? "APORTACION_CAPITAL" : "SALE");
            await _caja.AgregarMovimientoLocalAsync(
                tipo,
                TiposIngreso.ToPaymentMethod(ingreso.Tipo),
                ingreso.Monto,
                ingreso.Id
            );
        }

        // The single confirmation commits the row and the movement together in one step.
        await _local.ConfirmarAsync();
        return Sync.Releer(_local.Db, ingreso);
    }

    public async Task EliminarAsync(IngresoManual ingreso)
    {
        // Deletion removes only the row. No cash movement is reverted here.
        Sync.ActualizarIds(_local.Db, ingreso);
        Sync.BorrarLocal(_local.Db, ingreso);
        await _local.ConfirmarAsync();
    }

    public static readonly TablaSync<IngresoManual> Sync = new TablaSync<IngresoManual>(
        "ingresos_manuales",
        (IngresoManual i) => i.Id,
        delegate(IngresoManual i, long? id)
        {
            i.Id = id;
        },
        (IngresoManual i) => i.SyncId,
        (IngresoManual i) => i.UpdatedAt
    );
}

/*
 * Keeps the state-change history of devices in the local database through its TablaSync
 * descriptor. RegistrarAsync builds a complete entry with a temporary id, a new sync id, the
 * company id and one timestamp shared by Fecha, CreatedAt and UpdatedAt, then saves it through
 * AccesoLocal. ListarPorDispositivoAsync reads synchronously from the same store.
 */
using Supabase;
using Supabase.Postgrest.Constants;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Bitácora de cambios de estado de los dispositivos.
/// Se escribe sobre la base local (funciona sin cliente; <see cref="MotorSync"/> la sincroniza).
/// </summary>
public sealed class EstadoHistorialRepository
{
    public const string Tabla = "estado_historial";

    /// <summary>
    /// The only foreign key is to dispositivos; GetValueOrDefault stores a null resolved id as 0.
    /// </summary>
    public static readonly TablaSync<EstadoHistorial> Sync = new TablaSync<EstadoHistorial>(
            tabla: Tabla,
            id: h => h.Id,
            fijarId: (h, id) => h.Id = id,
            syncId: h => h.SyncId,
            updatedAt: h => h.UpdatedAt)
        .ConFk("dispositivos", h => h.DispositivoId, (h, id) => h.DispositivoId = id.GetValueOrDefault());

    private readonly AccesoLocal _local;

    public EstadoHistorialRepository(
        SupabaseClientProvider provider,
        AuthService auth,
        AccesoLocal local)
    {
        _local = local;
    }

    public Task<List<EstadoHistorial>> ListarPorDispositivoAsync(long dispositivoId)
    {
        var db = _local.Db;
        // An entry matches whether it holds the given device id or the id Resolver maps it to.
        var id = db.Resolver("dispositivos", dispositivoId);
        // The work is synchronous, so the list is wrapped in a completed task. Entries are sorted
        // by an ordinal comparison of Fecha, newest first.
        return Task.FromResult(Sync.Todos(db)
            .Where(h => h.DispositivoId == id || h.DispositivoId == dispositivoId)
            .OrderByDescending(h => h.Fecha, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>Registro de transición de estado — se sincroniza (NO efímero).</summary>
    public async Task<EstadoHistorial> RegistrarAsync(long dispositivoId, string? estadoAnterior,
        string estadoNuevo, string observacion = "")
    {
        var ahora = AccesoLocal.Ahora();
        var registro = new EstadoHistorial
        {
            Id = _local.NuevoIdTemporal(),
            DispositivoId = dispositivoId,
            EstadoAnterior = estadoAnterior,
            EstadoNuevo = estadoNuevo,
            Observacion = observacion,
            Fecha = ahora,
            SyncId = Guid.NewGuid().ToString(),
            EmpresaId = await _local.EmpresaIdAsync(),
            CreatedAt = ahora,
            UpdatedAt = ahora,
        };
        return await _local.GuardarAsync(Sync, registro);
    }
}

/*
 * Manages devices through the local database held by AccesoLocal, reading and saving rows through
 * the static TablaSync descriptor. The remote client is used only to fetch a device missing
 * locally while online, and it is passed to the order number generator. Creation stamps a
 * temporary id, a new sync id, the company, the user and timestamps. Updates refresh both update
 * times. Deletion only sets DeletedAt, which ListarAsync filters out. Lookups by a foreign id
 * resolve it with Resolver and match both the raw and the resolved value, so a row matches
 * whichever of the two ids it holds.
 */
using Supabase;
using Supabase.Postgrest.Constants;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Repositorio de dispositivos en reparación. Opera sobre la base local
/// (funciona sin cliente); la sincronización la lleva el <see cref="MotorSync"/>.
/// </summary>
public sealed class DispositivoRepository
{
    public const string Tabla = "dispositivos";

    /// <summary>
    /// Configuración de sincronización de la tabla. Incluye la resolución
    /// de sus FKs al bajar una fila.
    /// </summary>
    public static readonly TablaSync<Dispositivo> Sync = new TablaSync<Dispositivo>(
            tabla: Tabla,
            id: d => d.Id,
            fijarId: (d, id) => d.Id = id,
            syncId: d => d.SyncId,
            updatedAt: d => d.UpdatedAt)
        .ConFk("clientes", d => d.ClienteId, (d, id) => d.ClienteId = id.GetValueOrDefault())
        .ConFk("dispositivos", d => d.OtOrigenId, (d, id) => d.OtOrigenId = id);

    private readonly Client _client;
    private readonly AuthService _auth;
    private readonly OrdenGenerator _ordenGenerator;
    private readonly AccesoLocal _local;

    public DispositivoRepository(
        SupabaseClientProvider provider,
        AuthService auth,
        OrdenGenerator ordenGenerator,
        AccesoLocal local)
    {
        _client = provider.Client;
        _auth = auth;
        _ordenGenerator = ordenGenerator;
        _local = local;
    }

    public async Task<List<Dispositivo>> ListarAsync()
    {
        // Awaited before reading so the listing includes whatever RefrescarAsync brings into the
        // local database.
        await _local.RefrescarAsync();
        // Sorting is an ordinal string comparison of FechaIngreso, newest first, which is
        // chronological only while all dates share one fixed-width format.
        return Sync.Todos(_local.Db)
            .Where(d => d.DeletedAt == null)
            .OrderByDescending(d => d.FechaIngreso, StringComparer.Ordinal)
            .ToList();
    }

    public async Task<List<Dispositivo>> ListarPorClienteAsync(long clienteId)
    {
        // Se resuelve el id del cliente y se contemplan ambos valores.
        var idResuelto = _local.Db.Resolver("clientes", clienteId);
        var todos = await ListarAsync();
        // A device matches if its ClienteId equals either the given id or the id Resolver returned
        // for it.
        return todos.Where(d => d.ClienteId == idResuelto || d.ClienteId == clienteId).ToList();
    }

    public async Task<Dispositivo?> ObtenerPorIdAsync(long id)
    {
        var local = Sync.PorId(_local.Db, id);
        if (local != null) return local;
        // The server is queried only when online and for ids above zero; ids of zero or below
        // return null once the local lookup misses.
        if (!_local.EnLinea || id <= 0) return null;
        try
        {
            var resp = await _client.Postgrest.Table<Dispositivo>()
                .Filter("id", Operator.Equals, id).Get();
            var remoto = resp.Models.FirstOrDefault();
            // A row found remotely is stored locally, so the next lookup is served by Sync.PorId.
            if (remoto != null) Sync.GuardarRemota(_local.Db, remoto);
            return remoto;
        }
        catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex)) { return null; }
    }

    /// <summary>
    /// Alta local: se asigna id temporal, NumeroOrden calculado sobre los
    /// datos locales y CodigoSeguimiento. <paramref name="importado"/>
    /// conserva la orden y las fechas originales cuando vienen informadas.
    /// </summary>
    public async Task<Dispositivo> CrearAsync(Dispositivo dispositivo, bool importado = false)
    {
        var empresaId = await _local.EmpresaIdAsync();
        var ahora = AccesoLocal.Ahora();
        dispositivo.Id = _local.NuevoIdTemporal();
        // A new order number is generated unless an import supplies one. GenerarAsync receives
        // every local order number, with nulls passed as empty strings.
        if (!importado || string.IsNullOrEmpty(dispositivo.NumeroOrden))
            dispositivo.NumeroOrden = await _ordenGenerator.GenerarAsync(_client,
                Sync.Todos(_local.Db).Select(d => d.NumeroOrden ?? string.Empty));
        // An existing tracking code is kept; only a null one is generated.
        dispositivo.CodigoSeguimiento ??= CodigoSeguimientoGenerator.Generar();
        // The SyncId is always replaced, even when the caller set one, unlike
        // DiagnosticoRepository.GuardarAsync.
        dispositivo.SyncId = Guid.NewGuid().ToString();
        dispositivo.EmpresaId = empresaId;
        dispositivo.UsuarioId = _auth.CurrentUid;
        // On import a supplied FechaIngreso is kept; otherwise it is set to the creation time.
        if (!importado || string.IsNullOrEmpty(dispositivo.FechaIngreso))
            dispositivo.FechaIngreso = ahora;
        if (!importado || string.IsNullOrEmpty(dispositivo.FechaUltimaActualizacion))
            dispositivo.FechaUltimaActualizacion = ahora;
        dispositivo.CreatedAt = ahora;
        dispositivo.UpdatedAt = ahora;
        return await _local.GuardarAsync(Sync, dispositivo);
    }

    public Task<Dispositivo> ActualizarAsync(Dispositivo dispositivo)
    {
        var ahora = AccesoLocal.Ahora();
        dispositivo.FechaUltimaActualizacion = ahora;
        dispositivo.UpdatedAt = ahora;
        return _local.GuardarAsync(Sync, dispositivo);
    }

    public Task EliminarAsync(Dispositivo dispositivo)
    {
        var ahora = AccesoLocal.Ahora();
        // Soft delete: the row stays stored and is only marked, so the deletion is saved like any
        // other update.
        dispositivo.DeletedAt = ahora;
        dispositivo.UpdatedAt = ahora;
        return _local.GuardarAsync(Sync, dispositivo);
    }

}

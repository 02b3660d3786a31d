/*
 * Reads and writes purchases, their line items and purchase returns directly against the Supabase
 * Postgrest tables, tagging new rows with the signed-in user's company from AuthService. New
 * purchases, items and returns are inserted without an Id, with a fresh GUID SyncId and UTC
 * round-trip timestamps, and each insert or update hands back the row the server returns.
 * Purchases are removed by soft delete through a DeletedAt stamp, while a cancelled return is
 * deleted outright.
 */
using System.Globalization;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;

namespace PelriVik.Core.Repositories;

public sealed class CompraRepository
{
    /// <summary>
    /// Pairs the "compras" table with accessors for a purchase's id, sync id and last-update stamp,
    /// plus a setter that lets the id be replaced.
    /// </summary>
    public static readonly TablaSync<Compra> Sync = new(
        tabla: "compras",
        id: c => c.Id,
        fijarId: (c, id) => c.Id = id,
        syncId: c => c.SyncId,
        updatedAt: c => c.UpdatedAt);

    public const string Tabla = "compras";

    private readonly Supabase.Client _client;
    private readonly AuthService _auth;

    public CompraRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    public async Task<List<Compra>> ListarAsync()
    {
        // Only rows whose deleted_at is null come back, so purchases removed by EliminarAsync
        // disappear here; the newest fecha is first.
        var resultado = await _client.Postgrest
            .Table<Compra>()
            .Filter("deleted_at", Operator.Is, "null")
            .Order("fecha", Ordering.Descending)
            .Get();

        return resultado.Models;
    }

    public async Task<List<CompraItem>> ListarItemsAsync(long compraId)
    {
        // Items are matched on the compraid column; a purchase with no items yields an empty list.
        var resultado = await _client.Postgrest
            .Table<CompraItem>()
            .Filter("compraid", Operator.Equals, compraId)
            .Get();

        return resultado.Models;
    }

    public async Task<Compra> CrearAsync(Compra compra)
    {
        // Fails before anything is written if the user has no linked company.
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        // One "o" UTC string is shared by FechaRegistro, CreatedAt and UpdatedAt, so the three
        // stamps are identical.
        var fechaLocal = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        // Id is cleared so the database assigns it, while the GUID SyncId gives the row an
        // identity known before the insert.
        compra.Id = null;
        compra.SyncId = Guid.NewGuid().ToString();
        compra.EmpresaId = empresaId;
        compra.UsuarioId = _auth.CurrentUid;
        compra.FechaRegistro = fechaLocal;
        compra.CreatedAt = fechaLocal;
        compra.UpdatedAt = fechaLocal;

        var resultado = await _client.Postgrest
            .Table<Compra>()
            .Insert(compra);

        // First() takes the inserted row echoed back by the server, which carries the assigned Id.
        return resultado.Models.First();
    }

    public async Task<CompraItem> AgregarItemAsync(CompraItem item)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync();

        item.Id = null;
        item.SyncId = Guid.NewGuid().ToString();
        item.EmpresaId = empresaId;
        item.CreatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        var resultado = await _client.Postgrest
            .Table<CompraItem>()
            .Insert(item);

        return resultado.Models.First();
    }

    public async Task<CompraItem> ActualizarItemAsync(CompraItem item)
    {
        // Update targets the row by the model's primary key, so the item must already carry its
        // Id.
        var resultado = await _client.Postgrest
            .Table<CompraItem>()
            .Update(item);

        return resultado.Models.First();
    }

    public async Task<Compra> ActualizarAsync(Compra compra)
    {
        var resultado = await _client.Postgrest
            .Table<Compra>()
            .Update(compra);

        return resultado.Models.First();
    }

    public Task EliminarAsync(Compra compra)
    {
        // Soft delete: the row stays in the table with a DeletedAt stamp, which is what
        // ListarAsync filters out.
        compra.DeletedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        return _client.Postgrest
            .Table<Compra>()
            .Update(compra);
    }
    public async Task<List<CompraItem>> ListarTodosLosItemsAsync()
    {
        // No filter is applied, so items of every purchase come back, including those whose
        // purchase was soft-deleted.
        var resultado = await _client.Postgrest
            .Table<CompraItem>()
            .Get();

        return resultado.Models;
    }
    /// <summary>Lista todas las devoluciones.</summary>
    public async Task<List<DevolucionCompra>> ListarDevolucionesAsync()
    {
        var resultado = await _client.Postgrest
            .Table<DevolucionCompra>()
            .Order("fecha", Ordering.Ascending)
            .Get();
        return resultado.Models;
    }

    /// <summary>Solicita una devolución (queda pendiente de confirmar).</summary>
    public async Task<DevolucionCompra> SolicitarDevolucionAsync(
        Compra compra, CompraItem item, int cantidad)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException(
                "El usuario no tiene una empresa vinculada.");

        var fechaLocal = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // The return starts pending (Completada false). compra.Id and item.Id must be set, since
        // .Value on a null Id throws InvalidOperationException. The refund is unit cost times
        // quantity: for example, 3 units at 12.5 give 37.5.
        var devolucion = new DevolucionCompra
        {
            CompraId = compra.Id!.Value,
            CompraItemId = item.Id!.Value,
            NombreItem = item.Nombre,
            Cantidad = cantidad,
            MontoReembolso = item.CostoUnitario * cantidad,
            Completada = false,
            Fecha = fechaLocal,
            SyncId = Guid.NewGuid().ToString(),
            EmpresaId = empresaId,
            CreatedAt = fechaLocal,
            UpdatedAt = fechaLocal,
        };

        var resultado = await _client.Postgrest
            .Table<DevolucionCompra>()
            .Insert(devolucion);
        return resultado.Models.First();
    }

    /// <summary>Marca la devolución como completada.</summary>
    public async Task<DevolucionCompra> MarcarDevolucionCompletadaAsync(
        DevolucionCompra devolucion)
    {
        // The flag and the completion stamp are both sent in a single Update.
        devolucion.Completada = true;
        devolucion.FechaCompletada =
            DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        var resultado = await _client.Postgrest
            .Table<DevolucionCompra>()
            .Update(devolucion);
        return resultado.Models.First();
    }
    
    /// <summary>Cancela una devolución eliminándola.</summary>
    public Task CancelarDevolucionAsync(DevolucionCompra devolucion)
    {
        // Unlike EliminarAsync this is a hard delete, filtered by id; devolucion.Id must be
        // non-null.
        return _client.Postgrest
            .Table<DevolucionCompra>()
            .Filter("id", Operator.Equals, devolucion.Id!.Value)
            .Delete();
    }
}

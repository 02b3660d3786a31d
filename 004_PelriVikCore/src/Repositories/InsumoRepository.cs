/*
 * Manages supply items directly in the remote Postgrest table, without the local offline store.
 * Ordinary fields are inserted or updated as whole rows. Stock changes go through the
 * "pelrivik_mover_stock" RPC, which identifies the item by SyncId and returns the new stock.
 * ActualizarAsync combines the two steps: it updates the row and then, if the old stock is given
 * and differs, moves the difference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using Supabase;

namespace PelriVik.Core.Repositories;

public sealed class InsumoRepository
{
    private readonly Client _client;

    private readonly AuthService _auth;

    public InsumoRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    public async Task<List<Insumo>> ListarAsync()
    {
        return (await _client.Postgrest.Table<Insumo>().Order("nombre", Supabase.Postgrest.Constants.Ordering.Ascending, Supabase.Postgrest.Constants.NullPosition.First).Get()).Models;
    }

    public async Task<Insumo> CrearAsync(Insumo insumo)
    {
        // Creation throws when the current user has no linked company.
        string empresaId = (await _auth.ObtenerEmpresaIdActualAsync()) ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");

        string ahora = System.DateTime.UtcNow.ToString("o");
        // Id is cleared so the server assigns it, and the inserted row is returned.
        insumo.Id = null;
        insumo.SyncId = System.Guid.NewGuid().ToString();
        insumo.EmpresaId = empresaId;
        insumo.FechaCreacion = ahora;
        insumo.CreatedAt = ahora;
        insumo.UpdatedAt = ahora;

        return (await _client.Postgrest.Table<Insumo>().Insert(insumo)).Models.First();
    }

    public async Task<Insumo> ActualizarAsync(Insumo insumo, int? stockAnterior = null)
    {
        var respuesta = await _client.Postgrest.Table<Insumo>().Update(insumo);
        Insumo actualizado = respuesta.Models.First();

        // Example: with stockAnterior 10 and Stock 15, a delta of +5 is sent and the returned
        // stock replaces the value. Without stockAnterior, only the plain update runs.
        if (stockAnterior is int previo && insumo.Stock != previo)
        {
            actualizado.Stock = await MoverStockAsync(actualizado, insumo.Stock - previo);
        }

        return actualizado;
    }

    public Task EliminarAsync(Insumo insumo)
    {
        // Id!.Value throws InvalidOperationException when Id is null.
        return _client.Postgrest.Table<Insumo>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, insumo.Id!.Value).Delete();
    }

    public async Task<Insumo> AgregarStockAsync(Insumo insumo, int cantidad)
    {
        // The passed object is modified in place with the stock returned by the server.
        insumo.Stock = await MoverStockAsync(insumo, cantidad);
        return insumo;
    }

    public async Task<Insumo> DescontarStockAsync(Insumo insumo, int cantidad)
    {
        // Negates the quantity, so DescontarStockAsync(x, 3) sends a delta of -3.
        insumo.Stock = await MoverStockAsync(insumo, -cantidad);
        return insumo;
    }

    private async Task<int> MoverStockAsync(Insumo insumo, int delta)
    {
        // Each call sends a new GUID as p_mov_id, so every call is recorded as a separate
        // movement.
        var respuesta = await _client.Postgrest.Rpc(
            "pelrivik_mover_stock",
            new Dictionary<string, object>
            {
                ["p_mov_id"] = System.Guid.NewGuid().ToString(),
                ["p_tabla"] = "insumos",
                ["p_sync_id"] = insumo.SyncId!,
                ["p_delta"] = delta
            }
        );

        // The response text is trimmed and parsed as an invariant integer. A non-integer response
        // throws FormatException.
        return int.Parse(respuesta.Content!.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
    }
}

/*
 * Manages password cards per client through Postgrest, using a soft delete. Deleting stamps
 * DeletedAt and updates the row, and listing only returns rows whose deleted_at is null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using Supabase;

namespace PelriVik.Core.Repositories;

public sealed class PasswordCardRepository
{
    private readonly Client _client;

    private readonly AuthService _auth;

    public PasswordCardRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    public async Task<List<PasswordCard>> ListarPorClienteAsync(long clienteId)
    {
        // Filters by client and deleted_at IS NULL, then orders by id ascending, so soft-deleted
        // cards are hidden.
        return (await _client.Postgrest.Table<PasswordCard>().Filter("clienteid", Supabase.Postgrest.Constants.Operator.Equals, clienteId).Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Order("id", Supabase.Postgrest.Constants.Ordering.Ascending, Supabase.Postgrest.Constants.NullPosition.First)
            .Get()).Models;
    }

    public async Task<PasswordCard> CrearAsync(PasswordCard card)
    {
        string empresaId = (await _auth.ObtenerEmpresaIdActualAsync()) ?? throw new System.InvalidOperationException("El usuario no tiene una empresa vinculada.");

        // Id is cleared for a server-assigned value, and SyncId and EmpresaId are set before the
        // insert.
        card.Id = null;
        card.SyncId = System.Guid.NewGuid().ToString();
        card.EmpresaId = empresaId;

        return (await _client.Postgrest.Table<PasswordCard>().Insert(card)).Models.First();
    }

    public async Task<PasswordCard> ActualizarAsync(PasswordCard card)
    {
        return (await _client.Postgrest.Table<PasswordCard>().Update(card)).Models.First();
    }

    public Task EliminarAsync(PasswordCard card)
    {
        // The row stays in the table with a timestamp, which excludes it from
        // ListarPorClienteAsync. The whole card is sent in the update.
        card.DeletedAt = System.DateTime.UtcNow.ToString("o");
        return _client.Postgrest.Table<PasswordCard>().Update(card);
    }
}

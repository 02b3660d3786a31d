/*
 * Reads and writes device diagnostics directly against the remote Postgrest table, with no local
 * copy. Listing filters by device, leaves out rows with a DeletedAt value and sorts newest first.
 * Saving stamps the company, user and timestamps, then inserts the row and returns it as stored.
 */
using System.Text.Json;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

public sealed class DiagnosticoRepository
{
    private readonly Supabase.Client _client;
    private readonly AuthService _auth;

    public DiagnosticoRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    public async Task<List<DiagnosticoDispositivo>> ListarPorDispositivoAsync(long dispositivoId)
    {
        var resp = await _client.Postgrest.Table<DiagnosticoDispositivo>()
            .Filter("dispositivo_id", Operator.Equals, dispositivoId)
            .Filter("deleted_at", Operator.Is, "null")
            .Order("created_at", Ordering.Descending)
            .Get();
        return resp.Models;
    }

    public async Task<DiagnosticoDispositivo> GuardarAsync(DiagnosticoDispositivo d)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
            ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");
        var ahora = DateTime.UtcNow.ToString("o");
        // Clearing the id leaves it to the database to assign, so this always inserts and discards
        // any id the caller set.
        d.Id = null;
        // A SyncId the caller already set is kept; only a missing one is generated.
        d.SyncId ??= Guid.NewGuid().ToString();
        d.EmpresaId = empresaId;
        d.UsuarioId = _auth.CurrentUid;
        d.CreatedAt = ahora;
        d.UpdatedAt = ahora;

        var resp = await _client.Postgrest.Table<DiagnosticoDispositivo>().Insert(d,
            new QueryOptions { Returning = QueryOptions.ReturnType.Representation });
        // Representation makes the insert return the stored row; First() throws if no row comes
        // back.
        return resp.Models.First();
    }

    /// True si el error es por ausencia de la tabla (migración aún no aplicada).
    public static bool FaltaTabla(Exception ex)
    {
        var m = ex.Message;
        // Both the table name and one of the three error markers must appear in the message.
        return m.Contains("diagnosticos_dispositivo", StringComparison.OrdinalIgnoreCase)
            && (m.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                || m.Contains("PGRST205") || m.Contains("42P01"));
    }
}

/*
 * Reads the activity feed and reminders from Postgrest, and creates, completes and deletes
 * reminders. Writes first resolve the current company, and reminder rows are then targeted by
 * their server Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using Supabase;

namespace PelriVik.Core.Repositories;

public sealed class NotificacionesRepository
{
    private readonly Client _client;

    private readonly AuthService _auth;

    public NotificacionesRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    public async Task<List<Actividad>> ListarActividadAsync(int limite = 100)
    {
        // Returns the newest entries first, with null dates first, capped at limite rows (default
        // 100).
        return (await _client.Postgrest.Table<Actividad>().Order("fecha", Supabase.Postgrest.Constants.Ordering.Descending, Supabase.Postgrest.Constants.NullPosition.First).Limit(limite).Get()).Models;
    }

    public async Task<List<Recordatorio>> ListarRecordatoriosAsync()
    {
        return (await _client.Postgrest.Table<Recordatorio>().Order("fechacreacion", Supabase.Postgrest.Constants.Ordering.Descending, Supabase.Postgrest.Constants.NullPosition.First).Get()).Models;
    }

    public async Task<Recordatorio> CrearRecordatorioAsync(string texto, System.DateTime? fechaUtc)
    {
        // Throws before building the row when the current user has no linked company.
        string empresaId = (await _auth.ObtenerEmpresaIdActualAsync()) ?? throw new System.InvalidOperationException("El usuario no tiene una empresa vinculada.");

        string ahora = System.DateTime.UtcNow.ToString("o");
        // The text is trimmed, and FechaRecordatorio stays null when no date is given. Creation
        // times use ISO 8601 "o" strings.
        Recordatorio recordatorio = new Recordatorio
        {
            Texto = texto.Trim(),
            FechaRecordatorio = fechaUtc?.ToString("o"),
            Completado = false,
            FechaCreacion = ahora,
            SyncId = System.Guid.NewGuid().ToString(),
            EmpresaId = empresaId,
            CreatedAt = ahora,
            UpdatedAt = ahora
        };

        return (await _client.Postgrest.Table<Recordatorio>().Insert(recordatorio)).Models.First();
    }

    public Task CompletarRecordatorioAsync(Recordatorio recordatorio)
    {
        // Only Completado and UpdatedAt are set, on the row whose id matches. The local object is
        // not modified.
        return _client.Postgrest.Table<Recordatorio>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, recordatorio.Id!.Value).Set((Recordatorio r) => r.Completado, value: true).Set((Recordatorio r) => r.UpdatedAt, System.DateTime.UtcNow.ToString("o"))
            .Update();
    }

    public Task EliminarRecordatorioAsync(Recordatorio recordatorio)
    {
        // This is a hard delete, and it throws InvalidOperationException when Id is null.
        return _client.Postgrest.Table<Recordatorio>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, recordatorio.Id!.Value).Delete();
    }
}

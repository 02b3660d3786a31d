/*
 * Lists, fetches the latest and inserts cash-register closings in the Supabase corte_caja table.
 * Both reads order by fechacorte descending. New closings are inserted without an Id so the server
 * assigns one, and they get a GUID SyncId and matching UTC timestamps.
 */
using System.Globalization;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase.Postgrest.Constants;

namespace PelriVik.Core.Repositories;

/// <summary>Acceso a la tabla remota corte_caja.</summary>
public sealed class CorteCajaRepository
{
    private readonly Supabase.Client _client;
    private readonly AuthService _auth;

    public CorteCajaRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    /// <summary>Todos los cortes, del más nuevo al más viejo.</summary>
    public async Task<List<CorteCaja>> ListarAsync()
    {
        var resultado = await _client.Postgrest
            .Table<CorteCaja>()
            .Order("fechacorte", Ordering.Descending)
            .Get();
        return resultado.Models;
    }

    /// <summary>El corte más reciente, o null si no hay ninguno.</summary>
    public async Task<CorteCaja?> ObtenerUltimoAsync()
    {
        // Uses the same ordering as ListarAsync but limited to one row; FirstOrDefault yields null
        // when the table is empty.
        var resultado = await _client.Postgrest
            .Table<CorteCaja>()
            .Order("fechacorte", Ordering.Descending)
            .Limit(1)
            .Get();
        return resultado.Models.FirstOrDefault();
    }

    /// <summary>Registra un corte en la nube.</summary>
    public async Task<CorteCaja> CrearAsync(CorteCaja corte)
    {
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync();
        var fechaLocal = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        // Id is cleared so the database assigns it; the row returned by First() carries the
        // assigned value.
        corte.Id = null;
        corte.SyncId = Guid.NewGuid().ToString();
        corte.EmpresaId = empresaId;
        corte.CreatedAt = fechaLocal;
        corte.UpdatedAt = fechaLocal;

        var resultado = await _client.Postgrest
            .Table<CorteCaja>()
            .Insert(corte);
        return resultado.Models.First();
    }
}

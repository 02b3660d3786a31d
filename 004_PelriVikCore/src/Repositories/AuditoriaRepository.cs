using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Repositories;

/// Acceso a `v_pelrivik_auditoria` (Master) y al registro manual de
/// acciones críticas vía RPC (`pelrivik_auditoria_registrar`).
public sealed class AuditoriaRepository
{
    private readonly Supabase.Client _client;
    private readonly AuthService _auth;

    public AuditoriaRepository(SupabaseClientProvider provider, AuthService auth)
    {
        _client = provider.Client;
        _auth = auth;
    }

    /// <summary>
    /// Returns one page of audit entries for the current company; desde is a zero-based offset, and
    /// Range is inclusive, so desde 20 and cantidad 20 ask for rows 20 to 39.
    /// </summary>
    public async Task<List<RegistroAuditoria>> ListarAsync(FiltroAuditoria filtro, int desde, int cantidad)
    {
        // Without a company the query would not be limited to one tenant, so it throws instead.
        var empresaId = await _auth.ObtenerEmpresaIdActualAsync()
                        ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");

        var query = _client.Postgrest.Table<RegistroAuditoria>()
            .Filter("empresa_id", Constants.Operator.Equals, empresaId)
            .Filter("created_at", Constants.Operator.GreaterThanOrEqual, filtro.DesdeUtc.ToString("o"))
            .Filter("created_at", Constants.Operator.LessThan, filtro.HastaUtc.ToString("o"));

        if (!string.IsNullOrEmpty(filtro.UsuarioId))
        {
            // "SISTEMA" stands for entries with no user, which are matched with IS NULL.
            query = filtro.UsuarioId == "SISTEMA"
                ? query.Filter("usuario_id", Constants.Operator.Is, "null")
                : query.Filter("usuario_id", Constants.Operator.Equals, filtro.UsuarioId);
        }

        // Empty or null lists add no filter, so they match every action or table.
        if (filtro.Acciones is { Count: > 0 })
            query = query.Filter("accion", Constants.Operator.In, filtro.Acciones.ToList());

        if (filtro.Tablas is { Count: > 0 })
            query = query.Filter("tabla", Constants.Operator.In, filtro.Tablas.ToList());

        var respuesta = await query
            .Order("created_at", Constants.Ordering.Descending)
            // Desempate por id para que la paginación sea estable cuando varios
            // registros caen en el mismo segundo.
            .Order("id", Constants.Ordering.Descending)
            .Range(desde, desde + cantidad - 1)
            .Get();

        return respuesta.Models;
    }

    public async Task RegistrarAsync(string accion, string? descripcion = null)
    {
        // Best-effort: un error al auditar nunca debe impedir la operación
        // de negocio que la disparó.
        try
        {
            await _client.Postgrest.Rpc("pelrivik_auditoria_registrar", new Dictionary<string, object?>
            {
                ["p_accion"] = accion,
                ["p_descripcion"] = descripcion
            });
        }
        catch
        {
            // ignorado: el log de auditoría no es crítico para la venta
        }
    }
}

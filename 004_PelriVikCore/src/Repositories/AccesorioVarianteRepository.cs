using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Repository for accessory variants, kept in the local store alongside the accessories.
/// </summary>
public sealed class AccesorioVarianteRepository
{
    public const string Tabla = "accesorio_variantes";

    private readonly AccesoLocal _local;

    // El proveedor y el auth siguen aceptándose en el constructor para no tener
    // que retocar la construcción de este repositorio en toda la app; ya no se
    // usan porque la escritura pasa toda por `_local.GuardarAsync`, igual que
    // `AccesorioRepository`.
    public AccesorioVarianteRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local)
    {
        _local = local;
    }

    public static readonly TablaSync<AccesorioVariante> Sync = new TablaSync<AccesorioVariante>(
        tabla: "accesorio_variantes",
        id: v => v.Id, fijarId: (v, id) => v.Id = id,
        syncId: v => v.SyncId, updatedAt: v => v.UpdatedAt)
    .ConFk("accesorios", v => v.AccesorioId, (v, id) => v.AccesorioId = id ?? 0)
    .ConStock(v => v.Stock, (v, s) => v.Stock = s);

    public async Task<List<AccesorioVariante>> ListarAsync()
    {
        await _local.RefrescarAsync();
        // Unlike accessories, soft-deleted variants are not filtered out here.
        return Sync.Todos(_local.Db)
            .OrderBy(v => v.Orden)
            .ToList();
    }

    public Task<AccesorioVariante> ActualizarAsync(AccesorioVariante variante)
    {
        variante.UpdatedAt = AccesoLocal.Ahora();
        return _local.GuardarAsync(Sync, variante);
    }

    public Task<AccesorioVariante> DescontarStockAsync(AccesorioVariante variante, int cantidad)
    {
        // The stock is clamped at zero; for example 2 minus 4 stores 0.
        variante.Stock = Math.Max(0, variante.Stock - cantidad);
        return ActualizarAsync(variante);
    }

    public Task<AccesorioVariante> AgregarStockAsync(AccesorioVariante variante, int cantidad)
    {
        // No clamp is applied when adding, so a negative amount can leave the stock below zero.
        variante.Stock += cantidad;
        return ActualizarAsync(variante);
    }
}

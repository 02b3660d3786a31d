/*
 * Tracks the parts attached to a device's order in the local store, either taken from inventory or
 * bought for the order. Every new record is stamped in InsertarAsync and saved through the shared
 * Sync definition. Stock changes go through PiezaRepository: when adding, they happen before the
 * order record is written, and when removing, before the local delete. Reads come straight from
 * the local database without refreshing it first.
 */
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase;

namespace PelriVik.Core.Repositories;

public sealed class PiezaOrdenRepository
{
    public const string Tabla = "piezas_orden";

    /// <summary>
    /// DispositivoId is non-nullable, so a null id from its link setter becomes 0, while PiezaId
    /// keeps null.
    /// </summary>
    public static readonly TablaSync<PiezaOrden> Sync = new TablaSync<PiezaOrden>(
        Tabla, p => p.Id, (p, id) => p.Id = id, p => p.SyncId, p => p.UpdatedAt)
        .ConFk("dispositivos", p => p.DispositivoId, (p, id) => p.DispositivoId = id ?? 0)
        .ConFk("piezas", p => p.PiezaId, (p, id) => p.PiezaId = id);

    private readonly PiezaRepository _piezas;
    private readonly AccesoLocal _local;

    public PiezaOrdenRepository(
        SupabaseClientProvider provider,
        AuthService auth,
        PiezaRepository piezas,
        AccesoLocal local)
    {
        _piezas = piezas;
        _local = local;
    }

    /// <summary>
    /// Piezas de un dispositivo. Casa tanto con el id resuelto del dispositivo
    /// como con el id recibido, de modo que también aparecen las piezas de un
    /// dispositivo aún no sincronizado.
    /// </summary>
    public Task<List<PiezaOrden>> ListarAsync(long dispositivoId)
    {
        var bd = _local.Db;
        var id = bd.Resolver("dispositivos", dispositivoId);

        // Fecha is sorted as an ordinal string; no DeletedAt filter is applied here.
        return Task.FromResult(Sync.Todos(bd)
            .Where(p => p.DispositivoId == id || p.DispositivoId == dispositivoId)
            .OrderBy(p => p.Fecha, StringComparer.Ordinal)
            .ToList());
    }

    private async Task<PiezaOrden> InsertarAsync(PiezaOrden pieza)
    {
        var ahora = AccesoLocal.Ahora();
        // Every creation passes through here, so each record gets a temporary local id, a fresh
        // SyncId and current timestamps whatever the caller set.
        pieza.Id = _local.NuevoIdTemporal();
        pieza.Fecha = ahora;
        pieza.SyncId = Guid.NewGuid().ToString();
        pieza.EmpresaId = await _local.EmpresaIdAsync();
        pieza.CreatedAt = ahora;
        pieza.UpdatedAt = ahora;

        return await _local.GuardarAsync(Sync, pieza);
    }

    public async Task<PiezaOrden> AgregarDelInventarioAsync(
        long dispositivoId, Pieza pieza, int cantidad, string numeroOrden)
    {
        // Stock is deducted and a SALIDA_ORDEN movement carrying the order number is recorded
        // before the order record is inserted.
        await _piezas.RegistrarSalidaOrdenAsync(pieza, cantidad, numeroOrden);

        return await InsertarAsync(new PiezaOrden
        {
            DispositivoId = dispositivoId,
            PiezaId = pieza.Id,
            TipoPieza = "DEL_INVENTARIO",
            Nombre = pieza.Nombre,
            Cantidad = cantidad,
            CostoUnitario = pieza.CostoUnitario,
            PrecioVenta = pieza.PrecioVenta
        });
    }

    public async Task<PiezaOrden> AgregarCompradaAsync(
        long dispositivoId, string nombre, int cantidad,
        double costo, double precioVenta, bool agregarAlInventario)
    {
        long? piezaId = null;

        if (agregarAlInventario)
        {
            // The catalogue entry starts at zero stock, so buying for an order adds an item
            // without changing stock; its id links the order record to it.
            var nueva = new Pieza
            {
                Nombre = nombre,
                Categoria = "General",
                StockActual = 0,
                CostoUnitario = costo,
                PrecioVenta = precioVenta
            };
            piezaId = (await _piezas.CrearAsync(nueva)).Id;
        }

        return await InsertarAsync(new PiezaOrden
        {
            DispositivoId = dispositivoId,
            PiezaId = piezaId,
            TipoPieza = "COMPRADA_PARA_ORDEN",
            Nombre = nombre,
            Cantidad = cantidad,
            CostoUnitario = costo,
            PrecioVenta = precioVenta
        });
    }

    public async Task EliminarAsync(PiezaOrden pieza, bool regresarAlInventario = true)
    {
        // Only DEL_INVENTARIO records with a linked part give stock back, and the part is found
        // through ListarAsync, which skips soft-deleted parts.
        if (regresarAlInventario &&
            pieza.TipoPieza == "DEL_INVENTARIO" &&
            pieza.PiezaId is { } piezaId)
        {
            var existente = (await _piezas.ListarAsync()).FirstOrDefault(p => p.Id == piezaId);

            if (existente is not null)
            {
                // Setting stock to current plus quantity records a SALIDA_AJUSTE movement equal to
                // the difference, e.g. 4 in stock and 3 returned gives 7 and a movement of 3.
                await _piezas.AjustarStockAsync(
                    existente,
                    existente.StockActual + pieza.Cantidad,
                    "Devolución por eliminación en orden");
            }
        }

        var bd = _local.Db;
        Sync.ActualizarIds(bd, pieza);
        Sync.BorrarLocal(bd, pieza);
        await _local.ConfirmarAsync();
    }

    /// <summary>
    /// Copia las piezas de una orden a otro dispositivo como registros
    /// independientes, conservando su tipo y sin descontar stock de nuevo.
    /// </summary>
    public async Task CopiarAOrdenAsync(IEnumerable<PiezaOrden> piezas, long dispositivoDestinoId)
    {
        foreach (var pieza in piezas)
        {
            // Each copy gets its own id and timestamps, but TipoPieza and PiezaId are kept, so
            // deleting a copied DEL_INVENTARIO record with the default flag adds its quantity back
            // to stock.
            await InsertarAsync(new PiezaOrden
            {
                DispositivoId = dispositivoDestinoId,
                PiezaId = pieza.PiezaId,
                TipoPieza = pieza.TipoPieza,
                Nombre = pieza.Nombre,
                Cantidad = pieza.Cantidad,
                CostoUnitario = pieza.CostoUnitario,
                PrecioVenta = pieza.PrecioVenta
            });
        }
    }
}

/*
 * Manages inventory parts and their stock movements in the local store. Every stock change takes
 * the same path: a public method adjusts StockActual on the passed object and builds a movement.
 * RegistrarAsync then saves both, confirms them together and rereads the part. Listing parts
 * refreshes local data first, and deletion is soft, through DeletedAt. RevertirVentaPosAsync
 * undoes sale movements found by reference or by how close they are in time to the sale.
 */
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase;

namespace PelriVik.Core.Repositories;

public sealed class PiezaRepository
{
    public const string Tabla = "piezas";
    public const string TablaMovimientos = "movimientos_pieza";

    /// <summary>
    /// Besides the provider link, ConStock registers StockActual with the sync definition.
    /// </summary>
    public static readonly TablaSync<Pieza> Sync = new TablaSync<Pieza>(
        Tabla, p => p.Id, (p, id) => p.Id = id, p => p.SyncId, p => p.UpdatedAt)
        .ConFk("proveedores", p => p.ProveedorId, (p, id) => p.ProveedorId = id)
        .ConStock(p => p.StockActual, (p, v) => p.StockActual = v);

    /// <summary>
    /// Movements pass null for both the sync id and the updated-at accessors, unlike parts; a null
    /// PiezaId link becomes 0 because the property is non-nullable.
    /// </summary>
    public static readonly TablaSync<MovimientoPieza> SyncMovimientos = new TablaSync<MovimientoPieza>(
        TablaMovimientos, m => m.Id, (m, id) => m.Id = id, _ => null, null)
        .ConFk("piezas", m => m.PiezaId, (m, id) => m.PiezaId = id ?? 0)
        .ConFk("proveedores", m => m.ProveedorId, (m, id) => m.ProveedorId = id);

    private readonly AuthService _auth;
    private readonly CodigoPelrivikGenerator _codigoGenerator;
    private readonly AccesoLocal _local;

    public PiezaRepository(
        SupabaseClientProvider provider,
        AuthService auth,
        CodigoPelrivikGenerator codigoGenerator,
        AccesoLocal local)
    {
        _auth = auth;
        _codigoGenerator = codigoGenerator;
        _local = local;
    }

    public async Task<List<Pieza>> ListarAsync()
    {
        await _local.RefrescarAsync();

        // Soft-deleted parts are excluded; names sort case-insensitively under the current
        // culture.
        return Sync.Todos(_local.Db)
            .Where(p => p.DeletedAt is null)
            .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<Pieza> CrearAsync(Pieza pieza, bool importado = false)
    {
        var empresaId = await _local.EmpresaIdAsync();
        var ahora = AccesoLocal.Ahora();

        pieza.Id = _local.NuevoIdTemporal();
        pieza.SyncId = Guid.NewGuid().ToString();
        pieza.EmpresaId = empresaId;
        pieza.UsuarioId = _auth.CurrentUid;

        // For imports, an existing creation date and code are kept; otherwise both are
        // overwritten, so a non-imported part that arrives with a code still gets a new REF code.
        if (!importado || string.IsNullOrEmpty(pieza.FechaCreacion))
            pieza.FechaCreacion = ahora;

        pieza.CreatedAt = ahora;
        pieza.UpdatedAt = ahora;

        if (!importado || string.IsNullOrEmpty(pieza.CodigoPelrivik))
        {
            pieza.CodigoPelrivik = _codigoGenerator.Generar("REF");
            pieza.FechaGeneracionCodigo = ahora;
        }

        return await _local.GuardarAsync(Sync, pieza);
    }

    public Task<Pieza> ActualizarAsync(Pieza pieza)
    {
        pieza.UpdatedAt = AccesoLocal.Ahora();
        return _local.GuardarAsync(Sync, pieza);
    }

    public Task EliminarAsync(Pieza pieza)
    {
        // The row stays in the store with DeletedAt set, and ListarAsync hides it.
        pieza.DeletedAt = AccesoLocal.Ahora();
        return ActualizarAsync(pieza);
    }

    public Task<List<MovimientoPieza>> ListarMovimientosAsync(long piezaId)
    {
        var bd = _local.Db;
        var id = bd.Resolver(Tabla, piezaId);

        // Matching both the mapped and the passed id also finds movements recorded while the part
        // still had a temporary id; the newest come first by ordinal Fecha.
        return Task.FromResult(SyncMovimientos.Todos(bd)
            .Where(m => m.PiezaId == id || m.PiezaId == piezaId)
            .OrderByDescending(m => m.Fecha, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>
    /// Registra un movimiento de stock y devuelve la pieza releída de la base local.
    /// </summary>
    private async Task<Pieza> RegistrarAsync(Pieza pieza, MovimientoPieza movimiento)
    {
        var bd = _local.Db;
        // Ids are refreshed first so the movement takes the part's current id; Id must be non-null
        // at this point.
        Sync.ActualizarIds(bd, pieza);

        var ahora = AccesoLocal.Ahora();
        movimiento.Id = _local.NuevoIdTemporal();
        movimiento.PiezaId = pieza.Id!.Value;
        movimiento.Fecha = ahora;
        movimiento.CreatedAt = ahora;
        movimiento.EmpresaId = await _local.EmpresaIdAsync();

        // Movement and part are saved locally and committed by a single ConfirmarAsync; the reread
        // hands the caller the stored state.
        SyncMovimientos.GuardarLocal(bd, movimiento);

        pieza.UpdatedAt = ahora;
        Sync.GuardarLocal(bd, pieza);
        await _local.ConfirmarAsync();

        return Sync.Releer(bd, pieza);
    }

    public Task<Pieza> RegistrarEntradaAsync(
        Pieza pieza, int cantidad, double costoUnitario,
        string nota = "",
        long? proveedorId = null)
    {
        pieza.StockActual += cantidad;
        // The unit cost is replaced by the latest entry's cost, not averaged.
        pieza.CostoUnitario = costoUnitario;

        return RegistrarAsync(pieza, new MovimientoPieza
        {
            Tipo = "ENTRADA",
            Cantidad = cantidad,
            CostoUnitario = costoUnitario,
            Referencia = string.Empty,
            Nota = nota,
            ProveedorId = proveedorId
        });
    }

    public Task<Pieza> RegistrarSalidaOrdenAsync(Pieza pieza, int cantidad, string numeroOrden)
    {
        // Subtracts without a floor at zero, unlike sales and supplier returns.
        pieza.StockActual -= cantidad;

        return RegistrarAsync(pieza, new MovimientoPieza
        {
            Tipo = "SALIDA_ORDEN",
            Cantidad = cantidad,
            Referencia = numeroOrden,
            Nota = string.Empty
        });
    }

    public async Task<int> RevertirVentaPosAsync(string? referencia, string fechaVenta)
    {
        await _local.RefrescarAsync();
        var bd = _local.Db;

        var movimientosVenta = SyncMovimientos.Todos(bd)
            .Where(m => m.Tipo == "SALIDA_VENTA")
            .ToList();

        List<MovimientoPieza> movimientos;

        if (referencia is not null)
        {
            // With a reference, every SALIDA_VENTA movement carrying exactly that reference is
            // reverted.
            movimientos = movimientosVenta.Where(m => m.Referencia == referencia).ToList();
        }
        else
        {
            // Sin referencia: se toma el grupo de movimientos POS más cercano
            // a la fecha de la venta dentro de una ventana de tiempo.
            var cuando = Fechas.Utc(fechaVenta);

            // delta is the sale time minus the movement time in seconds. A movement made 60 s
            // before the sale gives 60 and is kept, and one made 10 s after gives -10 and is
            // dropped. Among the matching POS references, the group whose closest movement is
            // nearest the sale wins.
            var grupo = movimientosVenta
                .Where(m => m.Referencia.StartsWith("POS #", StringComparison.Ordinal) &&
                    (cuando - Fechas.Utc(m.Fecha)).TotalSeconds is var delta &&
                    delta >= -5 && delta <= 120)
                .GroupBy(m => m.Referencia)
                .OrderBy(g => g.Min(m => Math.Abs((cuando - Fechas.Utc(m.Fecha)).TotalSeconds)))
                .FirstOrDefault();

            movimientos = grupo?.ToList() ?? new List<MovimientoPieza>();
        }

        if (movimientos.Count == 0) return 0;

        var todas = Sync.Todos(bd);
        var ahora = AccesoLocal.Ahora();

        foreach (var mov in movimientos)
        {
            // The movement may hold either the part's current id or an id that Resolver maps to
            // it.
            var pieza = todas.FirstOrDefault(p => p.Id == mov.PiezaId ||
                                                 p.Id == bd.Resolver(Tabla, mov.PiezaId));

            if (pieza is not null)
            {
                // The full recorded quantity goes back to stock. The count returned also includes
                // movements whose part was not found, since those are deleted too.
                pieza.StockActual += mov.Cantidad;
                pieza.UpdatedAt = ahora;
                Sync.GuardarLocal(bd, pieza);
            }

            SyncMovimientos.BorrarLocal(bd, mov);
        }

        await _local.ConfirmarAsync();
        return movimientos.Count;
    }

    public Task<Pieza> RegistrarVentaAsync(Pieza pieza, int cantidad, double precioVenta, string referencia)
    {
        // Clamped at zero, e.g. 2 in stock and 5 sold gives 0, while the movement still records 5;
        // its CostoUnitario field holds the sale price.
        pieza.StockActual = Math.Max(0, pieza.StockActual - cantidad);

        return RegistrarAsync(pieza, new MovimientoPieza
        {
            Tipo = "SALIDA_VENTA",
            Cantidad = cantidad,
            CostoUnitario = precioVenta,
            Referencia = referencia,
            Nota = string.Empty
        });
    }

    public Task<Pieza> RegistrarDevolucionAsync(Pieza pieza, int cantidad, string nota = "Devolución a proveedor")
    {
        pieza.StockActual = Math.Max(0, pieza.StockActual - cantidad);

        return RegistrarAsync(pieza, new MovimientoPieza
        {
            Tipo = "SALIDA_AJUSTE",
            Cantidad = cantidad,
            Referencia = string.Empty,
            Nota = nota
        });
    }

    public Task<Pieza> AjustarStockAsync(Pieza pieza, int cantidadReal, string nota)
    {
        // The quantity is an absolute difference, so raising 5 to 8 and lowering 8 to 5 both
        // record 3 under SALIDA_AJUSTE.
        var diferencia = Math.Abs(cantidadReal - pieza.StockActual);
        pieza.StockActual = cantidadReal;

        return RegistrarAsync(pieza, new MovimientoPieza
        {
            Tipo = "SALIDA_AJUSTE",
            Cantidad = diferencia,
            Referencia = string.Empty,
            Nota = nota
        });
    }
}

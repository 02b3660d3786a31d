using System.Globalization;
using System.Text.RegularExpressions;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Ventas de mostrador sobre la base local: la cabecera en <c>ventas</c> y sus renglones en
/// <c>venta_items</c>. Lo cobrado entra a caja como SALE; una venta a crédito no entra a caja y
/// lleva en sus notas el saldo que quedó a deber el cliente.
/// </summary>
public sealed class VentaRepository
{
    public const string Tabla = "ventas";
    public const string TablaItems = "venta_items";

    /// <summary>Marca de crédito en las notas, con el saldo fiado: «[CREDITO:350.00]».</summary>
    private static readonly Regex MarcaCredito = new(@"\[CREDITO:(\d+(?:\.\d+)?)\]");

    /// <summary>Las ventas que llegan de la tienda en línea traen esta marca en sus notas.</summary>
    private const string MarcaTiendaOnline = "[TIENDA_ONLINE]";

    /// <summary>El número de venta del POS que acompaña a la venta de piezas: «POS #123».</summary>
    private static readonly Regex MarcaPos = new(@"POS #(-?\d+)");

    public static readonly TablaSync<Venta> Sync = new TablaSync<Venta>(Tabla,
        v => v.Id, (v, id) => v.Id = id, v => v.SyncId, v => v.UpdatedAt)
        .ConFk(ClienteRepository.Tabla, v => v.ClienteId, (v, id) => v.ClienteId = id);

    public static readonly TablaSync<VentaItem> SyncItems = new TablaSync<VentaItem>(TablaItems,
        i => i.Id, (i, id) => i.Id = id, i => i.SyncId, i => i.UpdatedAt)
        .ConFk(Tabla, i => i.VentaId, (i, id) => i.VentaId = id ?? 0)
        .ConFk(AccesorioRepository.Tabla, i => i.AccesorioId, (i, id) => i.AccesorioId = id ?? 0)
        .ConFk(AccesorioVarianteRepository.Tabla, i => i.VarianteId, (i, id) => i.VarianteId = id);

    private readonly CajaRepository _caja;
    private readonly AccesoLocal _local;
    private readonly EmpresaRepository _empresa;

    public VentaRepository(SupabaseClientProvider provider, AuthService auth, CajaRepository caja, AccesoLocal local)
    {
        _caja = caja;
        _local = local;
        _empresa = new EmpresaRepository(provider, auth, local.Motor);
    }

    /// <summary>Las ventas no deshechas con sus renglones, de la más nueva a la más vieja.</summary>
    public async Task<List<VentaConItems>> ListarConItemsAsync()
    {
        await _local.RefrescarAsync();
        var items = SyncItems.Todos(_local.Db).ToLookup(i => i.VentaId);
        return Sync.Todos(_local.Db)
            .Where(v => v.DeletedAt == null)
            .OrderByDescending(v => v.FechaVenta, StringComparer.Ordinal)
            .Select(v => new VentaConItems { Venta = v, Items = items[v.Id ?? 0].ToList() })
            .ToList();
    }

    /// <summary>
    /// Guarda la venta y sus renglones y, si no es a crédito, su cobro en caja. Devuelve la
    /// venta releída, con su Id real si alcanzó a subir.
    /// </summary>
    public async Task<Venta> InsertarVentaConItemsAsync(Venta venta, IEnumerable<VentaItem> items, string metodoPago)
    {
        var db = _local.Db;
        var ahora = AccesoLocal.Ahora();
        var empresaId = await _local.EmpresaIdAsync();
        var cobrado = EsCredito(venta) ? 0 : await CobradoAsync(venta);

        venta.Id = _local.NuevoIdTemporal();
        venta.SyncId = Guid.NewGuid().ToString();
        venta.EmpresaId = empresaId;
        if (string.IsNullOrEmpty(venta.FechaVenta)) venta.FechaVenta = ahora;
        venta.CreatedAt = ahora;
        venta.UpdatedAt = ahora;
        Sync.GuardarLocal(db, venta);

        foreach (var item in items)
        {
            item.Id = _local.NuevoIdTemporal();
            item.VentaId = venta.Id.Value;
            item.SyncId = Guid.NewGuid().ToString();
            item.EmpresaId = empresaId;
            item.CreatedAt = ahora;
            item.UpdatedAt = ahora;
            SyncItems.GuardarLocal(db, item);
        }

        if (cobrado > 0)
            await _caja.AgregarMovimientoLocalAsync(CashMovementTypes.Sale, metodoPago, cobrado, venta.Id);

        await _local.ConfirmarAsync();
        return Sync.Releer(db, venta);
    }

    /// <summary>
    /// Deshace la venta: con <paramref name="sumarStock"/> los artículos regresan al inventario
    /// (a la variante si la hubo, si no al accesorio), el cobro sale de caja y la venta queda
    /// marcada como borrada.
    /// </summary>
    public async Task DeshacerVentaAsync(VentaConItems ventaConItems, bool sumarStock)
    {
        var db = _local.Db;
        var ahora = AccesoLocal.Ahora();
        var venta = ventaConItems.Venta;
        var cobrado = EsCredito(venta) ? 0 : await CobradoAsync(venta);

        if (sumarStock)
        {
            foreach (var item in ventaConItems.Items)
            {
                if (item.VarianteId is { } vid && AccesorioVarianteRepository.Sync.PorId(db, vid) is { } variante)
                {
                    variante.Stock += item.Cantidad;
                    variante.UpdatedAt = ahora;
                    AccesorioVarianteRepository.Sync.GuardarLocal(db, variante);
                }
                else if (item.VarianteId is null && AccesorioRepository.Sync.PorId(db, item.AccesorioId) is { } accesorio)
                {
                    accesorio.Stock += item.Cantidad;
                    accesorio.UpdatedAt = ahora;
                    AccesorioRepository.Sync.GuardarLocal(db, accesorio);
                }
            }
        }

        if (cobrado > 0)
            await _caja.RevertirMovimientoLocalAsync(CashMovementTypes.Sale, Tabla, venta.Id, cobrado,
                venta.FechaVenta, "Venta deshecha");

        venta.DeletedAt = ahora;
        venta.UpdatedAt = ahora;
        await _local.GuardarAsync(Sync, venta);
    }

    /// <summary>
    /// Lo que pagó el cliente: subtotal menos descuento, más el impuesto cuando el negocio lo
    /// cobra encima de los precios (si los precios lo incluyen, ya va en el subtotal).
    /// </summary>
    private async Task<double> CobradoAsync(Venta v) => Math.Round(v.Subtotal - v.Descuento
        + (v.Impuesto > 0 && (await _empresa.ObtenerConfigAsync())?.PreciosIncluyenImpuesto != true ? v.Impuesto : 0), 2);

    /// <summary>Las notas con la marca de crédito por <paramref name="monto"/> al final.</summary>
    public static string ConCredito(string notas, double monto) =>
        (string.IsNullOrEmpty(notas) ? "" : notas + " ")
        + "[CREDITO:" + Math.Round(monto, 2).ToString("0.00", CultureInfo.InvariantCulture) + "]";

    public static bool EsCredito(Venta v) => MarcaCredito.IsMatch(v.Notas);

    /// <summary>El saldo fiado en la venta, o 0 si no fue a crédito.</summary>
    public static double MontoCredito(Venta v) =>
        MarcaCredito.Match(v.Notas) is { Success: true } m
            ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
            : 0;

    public static bool EsTiendaOnline(Venta v) => v.Notas.Contains(MarcaTiendaOnline, StringComparison.Ordinal);

    /// <summary>Notas de la venta de piezas: el número de venta del POS que las acompaña.</summary>
    public static string NotasPiezasPos(long ventaId) => $"POS #{ventaId.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>El número de venta del POS de las notas, o null si no lo trae.</summary>
    public static long? ReferenciaPosDe(Venta v) =>
        MarcaPos.Match(v.Notas) is { Success: true } m
            ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
            : null;
}

using PelriVik.Core.Models;

namespace PelriVik.Core.Repositories;

/// <summary>Revierte una venta completa y deja el inventario, el crédito y los
/// puntos del cliente en el mismo estado que tenían antes de venderlo.</summary>
public sealed class DeshacerVentaRepository
{
    private readonly VentaRepository _ventas;
    private readonly PiezaRepository _piezas;
    private readonly ClienteRepository _clientes;
    private readonly EmpresaRepository _empresa;

    public DeshacerVentaRepository(VentaRepository ventas, PiezaRepository piezas,
        ClienteRepository clientes, EmpresaRepository empresa)
    {
        _ventas = ventas;
        _piezas = piezas;
        _clientes = clientes;
        _empresa = empresa;
    }

    /// <summary>
    /// Order matters: stock first, then the sale is marked undone, then debt, then points.
    /// </summary>
    public async Task DeshacerAsync(VentaConItems ventaConItems)
    {
        var venta = ventaConItems.Venta;
        // A sale with no items is treated as a parts sale whose stock moves carry the "POS #N"
        // reference.
        var esVentaDePiezas = ventaConItems.Items.Count == 0;

        // La referencia "POS #N" de la venta original: con ella tambien se
        // revierte su movimiento de piezas.
        var refPos = VentaRepository.ReferenciaPosDe(venta);

        // 1. Devuelve las piezas a inventario.
        if (esVentaDePiezas)
            await _piezas.RevertirVentaPosAsync(
                refPos is { } p ? $"POS #{p}" : null, venta.FechaVenta);

        // 2. Marca la venta como deshecha.
        await _ventas.DeshacerVentaAsync(ventaConItems, true);

        // 3. Revierte la deuda generada si la venta fue a crédito.
        if (VentaRepository.EsCredito(venta) && venta.ClienteId is { } clienteIdCred)
        {
            var monto = VentaRepository.MontoCredito(venta);
            // Debt is reduced by the credit amount; zero or negative amounts leave it untouched.
            if (monto > 0) await _clientes.AjustarDeudaAsync(clienteIdCred, -monto);
        }

        // 4. Revierte los puntos del cliente: busca los movimientos de la venta y
        //    registra uno contrario; no borra el original.
        if (venta.ClienteId is not { } clienteId) return;

        // Points of a parts sale are reverted only when no listed sale has the POS number as its
        // id.
        var esVentaPieza = esVentaDePiezas && refPos is not null
            && (await _ventas.ListarConItemsAsync()).All(v => v.Venta.Id != refPos.Value);
        var referencia = (!esVentaDePiezas)
            ? (venta.Id is { } idVenta ? $"Venta #{idVenta}" : null)
            : (esVentaPieza ? $"Venta #{refPos!.Value}" : null);

        if (referencia is not null)
        {
            // Failures while reverting points are ignored so the sale stays undone.
            try { await RevertirPuntosAsync(clienteId, venta.Total, referencia); }
            catch { }
        }
    }

    /// <summary>Busca los movimientos de puntos con la referencia de la venta: si
    /// existen, registra un movimiento en contra con la suma exacta; si no, lo
    /// calcula con la configuración de puntos actual.</summary>
    private async Task RevertirPuntosAsync(long clienteId, double total, string referencia)
    {
        List<PuntoMovimiento>? movs = null;
        try
        {
            // Only the last 300 point movements are searched; older ones are missed and fall back
            // to recalculation.
            var todos = await _clientes.HistorialPuntosAsync(clienteId, 300);
            movs = todos.Where(m => m.Referencia == referencia).ToList();
        }
        catch { }

        if (movs is { Count: > 0 })
        {
            // An existing REVERSION with this reference means it was already reverted, making a
            // repeat call harmless.
            if (movs.Any(m => m.Tipo == "REVERSION")) return; // ya revertida

            // Sale and redemption movements are summed and negated, e.g. +40 and -15 give a
            // reversal of -25.
            var suma = movs
                .Where(m => m.Tipo is "VENTA" or "CANJE_VENTA")
                .Sum(m => m.Puntos);
            if (suma != 0)
                await _clientes.AjustarPuntosAsync(clienteId, -suma,
                    "REVERSION", referencia, "Venta deshecha");
            return;
        }

        // Sin movimientos registrados: se calcula con la configuración actual.
        var volumen = Puntos.PorVenta(await _empresa.ObtenerConfigAsync(), total);
        if (volumen > 0)
            await _clientes.AjustarPuntosAsync(clienteId, -volumen,
                "REVERSION", referencia, "Venta deshecha");
    }
}

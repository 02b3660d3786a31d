/*
 * Two string codes for where a part comes from: inventory, or bought for the order.
 */
namespace PelriVik.Core.Models;

public static class TiposPiezaOrden
{
    public const string DelInventario = "DEL_INVENTARIO";
    public const string CompradaParaOrden = "COMPRADA_PARA_ORDEN";
}

namespace PelriVik.Core.Offline;

/// La mitad de subida del motor: la cola de filas cambiadas en local y los movimientos de
/// stock. Un fallo de red corta la vuelta; cualquier otro error queda anotado en su entrada y
/// se reintenta en la vuelta siguiente.
public sealed partial class MotorSync
{
    /// <summary>
    /// Sube cada entrada de la cola en el orden en que se apuntó, así el padre suele subir
    /// antes que sus hijos; cuando un padre recibe su Id real, las demás tablas corrigen sus FK.
    /// </summary>
    private async Task SubirColaAsync(HashSet<string> subidas)
    {
        foreach (var entrada in Base.Cola())
        {
            if (!_tablas.TryGetValue(entrada.Tabla, out var tabla)) continue;
            try
            {
                var r = await tabla.SubirAsync(_client, Base, entrada.Clave).ConfigureAwait(false);
                subidas.Add(entrada.Tabla);
                if (r is { IdTemporal: long temporal, IdReal: long real })
                {
                    foreach (var otra in _tablas.Values) otra.ReescribirFks(Base, entrada.Tabla, temporal, real);
                }
            }
            catch (Exception ex) when (!MonitorConexion.EsErrorDeRed(ex))
            {
                Base.MarcarError(entrada.Tabla, entrada.Clave, DescribirError(ex));
            }
        }
    }

    /// <summary>
    /// Cada ajuste de stock va por pelrivik_mover_stock con su propio id: si la respuesta se
    /// pierde y se manda otra vez, el servidor no lo aplica dos veces.
    /// </summary>
    private async Task SubirMovimientosStockAsync(HashSet<string> subidas)
    {
        foreach (var mov in Base.MovimientosStock())
        {
            try
            {
                await _client.Postgrest.Rpc("pelrivik_mover_stock", new Dictionary<string, object?>
                {
                    ["p_mov_id"] = mov.Id,
                    ["p_tabla"] = mov.Tabla,
                    ["p_sync_id"] = mov.Clave,
                    ["p_delta"] = mov.Delta
                }).ConfigureAwait(false);
                Base.QuitarMovimientoStock(mov.Id);
                subidas.Add(mov.Tabla);
            }
            catch (Exception ex) when (!MonitorConexion.EsErrorDeRed(ex))
            {
                Base.MarcarErrorMovimientoStock(mov.Id, DescribirError(ex));
            }
        }
    }
}

/*
 * Contract for one table synced between the local database and Supabase: upload, full or partial
 * download, and rewriting foreign keys from a parent's temporary id to its real id.
 */
using Supabase;

namespace PelriVik.Core.Offline;

/// <summary>
/// Una tabla sincronizable offline-first.
/// </summary>
public interface ITablaSync
{
    string Tabla { get; }

    TimeSpan IntervaloCompleto { get; }

    Task<ResultadoSubida> SubirAsync(Client client, BaseLocal db, string clave);

    Task<int> DescargarAsync(Client client, BaseLocal db, bool completo);

    void ReescribirFks(BaseLocal db, string tablaPadre, long idTemporal, long idReal);
}

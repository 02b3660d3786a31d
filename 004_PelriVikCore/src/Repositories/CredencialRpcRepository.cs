/*
 * Keeps each phone's optional lock (a type plus an encoded value) in step between this PC and the
 * server's credential RPCs. Reads prefer a local change not yet sent, then the server, then a
 * DPAPI-protected local cache. Writes go to the server when online and are otherwise queued under
 * a pending key. Only errors that MonitorConexion.EsErrorDeRed classifies as network errors switch
 * to the offline path; other exceptions propagate. The constructor registers EnviarPendientesAsync
 * with the local engine so queued changes are replayed under the device's resolved server id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>Guarda/lee el bloqueo opcional de cada celular por medio de los RPC
/// de credenciales, con una copia local protegida para trabajar sin conexión.</summary>
public sealed class CredencialRpcRepository
{
    public const string Ninguno = "NINGUNO";
    public const string Pin = "PIN";
    public const string Contrasena = "CONTRASENA";
    public const string Patron = "PATRON";

    private const string PrefijoPendiente = "cred_pendiente:";
    private const string PrefijoCache = "cred_cache:";
    /// <summary>
    /// Extra entropy mixed into DPAPI; if it changed, every stored entry would fail to decrypt, and
    /// Leer would report it as missing.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("PelriVik.Windows.Credencial.v1");

    private readonly Supabase.Client _client;
    private readonly AccesoLocal _local;

    public CredencialRpcRepository(SupabaseClientProvider provider, AccesoLocal local)
    {
        _client = provider.Client;
        _local = local;
        local.Motor.RegistrarTareaEnLinea(EnviarPendientesAsync);
    }

    /// <summary>Devuelve (tipoBloqueo, valor) o null si el celular no tiene
    /// bloqueo configurado (NINGUNO o claves vacías).</summary>
    public async Task<(string Tipo, string Valor)?> ObtenerAsync(long dispositivoId)
    {
        var id = _local.Db.Resolver("dispositivos", dispositivoId);
        // A pending local change wins over the server, so an offline edit is not replaced by stale
        // remote data before it is sent.
        var pendiente = Leer($"{PrefijoPendiente}{Llave(id)}");
        if (pendiente is not null) return Resultado(pendiente);
        // With no pending change and no positive resolved id there is nothing to fetch, so no lock
        // is reported.
        if (id <= 0) return null;

        if (_local.EnLinea)
        {
            try
            {
                var remoto = await ObtenerRemotaAsync(id);
                // An absent remote lock is cached as NINGUNO, so a later offline read returns null
                // instead of throwing.
                Escribir($"{PrefijoCache}{Llave(id)}", remoto is null
                    ? new CredencialLocal(Ninguno, string.Empty)
                    : new CredencialLocal(remoto.Value.Tipo, remoto.Value.Valor));
                return remoto;
            }
            catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex)) { }
        }

        // Reached when offline or after a network error. A missing cache entry is an error rather
        // than "no lock", because the lock is simply unknown on this PC.
        var cache = Leer($"{PrefijoCache}{Llave(id)}");
        if (cache is null)
            throw new InvalidOperationException(
                "sin conexión, y el bloqueo de este equipo aún no se ha descargado en esta PC.");
        return Resultado(cache);
    }

    public Task GuardarAsync(long dispositivoId, string tipoBloqueo, string valor) =>
        GuardarOEncolarAsync(dispositivoId, new CredencialLocal(tipoBloqueo, valor));

    /// <summary>Ninguno sí es un cambio real: quitar el bloqueo en una PC offline
    /// debe aplicarse también en el celular al reconectar.</summary>
    public Task EliminarAsync(long dispositivoId) =>
        GuardarOEncolarAsync(dispositivoId, new CredencialLocal(Ninguno, string.Empty));

    private async Task GuardarOEncolarAsync(long dispositivoId, CredencialLocal credencial)
    {
        var id = _local.Db.Resolver("dispositivos", dispositivoId);
        // Only a positive resolved id can be sent; otherwise, or after a network error, the change
        // is queued.
        if (id > 0 && _local.EnLinea)
        {
            try
            {
                await EnviarAsync(id, credencial);
                // After a successful send the cache mirrors the new value, and any older queued
                // change for this id is dropped.
                Escribir($"{PrefijoCache}{Llave(id)}", credencial);
                _local.Db.Borrar($"{PrefijoPendiente}{Llave(id)}");
                return;
            }
            catch (Exception ex) when (MonitorConexion.EsErrorDeRed(ex)) { }
        }
        // Stored under the id as resolved now, which may not be a server id yet;
        // EnviarPendientesAsync resolves it again later.
        Escribir($"{PrefijoPendiente}{Llave(id)}", credencial);
        Escribir($"{PrefijoCache}{Llave(id)}", credencial);
        await _local.ConfirmarAsync();
    }

    private async Task EnviarPendientesAsync()
    {
        var db = _local.Db;
        foreach (var (clave, _) in db.LeerPorPrefijo(PrefijoPendiente))
        {
            var textoId = clave[PrefijoPendiente.Length..];
            // Keys whose suffix is not a number are skipped and left in place.
            if (!long.TryParse(textoId, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var id)) continue;
            var real = db.Resolver("dispositivos", id);
            if (real <= 0) continue; // sigue pendiente de sincronizar
            var credencial = Leer(clave);
            if (credencial is null) continue;
            // A send that throws ends the loop, leaving this entry and the remaining ones pending.
            await EnviarAsync(real, credencial);
            db.Borrar(clave);
            // When the id was remapped, for example pending under 7 and resolved to 42, the cache
            // for 7 is removed and rewritten under 42.
            if (real != id) db.Borrar($"{PrefijoCache}{Llave(id)}");
            Escribir($"{PrefijoCache}{Llave(real)}", credencial);
        }
    }

    private async Task<(string Tipo, string Valor)?> ObtenerRemotaAsync(long dispositivoId)
    {
        var resultado = await _client.Postgrest.Rpc(
            "pelrivik_get_credencial",
            new { p_dispositivo_id = dispositivoId });

        // El RPC puede devolver un arreglo JSON en vez de un objeto; se aceptan
        // las dos formas.
        var json = resultado.Content?.Trim();
        // Empty content, an empty array or a JSON null all mean there is no credential row.
        if (string.IsNullOrEmpty(json) || json == "[]" || json == "null") return null;
        CredencialResult? result = json.StartsWith('[')
            ? JsonSerializer.Deserialize<List<CredencialResult>>(json)?.FirstOrDefault()
            : JsonSerializer.Deserialize<CredencialResult>(json);
        if (result is null) return null;

        // Only the _enc column matching the active type is used; an unknown type yields an empty
        // value and therefore no lock.
        var hash = result.TipoBloqueo switch
        {
            Pin => result.PinEnc,
            Patron => result.PatronEnc,
            Contrasena => result.ContrasenaEnc,
            _ => string.Empty
        };
        // Sin valor para el tipo activo no hay bloqueo configurado.
        return string.IsNullOrWhiteSpace(hash) ? null : (result.TipoBloqueo, hash);
    }

    /// <summary>
    /// NINGUNO calls the delete RPC. Any other type is upserted with only that type's column filled
    /// and the rest empty, plus a new GUID mutation id on every call.
    /// </summary>
    private Task EnviarAsync(long dispositivoId, CredencialLocal credencial) =>
        credencial.Tipo == Ninguno
            ? _client.Postgrest.Rpc("pelrivik_delete_credencial",
                new { p_dispositivo_id = dispositivoId })
            : _client.Postgrest.Rpc("pelrivik_upsert_credencial", new
            {
                p_dispositivo_id = dispositivoId,
                p_contrasena_enc = credencial.Tipo == Contrasena ? credencial.Valor : string.Empty,
                p_patron_enc = credencial.Tipo == Patron ? credencial.Valor : string.Empty,
                p_pin_enc = credencial.Tipo == Pin ? credencial.Valor : string.Empty,
                p_tipo_bloqueo = credencial.Tipo,
                p_option = string.Empty,
                p_mutation_id = Guid.NewGuid().ToString()
            });

    /// <summary>
    /// Missing entries, NINGUNO and blank values all collapse to null, the same "no lock" answer
    /// the remote read gives.
    /// </summary>
    private static (string Tipo, string Valor)? Resultado(CredencialLocal? credencial) =>
        credencial is null || credencial.Tipo == Ninguno || string.IsNullOrWhiteSpace(credencial.Valor)
            ? null
            : (credencial.Tipo, credencial.Valor);

    /// <summary>
    /// Invariant culture keeps the keys identical whatever the system culture is.
    /// </summary>
    private static string Llave(long id) => id.ToString(CultureInfo.InvariantCulture);

    private sealed record CredencialLocal(string Tipo, string Valor);

    private void Escribir(string clave, CredencialLocal credencial)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(credencial);
        // CurrentUser scope means only the same Windows user can decrypt the entry; the ciphertext
        // is stored as Base64 text.
        var protegido = ProtectedData.Protect(bytes, Entropia, DataProtectionScope.CurrentUser);
        _local.Db.Escribir(clave, Convert.ToBase64String(protegido));
    }

    private CredencialLocal? Leer(string clave)
    {
        var valor = _local.Db.Leer(clave);
        // Any Base64, decryption or JSON failure is treated the same as an absent entry.
        if (valor is null || valor.Length == 0) return null;
        try
        {
            var protegido = Convert.FromBase64String(valor);
            var bytes = ProtectedData.Unprotect(protegido, Entropia, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<CredencialLocal>(bytes);
        }
        catch { return null; }
    }

    /// <summary>Respuesta del RPC de lectura. La columna <em>_enc</em> del tipo
    /// activo trae el valor usable.</summary>
    private sealed class CredencialResult
    {
        /// <summary>
        /// Names match the RPC's JSON fields; a missing field keeps its default of NINGUNO or an
        /// empty string.
        /// </summary>
        [JsonPropertyName("tipoBloqueo")]
        public string TipoBloqueo { get; set; } = Ninguno;

        [JsonPropertyName("contrasena_enc")]
        public string ContrasenaEnc { get; set; } = string.Empty;

        [JsonPropertyName("patron_enc")]
        public string PatronEnc { get; set; } = string.Empty;

        [JsonPropertyName("pin_enc")]
        public string PinEnc { get; set; } = string.Empty;
    }
}

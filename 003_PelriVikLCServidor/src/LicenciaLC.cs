/*
 * Decides what the program may do under a license or a free trial, and keeps that decision current
 * by talking to a remote license service. Actual works offline from a signed receipt kept in the
 * BaseServidor store, which must verify against the embedded public key and match this machine's
 * fingerprint and the stored key. Without a valid receipt it falls back to a trial window counted
 * from a start date mirrored in the store and, on Windows, in the current user's registry.
 * ActivarAsync, RevisarAsync and RecuperarAsync reach the service through LlamarAsync under one
 * shared semaphore, so only one request runs at a time. IniciarRevisiones runs the periodic check
 * loop, which ReportarCambio can wake early.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Owns a CancellationTokenSource that ends the background check loop and aborts any request in
/// progress; Dispose cancels it.
/// </summary>
public sealed class LicenciaLC : IDisposable
{
    public const string UrlServicio = "https://licencias.example/functions/v1/licencia-lc";
    /// <summary>
    /// Trial length in days, added to the trial start in Actual.
    /// </summary>
    public const int DiasPrueba = 3;

    /// <summary>Versión real del programa: la que grava su propio ensamblado.
    /// Se manda en cada llamada.</summary>
    public static string Version =>
        typeof(LicenciaLC).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Llave pública que verifica el "comprobante" firmado por el servidor. Va incrustada,
    /// así que nadie puede fabricar licencias aunque inspeccione el programa.</summary>
    private const string LlavePublica = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVhW+Xq4Dp6BBPVmkD33HF8jNPlnD2fnMUxtRSQjS0O6cu8wLV6Hz206L+Ex0+p5u0pHczIhVYfMJpK7cIiVxw==";

    /// <summary>
    /// Keys for values kept in the BaseServidor store through Leer and Escribir; the trial start is
    /// also mirrored in the registry.
    /// </summary>
    private const string KClave = "licencia_clave";
    private const string KComprobante = "licencia_comprobante";
    private const string KUltimaRevision = "licencia_ultima_revision";
    private const string KPruebaInicio = "prueba_inicio";
    private const string KPruebaRegistrada = "prueba_registrada";
    private const string KReloj = "reloj_max";
    /// <summary>
    /// Registry path under the current user that holds the trial start as the value "pi".
    /// </summary>
    private const string RutaRegistro = "Software\\Pelteno\\PelriVikLC";

    /// <summary>
    /// IntervaloRevision is the wait after a successful check, ReintentoSinRed the wait after a
    /// failed one, and ReintentoReporte the wait while a change report has not yet reached the
    /// service.
    /// </summary>
    private static readonly TimeSpan IntervaloRevision = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ReintentoSinRed = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ReintentoReporte = TimeSpan.FromMinutes(1);
    /// <summary>
    /// One client is shared by every instance; the 20-second timeout makes a stalled request throw,
    /// and LlamarAsync turns that into null so the lock is not held indefinitely.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly BaseServidor _db;
    /// <summary>
    /// These callbacks are queried on every request; exceptions they throw are swallowed in
    /// LlamarAsync and SafeUsuarios.
    /// </summary>
    private readonly Func<int> _usuariosEnUso;
    private readonly Func<(string usuario, string nombre)?> _propietario;
    private readonly CancellationTokenSource _fin = new();
    /// <summary>
    /// _candado serializes each service call together with the store writes that follow it;
    /// _despertar counts the wake-ups requested by ReportarCambio.
    /// </summary>
    private readonly SemaphoreSlim _candado = new(1, 1);
    private readonly SemaphoreSlim _despertar = new(0);
    /// <summary>
    /// Volatile because callers set it from their own threads while the loop reads and clears it.
    /// </summary>
    private volatile bool _reportePendiente;

    /// <summary>Huella que identifica esta computadora.</summary>
    public string Huella { get; } = CalcularHuella();

    public LicenciaLC(BaseServidor db, Func<int> usuariosEnUso, Func<(string usuario, string nombre)?> propietario)
    {
        _db = db;
        _usuariosEnUso = usuariosEnUso;
        _propietario = propietario;
        // The trial start is reconciled here, so the store and the registry already agree before
        // Actual is first called.
        AsegurarInicioPrueba();
    }

    /// <summary>Avisa de inmediato al servidor: arranca el programa, entra o sale un usuario,
    /// cambia el propietario, activan una licencia. Así el contador del panel refleja la realidad
    /// en segundos y no a los quince minutos de la revisión periódica.</summary>
    public void ReportarCambio()
    {
        // The flag is set before the release, so a woken loop knows a report is pending and keeps
        // the one-minute retry if the call fails.
        _reportePendiente = true;
        _despertar.Release();
    }

    /// <summary>
    /// Returns the first check so the caller can await it; later checks run in a background task
    /// that is not returned and stops when _fin is cancelled.
    /// </summary>
    public Task IniciarRevisiones()
    {
        var primera = RevisarAsync();
        _ = Task.Run(async () =>
        {
            bool ok = await primera;
            while (!_fin.IsCancellationRequested)
            {
                // Example: after a failed check with nothing pending the loop waits 15 minutes,
                // but a pending report shortens the wait to 1 minute.
                TimeSpan espera = _reportePendiente ? ReintentoReporte : ok ? IntervaloRevision : ReintentoSinRed;
                try
                {
                    // Returns early when ReportarCambio releases the semaphore, otherwise after
                    // the timeout; cancellation during the wait or the 3-second delay leaves the
                    // loop.
                    await _despertar.WaitAsync(espera, _fin.Token);
                    // Agrupa cambios que llegan seguidos (alguien entra y sale en segundos).
                    await Task.Delay(TimeSpan.FromSeconds(3), _fin.Token);
                }
                catch (OperationCanceledException) { break; }
                // Drains the releases that piled up during the delay, so a burst of changes
                // produces one check instead of one check per release.
                while (_despertar.Wait(0)) { }
                // The flag is cleared before the call, so a change reported during the call sets
                // it again; if the call fails, the earlier pending state is restored.
                bool pendiente = _reportePendiente;
                _reportePendiente = false;

                ok = await RevisarAsync();
                if (!ok && pendiente) _reportePendiente = true;
            }
        });
        return primera;
    }

    public void Dispose()
    {
        _fin.Cancel();
        _fin.Dispose();
    }

    /// <summary>Estado con el que se decide qué se puede hacer. No habla con internet: usa el último
    /// comprobante válido y, si ya no tiene licencia, la prueba gratis.</summary>
    public EstadoLicencia Actual()
    {
        // Taken first, so trial expiry is measured with a clock that does not move back.
        var ahora = AhoraEfectivo();
        string? clave = _db.Leer(KClave);
        var ultimaRevision = Fecha(_db.Leer(KUltimaRevision));

        // A receipt counts only if its signature verifies and it names this machine's fingerprint
        // and the stored key; any other estado falls through to the trial.
        if (clave != null && LeerComprobante() is { } c && Texto(c["huella"]) == Huella && Texto(c["clave"]) == clave)
        {
            string nombre = Texto(c["negocio"]);
            int permitidos = Entero(c["usuarios_permitidos"]);
            switch (Texto(c["estado"]))
            {
                case "SUSPENDIDA":
                    return new EstadoLicencia(ModoLicencia.Suspendida, false, permitidos, clave, nombre, null, ultimaRevision,
                        "Tu licencia está suspendida. PelriVik LC queda en solo lectura: puedes consultar tus datos, pero no guardar cambios. Comunícate con Pelteno.");
                case "REVOCADA":
                    return new EstadoLicencia(ModoLicencia.Revocada, false, permitidos, clave, nombre, null, ultimaRevision,
                        "Tu licencia fue cancelada. PelriVik LC queda en solo lectura. Comunícate con Pelteno.");
                case "ACTIVA":
                    return new EstadoLicencia(ModoLicencia.Activa, true, permitidos, clave, nombre, null, ultimaRevision,
                        $"Licencia activa: propietario + {permitidos} usuario(s).");
            }
        }

        var fin = InicioPrueba().AddDays(DiasPrueba);
        if (ahora < fin)
        {
            var quedan = fin - ahora;
            // Values round up. Example: 30 hours left shows "2 día(s)", and 90 minutes left shows
            // "2 hora(s)".
            string tiempo = quedan.TotalHours >= 24
                ? $"{Math.Ceiling(quedan.TotalDays):0} día(s)"
                : $"{Math.Max(1, Math.Ceiling(quedan.TotalHours)):0} hora(s)";
            return new EstadoLicencia(ModoLicencia.Prueba, true, 0, null, null, fin, ultimaRevision,
                $"Prueba gratis: te quedan {tiempo}. Durante la prueba solo entra el propietario.");
        }

        // fin is still returned after expiry, so callers can show when the trial ended.
        return new EstadoLicencia(ModoLicencia.PruebaVencida, false, 0, null, null, fin, ultimaRevision,
            "Terminó la prueba gratis. Activa tu licencia para seguir trabajando; mientras tanto PelriVik LC queda en solo lectura.");
    }

    /// <summary>
    /// Codigo carries either the service's code or a local one such as SIN_CONEXION or
    /// SIN_LICENCIA.
    /// </summary>
    public sealed record Resultado(bool Ok, string Codigo, string Mensaje);

    public async Task<Resultado> ActivarAsync(string clave)
    {
        // Null becomes empty, so a missing key fails the length check with CLAVE_INVALIDA without
        // contacting the service.
        clave = (clave ?? string.Empty).Trim().ToUpperInvariant();
        if (clave.Length < 10)
            return new Resultado(false, "CLAVE_INVALIDA", MensajeCodigo("CLAVE_INVALIDA", null));

        await _candado.WaitAsync();
        try
        {
            var llamada = await LlamarAsync("activar", clave);
            if (llamada is null) return new Resultado(false, "SIN_CONEXION", MensajeCodigo("SIN_CONEXION", null));
            var (datos, comprobante) = llamada.Value;

            string codigo = Texto(datos["codigo"]);
            // Any code other than OK leaves the stored key and receipt as they were.
            if (codigo != "OK")
                return new Resultado(false, codigo, MensajeCodigo(codigo, datos));

            // The key is stored along with the receipt, because Actual accepts the receipt only
            // when its clave equals the stored key.
            _db.Escribir(KClave, clave);
            GuardarComprobante(comprobante, datos);
            return new Resultado(true, "OK", "¡Licencia activada! Gracias por tu compra.");
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Returns false only when the service could not be reached or its reply failed verification;
    /// any verified reply, even one rejecting the key, returns true and brings back the normal
    /// 15-minute interval.
    /// </summary>
    public async Task<bool> RevisarAsync()
    {
        await _candado.WaitAsync();
        try
        {
            string? clave = _db.Leer(KClave);
            // Without a key the call only registers the trial; the service's start date replaces
            // the local one only if it is earlier, so the trial can only get shorter.
            if (clave is null)
            {
                var prueba = await LlamarAsync("prueba", null);
                if (prueba is null) return false;
                var (datos, _) = prueba.Value;
                var inicio = Fecha(Texto(datos["inicio"]));
                if (inicio is not null && inicio < InicioPrueba()) GuardarInicioPrueba(inicio.Value);
                _db.Escribir(KPruebaRegistrada, "1");
                AjustarReloj(datos);
                return true;
            }

            var revision = await LlamarAsync("revisar", clave);
            if (revision is null) return false;
            var (d, comprobante) = revision.Value;
            // Suspended and revoked replies still store the receipt, because Actual takes the
            // read-only modes from the signed estado inside it; unlisted codes change nothing.
            switch (Texto(d["codigo"]))
            {
                case "OK":
                case "LICENCIA_SUSPENDIDA":
                case "LICENCIA_REVOCADA":
                    GuardarComprobante(comprobante, d);
                    break;
                case "PC_NO_ACTIVADA":
                case "CLAVE_INVALIDA":
                    // Solo se olvida la clave de ESTA pc cuando el servidor lo dice así.
                    // Otros errores (cuerpo ilegible, demasiadas solicitudes, fallo interno)
                    // no son un veredicto sobre la licencia: con la clave guardada, la misma
                    // llamada se reintenta en la próxima revisión.
                    _db.BorrarClave(KClave);
                    // The receipt goes along with the key, so Actual falls back to the trial.
                    _db.BorrarClave(KComprobante);
                    AjustarReloj(d);
                    break;
            }
            return true;
        }
        finally { _candado.Release(); }
    }

    public async Task<Resultado> RecuperarAsync(string codigo)
    {
        // Checked before taking the lock. A code is accepted only when the service answers OK and
        // echoes this machine's fingerprint and the stored key.
        string? clave = _db.Leer(KClave);
        if (clave is null)
            return new Resultado(false, "SIN_LICENCIA", "La recuperación con código solo funciona con una licencia activada en esta PC.");

        await _candado.WaitAsync();
        try
        {
            var llamada = await LlamarAsync("recuperar", clave, codigo);
            if (llamada is null) return new Resultado(false, "SIN_CONEXION", MensajeCodigo("SIN_CONEXION", null));
            var (datos, _) = llamada.Value;
            // The clock reference is updated from any verified reply, whatever its outcome.
            AjustarReloj(datos);

            return Texto(datos["codigo"]) switch
            {
                "OK" when Texto(datos["huella"]) == Huella && Texto(datos["clave"]) == clave =>
                    new Resultado(true, "OK", "Código aceptado."),
                "DEMASIADOS_INTENTOS" => new Resultado(false, "DEMASIADOS_INTENTOS", MensajeCodigo("DEMASIADOS_INTENTOS", null)),
                "PC_NO_ACTIVADA" => new Resultado(false, "PC_NO_ACTIVADA", "Esta PC no tiene la licencia activada. Comunícate con Pelteno."),
                _ => new Resultado(false, "CODIGO_INVALIDO", "El código no es válido o ya venció. Pide uno nuevo a Pelteno (dura 30 minutos y sirve una sola vez)."),
            };
        }
        finally { _candado.Release(); }
    }

    // ---- comprobante firmado -------------------------------------------------

    private void GuardarComprobante(JsonObject comprobante, JsonObject datos)
    {
        // The whole signed envelope is stored rather than the extracted data, so LeerComprobante
        // can verify the signature again on every read.
        _db.Escribir(KComprobante, comprobante.ToJsonString());
        _db.Escribir(KUltimaRevision, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        AjustarReloj(datos);
    }

    private async Task<(JsonObject datos, JsonObject comprobante)?> LlamarAsync(string accion, string? clave, string? codigo = null)
    {
        // A fresh random nonce for each request; the reply is accepted only if its signed data
        // echoes this nonce, the fingerprint and the action, so a reply recorded earlier, or made
        // for another machine or action, is rejected.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        (string usuario, string nombre)? propietario = null;
        // If the owner callback throws, both owner fields are sent as null.
        try { propietario = _propietario(); } catch { }
        try
        {
            using var resp = await Http.PostAsJsonAsync(UrlServicio, new Dictionary<string, object?>
            {
                ["accion"] = accion,
                ["clave"] = clave,
                ["huella"] = Huella,
                ["nombre_pc"] = Environment.MachineName,
                ["version"] = Version,
                ["usuarios_en_uso"] = SafeUsuarios(),
                ["usuario_propietario"] = propietario?.usuario,
                ["nombre_propietario"] = propietario?.nombre,
                ["codigo"] = codigo,
                ["nonce"] = nonce,
            }, _fin.Token);

            // A non-success status, a body that is not an object, a bad signature, a mismatched
            // echo, a timeout or an exception all return null, which callers treat as no
            // connection.
            if (!resp.IsSuccessStatusCode) return null;
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            if (json is not JsonObject sobre) return null;

            var datos = Verificar(sobre);
            if (datos is null) return null;
            if (Texto(datos["nonce"]) != nonce || Texto(datos["huella_solicitud"]) != Huella || Texto(datos["accion"]) != accion)
                return null;

            // Returns the verified data for reading and the raw envelope for storing.
            return (datos, sobre);
        }
        catch { return null; }
    }

    private int SafeUsuarios()
    {
        // Reports 0 users if the callback throws.
        try { return _usuariosEnUso(); } catch { return 0; }
    }

    private JsonObject? LeerComprobante()
    {
        try
        {
            string? guardado = _db.Leer(KComprobante);
            // A missing or empty value, unparsable JSON or a failed signature all give null, so
            // Actual treats the receipt as absent.
            return guardado is { Length: > 0 } && JsonNode.Parse(guardado) is JsonObject sobre
                ? Verificar(sobre)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Devuelve los datos firmados, o null si las propias firmas no se pueden comprobar.</summary>
    private static JsonObject? Verificar(JsonObject sobre)
    {
        try
        {
            // The envelope holds base64 "datos" and "firma". The signature covers the raw datos
            // bytes with SHA-256 and uses the fixed-width r‖s format, and the verified bytes are
            // read as UTF-8 JSON.
            var datos = Convert.FromBase64String(Texto(sobre["datos"]));
            var firma = Convert.FromBase64String(Texto(sobre["firma"]));
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LlavePublica), out _);
            if (!ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            return JsonNode.Parse(Encoding.UTF8.GetString(datos)) as JsonObject;
        }
        catch { return null; }
    }

    // ---- textos de aviso -----------------------------------------------------

    public static string MensajeCodigo(string codigo, JsonObject? datos)
    {
        // When no PC name is given, the message uses "otra PC".
        string pc = Texto(datos?["nombre_pc"]);
        if (pc.Length == 0) pc = "otra PC";
        return MensajeDe(codigo, pc);
    }

    /// <summary>
    /// Unrecognized codes fall through to a generic activation failure message.
    /// </summary>
    private static string MensajeDe(string codigo, string pc) => codigo switch
    {
        "CLAVE_INVALIDA" => "Esa clave no existe. Revísala: tiene la forma LC-XXXX-XXXX-XXXX.",
        "LICENCIA_SUSPENDIDA" => "Esa licencia está suspendida. Comunícate con Pelteno.",
        "LICENCIA_REVOCADA" => "Esa licencia fue cancelada. Comunícate con Pelteno.",
        "EN_OTRA_PC" => $"Esa licencia ya está activada en otra computadora ({pc}). Si cambiaste de PC, pide a Pelteno que la libere.",
        "DEMASIADOS_INTENTOS" => "Demasiados intentos con claves equivocadas. Espera una hora e inténtalo de nuevo.",
        "SIN_CONEXION" => "No se pudo contactar al servidor de licencias. Revisa que esta PC tenga internet e inténtalo de nuevo.",
        _ => "No se pudo activar la licencia. Inténtalo de nuevo.",
    };

    // ---- prueba gratis y anti-fraude por tiempo ------------------------------

    private void AsegurarInicioPrueba()
    {
        var registro = Fecha(RegistroLeer());
        var sqlite = Fecha(_db.Leer(KPruebaInicio));
        // Takes the earliest of the two stored starts, or now if neither parses, and rewrites both
        // when either differs. Example: if the store is empty and the registry holds a date, that
        // date is written back to the store.
        var inicio = new[] { sqlite, registro }.Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty(DateTimeOffset.UtcNow).Min();
        if (sqlite != inicio || registro != inicio) GuardarInicioPrueba(inicio);
    }

    /// <summary>Inicio del reloj de prueba: el más antiguo entre este .db y el registro del
    /// sistema. Borrarlos solo adelanta el vencimiento; nunca da tiempo extra.</summary>
    private DateTimeOffset InicioPrueba()
    {
        // Reads only the store; AsegurarInicioPrueba and GuardarInicioPrueba keep the registry
        // copy in step with it.
        var viejo = Fecha(_db.Leer(KPruebaInicio));
        if (viejo is null)
        {
            // Sin inicio guardado se cuenta desde ahora.
            return DateTimeOffset.UtcNow;
        }
        return viejo.Value;
    }

    private void GuardarInicioPrueba(DateTimeOffset inicio)
    {
        // Normalized to UTC in round-trip format, so Fecha reads back the same instant from either
        // copy.
        string texto = inicio.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        _db.Escribir(KPruebaInicio, texto);
        RegistroEscribir(texto);
    }

    /// <summary>Ahora, pero nunca antes de lo ya vivido: si alguien retrocede el reloj del sistema,
    /// los vencimientos siguen caminando.</summary>
    private DateTimeOffset AhoraEfectivo()
    {
        var real = DateTimeOffset.UtcNow;
        // A remembered time later than the system clock wins, so setting the clock back does not
        // extend the trial. Otherwise the remembered time is refreshed at most every ten minutes.
        // Example: remembered 12:00 and clock 11:00 gives 12:00; clock 12:05 gives 12:05 without a
        // write; clock 12:11 writes 12:11.
        if (Fecha(_db.Leer(KReloj)) is { } visto && visto > real) return visto;
        if (Fecha(_db.Leer(KReloj)) is not { } anterior || real - anterior > TimeSpan.FromMinutes(10))
            _db.Escribir(KReloj, real.ToString("o", CultureInfo.InvariantCulture));
        return real;
    }

    private void AjustarReloj(JsonObject datos)
    {
        // The server's time overwrites the remembered time, even when it is earlier, tying the
        // reference to the service clock.
        if (Fecha(Texto(datos["servidor_ahora"])) is { } ahora)
            _db.Escribir(KReloj, ahora.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
    }

    private static string? RegistroLeer()
    {
        // On other systems there is no registry copy, and the trial start lives only in the store.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RutaRegistro);
            return key?.GetValue("pi") as string;
        }
        catch { return null; }
    }

    private static void RegistroEscribir(string valor)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RutaRegistro);
            key.SetValue("pi", valor);
        }
        catch { }
    }

    // ---- huella de la PC -----------------------------------------------------

    private static string CalcularHuella()
    {
        // Reads the Windows MachineGuid through the 64-bit registry view and falls back to the
        // machine name when it is unavailable.
        string? maquina = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                maquina = key?.GetValue("MachineGuid") as string;
            }
            catch { }
        }
        // The identifier is trimmed and lowercased before hashing, so case or stray spaces do not
        // change the fingerprint; the result is 64 lowercase hex characters.
        var baseHuella = "PelriVikLC|" + (maquina ?? Environment.MachineName).Trim().ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(baseHuella))).ToLowerInvariant();
    }

    /// <summary>
    /// Objects, arrays and missing nodes become an empty string, so field comparisons fail instead
    /// of throwing.
    /// </summary>
    private static string Texto(JsonNode? n) => n is JsonValue v ? v.ToString() : string.Empty;

    /// <summary>
    /// Gives 0 when the value is missing or not an integer.
    /// </summary>
    private static int Entero(JsonNode? n) => int.TryParse(Texto(n), out var v) ? v : 0;

    /// <summary>
    /// Null or unparsable text gives null, and text with no offset is taken as UTC.
    /// </summary>
    private static DateTimeOffset? Fecha(string? t) =>
        DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var v) ? v : null;
}

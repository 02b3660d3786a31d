using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Procesos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PelriVik.Diagnostico.Servicios;

/// <summary>
/// Las pruebas reales del teléfono conectado.
///
/// No inventa nada: mide tiempos, bytes y errores de verdad y los entrega al
/// motor.
/// </summary>
public sealed class ServicioPruebas
{
    private readonly IClienteAdb _adb;

    public ServicioPruebas(IClienteAdb adb) => _adb = adb;

    // ---------------------------------------------------------------- Comunicación

    /// <summary>
    /// Hace ping varias veces y mide cuánto tarda el teléfono en contestar.
    /// </summary>
    public async Task<ResultadoComunicacion> ComunicacionAsync(string serial,
        int intentos = 10, IProgress<Progreso>? progreso = null,
        CancellationToken ct = default)
    {
        // Only the times of successful pings are kept. With no successes, the average and maximum
        // come back null.
        var tiempos = new List<double>();
        var exitosos = 0;
        var agotados = 0;

        // With intentos of zero or less the loop never runs, so the progress division is never
        // evaluated and the result has zero successes.
        for (var i = 0; i < intentos; i++)
        {
            ct.ThrowIfCancellationRequested();
            progreso?.Report(new(100.0 * i / intentos,
                $"Comunicación {i + 1} de {intentos}…"));

            // A failed ping and a timed-out ping are counted separately. A ping can fail without
            // timing out.
            var (ok, ms, agoto, _) =
                await _adb.PingAsync(serial, TimeSpan.FromSeconds(5), ct)
                          .ConfigureAwait(false);

            if (ok) { exitosos++; tiempos.Add(ms); }
            if (agoto) { agotados++; }
        }

        progreso?.Report(new(100, "Comunicación terminada"));

        return new ResultadoComunicacion(
            Intentos: intentos,
            Exitosos: exitosos,
            LatenciaPromedioMs: tiempos.Count > 0 ? tiempos.Average() : null,
            LatenciaMaximaMs: tiempos.Count > 0 ? tiempos.Max() : null,
            TiemposAgotados: agotados
        );
    }

    // ---------------------------------------------------------------- Transferencia

    /// <summary>
    /// Manda un archivo con bytes al azar y lo recibe de regreso, midiendo
    /// tiempo, rapidez y, sobre todo, si llegó idéntico. Un cable puede tener
    /// buena velocidad y aun así dañar lo que pasa por él; por eso se verifica
    /// contra un hash y no solo contra el tamaño.
    /// </summary>
    public async Task<ResultadoTransferencia> TransferenciaAsync(string serial,
        int bytes = 4 * 1024 * 1024, IProgress<Progreso>? progreso = null,
        CancellationToken ct = default)
    {
        // El nombre lleva un identificador al azar para que dos transferencias
        // no se pisen en el teléfono.
        var id = Guid.NewGuid().ToString("N");
        // The same random id is used in all three paths. The local names begin with
        // "pelrivik_diag_" and sit in the temp folder, and the remote name is 32 lowercase hex
        // digits from the "N" format. GuardaComandos only lets push, pull and rm through for paths
        // that match these forms.
        var local = Path.Combine(Path.GetTempPath(), $"pelrivik_diag_{id}.bin");
        var regreso = Path.Combine(Path.GetTempPath(), $"pelrivik_diag_{id}_regreso.bin");
        var remoto = $"/data/local/tmp/pelrivik_diag_{id}.bin";

        double? subida = null, bajada = null;
        var limpio = false;
        string? error = null;
        var hashOk = false;
        var completada = false;

        try
        {
            // The content is random, and the reference hash comes from the bytes in memory, not
            // from the file written to disk.
            var datos = RandomNumberGenerator.GetBytes(bytes);
            await File.WriteAllBytesAsync(local, datos, ct).ConfigureAwait(false);
            var hashOriginal = SHA256.HashData(datos);

            progreso?.Report(new(10, "Enviando archivo de prueba al teléfono…"));
            // This stopwatch times only the push call. It is then restarted to time the pull call.
            var subir = Stopwatch.StartNew();
            var envio = await _adb.PushAsync(serial, local, remoto, ct).ConfigureAwait(false);
            if (!envio.Exitoso)
            {
                error = Motivo("enviar", envio);
            }
            else
            {
                subida = Mbs(bytes, subir.Elapsed);
                progreso?.Report(new(55, "Recibiendo archivo de prueba…"));

                subir.Restart();
                var recibe = await _adb.PullAsync(serial, remoto, regreso, ct).ConfigureAwait(false);
                if (!recibe.Exitoso)
                {
                    error = Motivo("recibir", recibe);
                }
                else
                {
                    bajada = Mbs(bytes, subir.Elapsed);
                    progreso?.Report(new(90, "Comparando…"));

                    // A pull that reports success but leaves no file gives hashOk = false instead
                    // of throwing.
                    hashOk = File.Exists(regreso)
                        && SHA256.HashData(await File.ReadAllBytesAsync(regreso, ct)
                                                     .ConfigureAwait(false))
                                 .AsSpan().SequenceEqual(hashOriginal);

                    if (!hashOk)
                    {
                        error = "El archivo que regresó no es idéntico al enviado.";
                    }

                    // This means both transfers ran to the end, not that the data matched. Check
                    // hashOk for that.
                    completada = true;
                }
            }
        }
        finally
        {
            // El archivo de prueba se borra del teléfono y de la máquina pase
            // lo que pase.
            try
            {
                // CancellationToken.None lets the remote delete run even when ct is already
                // cancelled. rm -f does not fail when the push never created the file.
                limpio = (await _adb.ShellAsync(serial, $"rm -f {remoto}",
                    CancellationToken.None).ConfigureAwait(false)).Exitoso;
            }
            catch
            {
                limpio = false;
            }

            TryBorrar(local);
            TryBorrar(regreso);
            progreso?.Report(new(100, "Transferencia terminada"));
        }

        // This is reached only when the try block does not throw. If it throws, for example on
        // cancellation, cleanup still runs and the exception propagates.
        return new ResultadoTransferencia(completada, bytes, hashOk,
            subida, bajada, limpio, error);
    }

    private static string Motivo(string accion, ResultadoProceso r)
    {
        if (r.TiempoAgotado)
        {
            return $"Se agotó el tiempo al {accion} el archivo.";
        }

        // Un cable que se suelta a medio camino no deja mensaje útil; en ese
        // caso se dice pelado en lugar de copiar el del adb.
        if (ParserAdb.IndicaDesconexion(r.Todo))
        {
            return $"El teléfono se desconectó al {accion} el archivo.";
        }

        var detalle = r.Todo.Trim();
        // Only the first line of the adb output goes into the message. Empty output gives "sin
        // detalle".
        return $"No se pudo {accion} el archivo ({(detalle.Length > 0 ? detalle.Split('\n')[0] : "sin detalle")}).";
    }

    /// <summary>
    /// Rate in MiB per second. For example, 4 MiB in 2 s gives 2.0. A zero elapsed time gives 0
    /// instead of dividing by zero.
    /// </summary>
    private static double Mbs(int bytes, TimeSpan t)
        => t.TotalSeconds > 0 ? bytes / 1024.0 / 1024.0 / t.TotalSeconds : 0;

    private static void TryBorrar(string ruta)
    {
        try { if (File.Exists(ruta)) { File.Delete(ruta); } } catch { /* igual */ }
    }

    // ---------------------------------------------------------------- Estabilidad

    /// <summary>
    /// Vigila la conexión un buen rato y cuenta cuántas veces se pierde.
    ///
    /// Lo que se busca aquí no es la velocidad sino la paciencia: un cable que
    /// se cae cada cierto tiempo durante una operación larga arruina muchos
    /// equipos aunque un segundo nada más se vea normal.
    /// </summary>
    public async Task<ResultadoEstabilidad> EstabilidadAsync(string serial,
        TimeSpan duracion, TimeSpan? intervalo = null,
        IProgress<Progreso>? progreso = null, CancellationToken ct = default)
    {
        var paso = intervalo ?? TimeSpan.FromSeconds(1);
        var reloj = Stopwatch.StartNew();

        var muestras = 0;
        var desconexiones = 0;
        var reconexiones = 0;
        var errores = 0;
        // This starts as true, so a failure on the very first sample counts as a disconnection.
        var conectado = true;
        var sinComunicacion = TimeSpan.Zero;
        var cancelada = false;

        try
        {
            while (reloj.Elapsed < duracion)
            {
                ct.ThrowIfCancellationRequested();

                var inicio = reloj.Elapsed;

                var (vivo, _, agoto, _) =
                    await _adb.PingAsync(serial, TimeSpan.FromSeconds(3), ct)
                              .ConfigureAwait(false);

                var quedaArriba = vivo;
                muestras++;

                if (!quedaArriba)
                {
                    // Si no contestó el ping pero tampoco aparece desconectado,
                    // pudo ser un corte rápido que ya volvió; se cuenta igual.
                    var lista = await _adb.ListarAsync(ct).ConfigureAwait(false);
                    // The device counts as up only if it is listed with this exact serial in the
                    // Dispositivo state.
                    quedaArriba = lista.Any(d => d.Serial == serial
                                              && d.Estado == EstadoAdb.Dispositivo);
                    // errores counts samples where the ping failed but the device was still
                    // listed. These do not count as disconnections.
                    if (quedaArriba) { errores++; }
                }

                if (conectado && !quedaArriba) { desconexiones++; }
                if (!conectado && quedaArriba) { reconexiones++; }

                conectado = quedaArriba;

                if (!quedaArriba)
                {
                    // Only the time spent checking is added, not the sleep between samples, so
                    // downtime is a lower bound.
                    sinComunicacion += reloj.Elapsed - inicio;
                }

                var restante = duracion - reloj.Elapsed;
                progreso?.Report(new(
                    Math.Min(100, 100.0 * reloj.Elapsed.TotalMilliseconds
                                        / duracion.TotalMilliseconds),
                    $"Estabilidad: {Math.Max(0, (int)Math.Ceiling(restante.TotalSeconds))} s restantes · {desconexiones} desconexiones"));

                // El intervalo del usuario manda, pero nunca se duerme más allá
                // de lo que le queda de prueba: si el rato termina a mitad del
                // paso, gastar ese paso entero solo añadiría segundos de espera
                // que no mejoran el resultado.
                var restanteFinal = duracion - reloj.Elapsed;
                if (restanteFinal <= TimeSpan.Zero)
                {
                    break;
                }
                // The time the check took is subtracted so samples start roughly every paso. For
                // example, with paso 1 s and a 300 ms ping, the wait is 700 ms. A ping longer than
                // paso means no wait.
                var esperaPaso = paso - (reloj.Elapsed - inicio);
                if (esperaPaso > TimeSpan.Zero)
                {
                    await Task.Delay(
                        esperaPaso < restanteFinal ? esperaPaso : restanteFinal,
                        ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is absorbed, and the partial counts are returned with Cancelada set.
            cancelada = true;
        }

        progreso?.Report(new(100, cancelada ? "Estabilidad cancelada" : "Estabilidad terminada"));

        return new ResultadoEstabilidad(
            Duracion: reloj.Elapsed,
            Muestras: muestras,
            Desconexiones: desconexiones,
            Reconexiones: reconexiones,
            Errores: errores,
            TiempoSinComunicacion: sinComunicacion > TimeSpan.Zero ? sinComunicacion : null,
            Cancelada: cancelada
        );
    }
}

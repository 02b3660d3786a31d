/*
 * Turns a diagnostic session into a list of explainable findings plus one overall level and
 * summary text. Analizar checks each part of the session in a fixed order: tools, device
 * connection mode, Windows USB drivers, ADB ping results, the transfer test, the stability test,
 * battery and storage. Each part adds zero or more findings, and a part that is null or has no
 * samples adds nothing. The overall level is the highest level among the collected findings, and
 * that level picks the summary sentence.
 */
using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Analisis;

/// <summary>
/// Convierte las evidencias recogidas en hallazgos explicables. Cada hallazgo incluye al
/// menos una causa probable para que el operador no cambie piezas reaccionando a un síntoma
/// (requisito de la especificación, Secciones 22.2, 23.3 y 39).
/// </summary>
public static class AnalizadorDiagnostico
{
    /// <summary>
    /// Shared list of cable, port and connector causes used by several connection findings. Prepend
    /// and Append build new arrays, so the "offline" and "disconnection" findings get an extra
    /// cause without changing this list.
    /// </summary>
    private static readonly string[] CausasConexion =
    [
        "Cable dañado o de solo carga (muy común): prueba con otro cable de datos.",
        "Puerto USB de la PC: prueba otro puerto, de preferencia directo a la tarjeta madre y sin hub.",
        "Suciedad, pelusa u oxidación en el conector del teléfono (revisar con lupa y limpiar).",
        "Posible desgaste o daño del conector o de la flexión de carga (requiere revisión física y medición)."
    ];

    /// <summary>
    /// Findings are added in the order the sections appear below, and the result keeps that order.
    /// The session itself is only read, never changed.
    /// </summary>
    public static ResultadoDiagnostico Analizar(SesionDiagnostico s)
    {
        var hallazgos = new List<Hallazgo>();
        var h = s.Herramientas;

        // The property pattern fails for a null Herramientas, so the missing-ADB problem appears
        // only when AdbListo is explicitly false.
        if (h is { AdbListo: false })
        {
            hallazgos.Add(new Hallazgo(NivelHallazgo.Problema,
                "ADB no está disponible en esta PC",
                h.Problema ?? "No se encontró adb.exe.",
                ["Instalar o elegir la carpeta de «SDK Platform-Tools» en Herramientas."]));
        }

        var disp = s.Dispositivo;
        // A null device means nothing was detected at all. That is reported as a warning with
        // generic causes, and the mode checks are skipped.
        if (disp is null)
        {
            hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                "No se detecta ningún teléfono",
                "Ni Windows ni ADB/Fastboot ven un equipo conectado.",
                [
                    "Teléfono apagado o sin batería.",
                    "Cable de solo carga o dañado.",
                    "Puerto USB de la PC.",
                    "Suciedad o daño en el conector del teléfono (posible, no confirmado)."
                ]));
        }
        else
        {
            // There is no default case, so any mode not listed here adds no finding.
            switch (disp.Modo)
            {
                // Windows sees the device but ADB does not. The causes point to phone settings and
                // drivers rather than the cable, because USB enumeration already worked.
                case ModoConexion.SoloUsb:
                    hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                        "Windows detecta el equipo, pero ADB no",
                        "Que Windows enumere el equipo indica que en ese momento hubo comunicación de datos USB; no es una medición eléctrica del conector.",
                        [
                            "Depuración USB desactivada (Opciones de desarrollador).",
                            "Modo USB en «Solo carga»: elige «Transferencia de archivos».",
                            "Falta el driver ADB del fabricante (ver Drivers)."
                        ]));
                    break;

                case ModoConexion.Fastboot:
                    hallazgos.Add(new Hallazgo(NivelHallazgo.Informativo,
                        "Equipo en modo Fastboot",
                        "Se leyeron solo variables informativas. Las pruebas de ADB requieren que el teléfono arranque normalmente."));
                    // This is an exact string comparison with "Sí", so a null Fastboot or any
                    // other text adds no bootloader note.
                    if (s.Fastboot?.Desbloqueado == "Sí")
                        hallazgos.Add(new Hallazgo(NivelHallazgo.Informativo,
                            "Bootloader desbloqueado",
                            "El equipo reporta el bootloader desbloqueado. Anótalo en la orden."));
                    break;

                case ModoConexion.Adb:
                    // Unauthorized is only informative because the link works and just needs user
                    // consent. "Offline" is a warning and adds a stuck-server cause ahead of the
                    // cable causes. Other ADB states add nothing.
                    if (disp.EstadoAdb == EstadoAdb.NoAutorizado)
                        hallazgos.Add(new Hallazgo(NivelHallazgo.Informativo,
                            "Falta autorizar la depuración USB",
                            "El teléfono se comunica, pero no ha aceptado esta PC.",
                            [
                                "Desbloquear el teléfono y aceptar «¿Permitir depuración USB?».",
                                "Si no aparece: reconectar el cable o revocar autorizaciones en Opciones de desarrollador."
                            ]));
                    else if (disp.EstadoAdb == EstadoAdb.Desconectado)
                        hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                            "ADB reporta el equipo como «offline»",
                            "Hay enlace USB pero ADB no obtiene respuesta.",
                            CausasConexion.Prepend("Servidor ADB trabado: cerrar y volver a abrir el diagnóstico.").ToArray()));
                    break;
            }
        }

        // Conceptos USB de Windows con problemas de driver.
        foreach (var u in s.Usb.Where(u => u.TieneProblemaDriver))
            hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                "Driver USB con error", u.Nombre + ": " + u.Estado + ".",
                ["Reinstalar el driver ADB del fabricante o el «Google USB Driver».", "Probar otro puerto USB."]));

        // --- Comunicación ADB ----------------------------------------------------------
        var c = s.Comunicacion;
        // This runs only when at least one ping was tried. The branches are exclusive: zero
        // successes is a Problem, partial success is intermittent, and latency is checked only
        // when every attempt succeeded. For example, 7 of 10 successes gives an intermittent
        // warning showing TasaExito as a whole percentage. With 10 of 10 and a 620 ms average, the
        // result is a slow warning.
        if (c is { Intentos: > 0 })
        {
            if (c.Exitosos == 0)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Problema,
                    "Sin respuesta por ADB",
                    $"Ninguno de {c.Intentos} intentos respondió. Esto no confirma por sí solo una falla física.", CausasConexion));
            else if (c.Exitosos < c.Intentos)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                    "Comunicación intermitente",
                    $"{c.Exitosos} de {c.Intentos} intentos respondieron ({c.TasaExito:P0}).", CausasConexion));
            else if (c.LatenciaPromedioMs > 500)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                    "Respuesta lenta por ADB",
                    $"Latencia promedio {c.LatenciaPromedioMs:0} ms (máx. {c.LatenciaMaximaMs:0} ms).",
                    ["Teléfono muy ocupado o caliente.", "Puerto o hub USB lento.", "Cable de baja calidad."]));
            else
                hallazgos.Add(new Hallazgo(NivelHallazgo.Correcto,
                    "Comunicación ADB estable",
                    $"{c.Intentos} de {c.Intentos} respuestas · latencia promedio {c.LatenciaPromedioMs:0} ms."));
        }

        // --- Transferencia -------------------------------------------------------------
        var t = s.Transferencia;
        if (t is not null)
        {
            // Integrity requires both completion and matching hashes. A completed copy whose hash
            // differs falls into the failure branch.
            if (t.Completada && t.HashCoincide)
            {
                // The "is < 3" pattern is false for a null speed, so a missing measurement is
                // never treated as slow. For example, 2.5 MB/s up and 20 MB/s down marks the
                // transfer slow, which lowers it from Correcto to Informativo and adds the note.
                var lento = (t.VelocidadSubidaMBs is < 3) || (t.VelocidadBajadaMBs is < 3);
                hallazgos.Add(new Hallazgo(lento ? NivelHallazgo.Informativo : NivelHallazgo.Correcto,
                    "Transferencia de datos íntegra",
                    $"{t.Bytes / 1024.0 / 1024.0:0.#} MB de ida y vuelta sin diferencias (SHA-256) · subida {t.VelocidadSubidaMBs:0.0} MB/s · bajada {t.VelocidadBajadaMBs:0.0} MB/s.",
                    lento ? ["Velocidad baja: puede ser un puerto o cable USB 2.0, o el teléfono ocupado. No indica falla por sí sola."] : []));
            }
            else
            {
                // When the test gives no error text, the message falls back to "No se completó."
                hallazgos.Add(new Hallazgo(NivelHallazgo.Problema,
                    "La transferencia de prueba falló",
                    t.Error ?? "No se completó.", CausasConexion));
            }

            // This is checked whether or not the transfer succeeded, so a failed test can also
            // report a leftover temporary file.
            if (!t.ArchivoTemporalBorrado)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Informativo,
                    "No se pudo confirmar el borrado del archivo temporal",
                    "Si el teléfono se desconectó, puede quedar un archivo de prueba en /data/local/tmp/ (no contiene datos personales)."));
        }

        // --- Estabilidad ---------------------------------------------------------------
        var est = s.Estabilidad;
        // Disconnections take priority over plain query errors. A run with both is reported only
        // as lost communication.
        if (est is { Muestras: > 0 })
        {
            if (est.Desconexiones > 0)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Problema,
                    "Se perdió la comunicación durante la prueba",
                    $"{est.Desconexiones} desconexión(es) y {est.Reconexiones} reconexión(es) en {est.Duracion.TotalSeconds:0} s. Si moviste el cable a propósito, repite sin tocarlo.",
                    CausasConexion.Append("Movimiento del cable o del teléfono durante la prueba.").ToArray()));
            else if (est.Errores > 0)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                    "Respuestas fallidas sin desconexión",
                    $"{est.Errores} de {est.Muestras} consultas fallaron, pero el equipo siguió conectado.",
                    ["Teléfono ocupado o bloqueado por el sistema.", "Cable o puerto con fallas momentáneas."]));
            else
                hallazgos.Add(new Hallazgo(NivelHallazgo.Correcto,
                    "Conexión estable",
                    $"{est.Muestras} consultas en {est.Duracion.TotalSeconds:0} s sin desconexiones."));
        }

        // --- Observaciones físicas (clasificación prudente, Sección 23.3) --------------
        if (s.Info?.Bateria is { } bat)
        {
            // A null temperature does not match "> 45", so only a reported reading above 45 °C
            // adds this warning.
            if (bat.TemperaturaC is > 45)
                hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                    "Batería caliente",
                    $"El sistema reporta {bat.TemperaturaC:0.0} °C.",
                    ["Uso intenso o carga rápida en curso.", "Posible problema de batería o de carga (requiere revisión)."]));

            // Any reported health text other than exactly "Buena" is flagged. A null value is
            // skipped.
            if (bat.Salud is not null and not "Buena")
                hallazgos.Add(new Hallazgo(NivelHallazgo.Advertencia,
                    "Salud de batería reportada por el sistema",
                    $"Android informa: {bat.Salud}.",
                    ["Es el dato del sistema, no una medición de capacidad: confirmar con prueba de batería."]));
        }

        // Both values must be present and the total must be positive, which avoids dividing by
        // zero. For example, a total of 64,000,000 KB and 2,560,000 KB free gives 4, which is
        // below 5, so the finding is added. The message recomputes the figure with a 100.0 factor
        // to show a decimal.
        if (s.Info is { AlmacenamientoTotalKb: { } tot, AlmacenamientoLibreKb: { } lib } && tot > 0 && lib * 100 / tot < 5)
            hallazgos.Add(new Hallazgo(NivelHallazgo.Informativo,
                "Almacenamiento casi lleno",
                $"Queda {lib * 100.0 / tot:0.#} % libre.", ["Puede causar lentitud o fallas al actualizar."]));

        // With no findings the level falls back to Informativo. Otherwise it is the largest
        // NivelHallazgo value among the findings.
        var nivel = hallazgos.Count == 0 ? NivelHallazgo.Informativo
                  : hallazgos.Max(x => x.Nivel);
        // Informativo, and any other value, gets the "not enough tests" text. So a session that
        // produced only informative notes is summarized as inconclusive.
        var resumen = nivel switch
        {
            NivelHallazgo.Problema => "Se encontraron problemas de comunicación. Descarta primero cable, puerto y ajustes antes de concluir una falla del equipo.",
            NivelHallazgo.Advertencia => "Hay puntos a revisar. Ninguno confirma por sí solo una falla física.",
            NivelHallazgo.Correcto => "La comunicación USB/ADB funcionó correctamente en las pruebas realizadas.",
            _ => "Diagnóstico informativo: no se corrieron pruebas suficientes para una conclusión."
        };

        // The result carries the list itself, with the same findings in the order they were added.
        return new ResultadoDiagnostico(nivel, resumen, hallazgos);
    }
}

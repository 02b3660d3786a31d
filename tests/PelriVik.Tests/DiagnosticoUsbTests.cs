/*
 * Runs the whole diagnosis end to end as the view model chains it, against the simulated phone's
 * adb.exe and fastboot.exe and the simulated USB detector. LocalizarAsync must run first, because
 * it is what sets the adb and fastboot paths on the clients and the tools on the provider. After
 * that a scan finds the device, the provider runs the chosen tests, the analyzer turns the session
 * into findings, and the registry serializes them. Every test instance builds its own clients and
 * log folder, and Dispose deletes that folder.
 */
using System.Runtime.CompilerServices;
using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Fastboot;
using PelriVik.Diagnostico.Herramientas;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Procesos;
using PelriVik.Diagnostico.Proveedores;
using PelriVik.Diagnostico.Registro;
using PelriVik.Diagnostico.Seguridad;
using PelriVik.Diagnostico.Servicios;
using PelriVik.UsbSimulado;
using Xunit;

namespace PelriVik.Tests;

/// <summary>
/// El diagnóstico USB encadenado como lo hace DiagnosticoUsbViewModel, contra el teléfono simulado
/// de stubs/platform-tools y el detector USB de stubs/UsbSimulado.
/// </summary>
public sealed class DiagnosticoUsbTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's log file apart; the folder is deleted recursively
    /// in Dispose.
    /// </summary>
    private readonly string _carpetaRegistro = Path.Combine(Path.GetTempPath(), "pelrivik_registro_" + Guid.NewGuid().ToString("N"));
    private readonly EjecutorProcesos _ejecutor = new();
    private readonly RegistroTecnico _registro;
    private readonly ClienteAdb _adb;
    private readonly ClienteFastboot _fastboot;
    private readonly DetectorUsbSimulado _usb = new();
    private readonly ServicioDispositivos _dispositivos;
    private readonly ProveedorDiagnosticoUsb _proveedor;

    /// <summary>
    /// Both clients share one executor and one RegistroTecnico, so every command lands in the same
    /// log, and the scanner and the provider reuse those same clients and USB detector.
    /// </summary>
    public DiagnosticoUsbTests()
    {
        _registro = new RegistroTecnico(_carpetaRegistro);
        _adb = new ClienteAdb(_ejecutor, _registro);
        _fastboot = new ClienteFastboot(_ejecutor, _registro);
        _dispositivos = new ServicioDispositivos(_usb, _adb, _fastboot);
        _proveedor = new ProveedorDiagnosticoUsb(_adb, _fastboot, _usb);
    }

    public void Dispose()
    {
        _usb.Dispose();
        Directory.Delete(_carpetaRegistro, recursive: true);
    }

    /// <summary>La carpeta stubs/platform-tools del repositorio, junto a la de este archivo.</summary>
    private static string CarpetaSimulada([CallerFilePath] string archivo = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(archivo)!, "..", "..", "stubs", "platform-tools"));

    /// <summary>Lo que hace LocalizarHerramientasAsync del ViewModel con el resultado del localizador.</summary>
    private async Task<PlatformTools> LocalizarAsync(LocalizadorPlatformTools localizador, string? ruta)
    {
        var resultado = await localizador.LocalizarAsync(ruta);
        // The adb path is set only when adb was found usable; otherwise it is cleared, which is
        // what sends the phone to USB-only mode in the no-adb test.
        _adb.Ruta = resultado.AdbListo ? resultado.Adb : null;
        // The fastboot path is copied as found, even when adb was not usable.
        _fastboot.Ruta = resultado.Fastboot;
        _proveedor.Herramientas = resultado;
        return resultado;
    }

    [Fact]
    public async Task Diagnostico_completo_contra_el_telefono_simulado_termina_en_el_json_del_registro()
    {
        var herramientas = await LocalizarAsync(new LocalizadorPlatformTools(_ejecutor), CarpetaSimulada());
        Assert.True(herramientas.AdbListo, herramientas.Problema);
        Assert.Equal(new Version(1, 0, 41), herramientas.VersionAdb);
        Assert.Equal("35.0.2-simulado", herramientas.VersionFastboot);

        var escaneo = await _dispositivos.EscanearAsync();
        var d = Assert.Single(escaneo.Dispositivos);
        Assert.Equal(ModoConexion.Adb, d.Modo);
        Assert.Equal(EstadoAdb.Dispositivo, d.EstadoAdb);
        // Maker, model, VID and PID come from the detector's root USB node.
        Assert.Equal(("Google", "Simulado PV1", "18D1", "4EE7"), (d.Fabricante, d.Modelo, d.Vid, d.Pid));

        // Como el ViewModel, salvo la estabilidad: 1 s en lugar de los 5 s mínimos de la pantalla.
        var opciones = new OpcionesDiagnostico(true, true, true, TimeSpan.FromSeconds(1), 10, 4_194_304);
        // 10 attempts are checked below as 10 of 10, and 4,194,304 bytes is a 4 MiB transfer.
        var sesion = await _proveedor.EjecutarAsync(d, opciones, null, CancellationToken.None);
        var resultado = _proveedor.Analizar(sesion);

        var info = sesion.Info!;
        Assert.Equal(("Google", "Simulado PV1", "14", "34"), (info.Fabricante, info.Modelo, info.Android, info.Sdk));
        Assert.Equal((85, 31.0, 4.123, "Buena"), (info.Bateria!.Porcentaje, info.Bateria.TemperaturaC, info.Bateria.VoltajeV, info.Bateria.Salud));
        Assert.Equal((115249236L, 74788624L, 5781004L, 2310456L), (info.AlmacenamientoTotalKb, info.AlmacenamientoLibreKb, info.RamTotalKb, info.RamDisponibleKb));
        Assert.Equal(("Qualcomm Technologies, Inc SM7150", 8, "1080x2340", "440"), (info.Cpu, info.Nucleos, info.Pantalla, info.Densidad));
        Assert.Equal(TimeSpan.FromSeconds(93784.52), info.TiempoEncendido);

        Assert.Equal((10, 10, 0), (sesion.Comunicacion!.Intentos, sesion.Comunicacion.Exitosos, sesion.Comunicacion.TiemposAgotados));
        var transferencia = sesion.Transferencia!;
        // The transfer error is passed as the assertion message, so a failure shows why.
        Assert.True(transferencia.Completada && transferencia.HashCoincide && transferencia.ArchivoTemporalBorrado, transferencia.Error);
        Assert.True(sesion.Estabilidad!.Muestras > 0);
        Assert.Equal((0, 0, false), (sesion.Estabilidad.Desconexiones, sesion.Estabilidad.Errores, sesion.Estabilidad.Cancelada));

        // This relies on Advertencia and Problema ranking above the levels that are allowed here.
        Assert.DoesNotContain(resultado.Hallazgos, h => h.Nivel >= NivelHallazgo.Advertencia);
        Assert.Contains(resultado.Hallazgos, h => h.Titulo == "Transferencia de datos íntegra");
        Assert.Contains(resultado.Hallazgos, h => h.Titulo == "Conexión estable");

        string json = RegistroDiagnostico.Crear(sesion, resultado).ToJson();
        // The full serial must never reach the JSON.
        Assert.DoesNotContain(DetectorUsbSimulado.Serial, json);
        var leido = RegistroDiagnostico.DesdeJson(json);
        Assert.NotNull(leido);
        // The ten-character serial is masked as six asterisks plus its last four characters,
        // "0001".
        Assert.Equal(("1.0.41", "Google Simulado PV1", "******0001", "Adb"), (leido.VersionAdb, leido.Dispositivo, leido.SerialEnmascarado, leido.Modo));
        Assert.Equal(resultado.NivelGeneral, leido.Resultado.NivelGeneral);
        Assert.Equal(resultado.Hallazgos.Select(h => h.Titulo), leido.Resultado.Hallazgos.Select(h => h.Titulo));
        Assert.Contains(leido.Informacion, x => x.Nombre == "Modelo" && x.Valor == "Simulado PV1");

        // La bitácora técnica registra cada comando con el serial enmascarado.
        string bitacora = File.ReadAllText(_registro.Archivo);
        Assert.Contains("shell echo pelrivik_diag", bitacora);
        // The raw serial must not appear in the log, even though the commands carry it in -s.
        Assert.DoesNotContain(DetectorUsbSimulado.Serial, bitacora);
    }

    [Fact]
    public async Task Cancelar_durante_la_estabilidad_conserva_lo_medido_y_la_marca_cancelada()
    {
        await LocalizarAsync(new LocalizadorPlatformTools(_ejecutor), CarpetaSimulada());
        var d = Assert.Single((await _dispositivos.EscanearAsync()).Dispositivos);

        using var cts = new CancellationTokenSource();
        // Cancelling as soon as the stability step reports progress lets the earlier steps finish
        // first.
        var progreso = new Progress<Progreso>(p => { if (p.Mensaje.StartsWith("Estabilidad:")) cts.Cancel(); });
        // 30 s of stability would stall the test if cancellation did not stop it; 3 attempts and
        // 64 KiB keep the earlier steps short.
        var opciones = new OpcionesDiagnostico(true, true, true, TimeSpan.FromSeconds(30), 3, 65_536);
        var sesion = await _proveedor.EjecutarAsync(d, opciones, progreso, cts.Token);

        Assert.True(cts.IsCancellationRequested);
        // Results measured before the cancellation are kept in the session instead of being thrown
        // away.
        Assert.Equal(3, sesion.Comunicacion!.Exitosos);
        Assert.True(sesion.Transferencia!.Completada);
        Assert.True(sesion.Estabilidad!.Cancelada);
        Assert.NotEmpty(sesion.Usb);
    }

    [Fact]
    public async Task Sin_adb_el_telefono_queda_solo_por_usb_y_el_analisis_lo_reporta()
    {
        // With the predicate answering false, the locator reports adb as not found even in the
        // simulated folder.
        var herramientas = await LocalizarAsync(new LocalizadorPlatformTools(_ejecutor, _ => false), CarpetaSimulada());
        Assert.False(herramientas.AdbListo);
        Assert.Null(_adb.Ruta);
        Assert.Contains("No se encontró adb.exe", herramientas.Problema);

        var d = Assert.Single((await _dispositivos.EscanearAsync()).Dispositivos);
        // The USB detector still sees the phone, so it shows up in USB-only mode.
        Assert.Equal(ModoConexion.SoloUsb, d.Modo);

        var sesion = await _proveedor.EjecutarAsync(d, new OpcionesDiagnostico(), null, CancellationToken.None);
        // Without adb the communication test never runs, so its result stays null.
        Assert.Null(sesion.Comunicacion);
        var resultado = _proveedor.Analizar(sesion);
        Assert.Equal(NivelHallazgo.Problema, resultado.NivelGeneral);
        Assert.Contains(resultado.Hallazgos, h => h.Titulo == "ADB no está disponible en esta PC");
        Assert.Contains(resultado.Hallazgos, h => h.Titulo == "Windows detecta el equipo, pero ADB no");
    }

    [Fact]
    public async Task Un_comando_fuera_de_la_lista_no_llega_a_ejecutarse()
    {
        await LocalizarAsync(new LocalizadorPlatformTools(_ejecutor), CarpetaSimulada());

        // The shell command falls outside the allow-list, so the client throws before starting any
        // process.
        await Assert.ThrowsAsync<ComandoNoPermitidoException>(() => _adb.ShellAsync(DetectorUsbSimulado.Serial, "rm -rf /data"));
        string fuera = Path.Combine(Path.GetTempPath(), "..", "pelrivik_diag_fuera.bin");
        // The local path climbs out of the temp folder, so the push is refused even though the
        // remote name comes from GuardaComandos.
        await Assert.ThrowsAsync<ComandoNoPermitidoException>(() =>
            _adb.PushAsync(DetectorUsbSimulado.Serial, fuera, GuardaComandos.ArchivoTemporalNuevo()));

        // Rechazado antes de correr: ni proceso ni línea en la bitácora.
        Assert.False(File.Exists(_registro.Archivo));
    }

    [Fact]
    public async Task Un_proceso_que_no_termina_se_mata_al_vencer_el_plazo_y_conserva_lo_que_escribio()
    {
        // En modo ADB el teléfono no está en fastboot: getvar se queda esperándolo, como el real.
        string fastboot = Path.Combine(CarpetaSimulada(), "fastboot.exe");
        // The 500 ms timeout is what kills fastboot, which would otherwise keep waiting.
        var r = await _ejecutor.EjecutarAsync(fastboot, ["-s", DetectorUsbSimulado.Serial, "getvar", "product"], TimeSpan.FromMilliseconds(500));

        Assert.True(r.TiempoAgotado);
        Assert.False(r.Exitoso);
        // A killed process reports -1 as its exit code.
        Assert.Equal(-1, r.CodigoSalida);
        // Output written before the kill is still captured.
        Assert.Contains("< waiting for PV1SIM0001 >", r.Error);
        // Finishing well under 5 s shows the kill happened at the deadline rather than the test
        // waiting on the process.
        Assert.True(r.Duracion < TimeSpan.FromSeconds(5), r.Duracion.ToString());
        // The partial output holds no product value, so parsing it gives null.
        Assert.Null(ParserFastboot.Variable(r.Todo, "product"));
    }
}

/*
 * Checks the pure rules of the USB diagnosis against literal inputs: the parsers that read adb and
 * fastboot text, the command allow-list, the interpreter that groups USB entries into phones, and
 * the analyzer that turns a session into findings. Each test feeds raw tool output or hand-built
 * records and compares against exact values, so the expected numbers double as worked examples of
 * each rule. The allow-list tests share the static Remoto and Local paths. The analyzer tests
 * share the Analizar helper, whose defaults (Listas, EnAdb) describe a healthy session.
 */
using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Analisis;
using PelriVik.Diagnostico.Fastboot;
using PelriVik.Diagnostico.Herramientas;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Seguridad;
using PelriVik.Diagnostico.Usb;
using Xunit;

namespace PelriVik.Tests;

public sealed class DiagnosticoReglasTests
{
    // ---------------------------------------------------------------- ParserAdb

    [Fact]
    public void ParserAdb_Dispositivos_DescartaEncabezadosYLeeEstadosYCampos()
    {
        // The input mixes daemon start-up banners, the header, a blank trailing line and a "no
        // permissions" state that contains spaces and a link, all with CRLF endings; only the four
        // device lines are expected to survive, in their original order.
        var lista = ParserAdb.Dispositivos(
            "* daemon not running; starting now at tcp:5037\r\n* daemon started successfully\r\nList of devices attached\r\n"
            + "R58M12ABC      device usb:1-1 product:a10ltn model:SM_A105M device:a10 transport_id:3\r\n"
            + "emulator-5554  unauthorized transport_id:1\r\n"
            + "0123456789     no permissions (missing udev rules? user is in the plugdev group); see [http://developer.android.com/tools/device.html]\r\n"
            + "XYZ  bootloader\r\n\r\n");

        Assert.Equal(["R58M12ABC", "emulator-5554", "0123456789", "XYZ"], lista.Select(d => d.Serial));
        // "bootloader" is not a state word the parser knows, so XYZ is expected as Desconocido
        // rather than being dropped.
        Assert.Equal([EstadoAdb.Dispositivo, EstadoAdb.NoAutorizado, EstadoAdb.SinPermisos, EstadoAdb.Desconocido], lista.Select(d => d.Estado));
        // The model token SM_A105M is expected back as "SM A105M", so underscores become spaces;
        // product, device and transport_id come from their key:value tokens, and the raw state
        // word stays in EstadoTexto.
        Assert.Equal(new DispositivoAdb("R58M12ABC", EstadoAdb.Dispositivo, "device", "SM A105M", "a10ltn", "a10", "3"), lista[0]);
        // Only "no permissions" is kept as state text; the parenthesis and the link after it are
        // cut off.
        Assert.Equal("no permissions", lista[2].EstadoTexto);
        // The emulator line has no model: token, so Modelo is null instead of empty.
        Assert.Null(lista[1].Modelo);
    }

    [Fact]
    public void ParserAdb_VersionYGetprop_LeenSoloLoReconocible()
    {
        // Only the first "version x.y.z" is read; the 34.0.5 on the second line is ignored.
        Assert.Equal(new Version(1, 0, 41), ParserAdb.VersionAdb("Android Debug Bridge version 1.0.41\nVersion 34.0.5-10900879"));
        // Unrecognized text yields null instead of throwing.
        Assert.Null(ParserAdb.VersionAdb("adb: command not found"));

        // The input has an empty value, a ']' inside a value, a line without brackets and a
        // repeated key.
        var props = ParserAdb.Getprop("[ro.product.model]: [SM-A105M]\r\n[gsm.version.baseband]: []\n[ro.raro]: [a]b]\nbasura\n[ro.product.model]: [SM-A107M]");
        // The expected result shows that a repeated key keeps its last value (SM-A107M), that an
        // empty [] value drops the key, that "a]b" survives intact and that the garbage line is
        // ignored.
        Assert.Equal(new Dictionary<string, string> { ["ro.product.model"] = "SM-A107M", ["ro.raro"] = "a]b" }, props);
    }

    [Fact]
    public void ParserAdb_Bateria_ConvierteUnidadesYDescartaValoresIrreales()
    {
        // Both USB and wireless power are true; the expected source below is USB.
        var b = ParserAdb.Bateria("Current Battery Service state:\n  AC powered: false\n  USB powered: true\n  Wireless powered: true\n"
            + "  status: 2\n  health: 2\n  level: 45\n  scale: 50\n  voltage: 4123\n  temperature: 315\n");
        // level 45 over scale 50 gives 90 %; temperature 315 in tenths gives 31.5 °C; voltage 4123
        // mV gives 4.123 V; health 2 maps to Buena and status 2 to Cargando.
        Assert.Equal(new InfoBateria(90, 31.5, 4.123, "Buena", "Cargando", "USB"), b);

        // Scale 0 cannot be divided by, so the level 45 is taken as the percentage; 9000 mV and
        // 200 °C are treated as unreal and dropped.
        var rara = ParserAdb.Bateria("level: 45\nscale: 0\nvoltage: 9000\ntemperature: 2000\nhealth: 9\nstatus: 5\n");
        // Health 9 has no label and becomes null, status 5 maps to Completa, and with no "powered"
        // lines the source is null.
        Assert.Equal(new InfoBateria(45, null, null, null, "Completa", null), rara);

        // With no recognized field the whole result is null, not a record full of nulls.
        Assert.Null(ParserAdb.Bateria("sin datos"));
    }

    [Fact]
    public void ParserAdb_AlmacenamientoYMemoria()
    {
        // La cuarta columna de df (Available) es la que ServicioInfo muestra como libre.
        Assert.Equal((115234L, 62889L), ParserAdb.Almacenamiento(
            "Filesystem 1K-blocks Used Available Use% Mounted on\n/dev/block/dm-5 115234 52345 62889 46% /data\n"));
        // A df error line gives null, so a permission failure is told apart from an empty disk.
        Assert.Null(ParserAdb.Almacenamiento("df: /data: Permission denied"));

        // MemAvailable (1500000) is preferred over MemFree (200000) as the available figure.
        Assert.Equal((3809000L, 1500000L), ParserAdb.Memoria("MemTotal:        3809000 kB\nMemFree:          200000 kB\nMemAvailable:    1500000 kB\n"));
        // Without MemAvailable the parser falls back to MemFree.
        Assert.Equal((3809000L, 200000L), ParserAdb.Memoria("MemTotal:        3809000 kB\nMemFree:          200000 kB\n"));
        // Without MemTotal there is no result, even when MemFree is present.
        Assert.Null(ParserAdb.Memoria("MemFree: 200000 kB"));
    }

    [Fact]
    public void ParserAdb_CpuPantallaYEncendido()
    {
        // The Hardware line wins over the Processor line as the CPU name, and only the two
        // lowercase "processor" lines are counted as cores.
        Assert.Equal(("Qualcomm Technologies, Inc SDM450", 2),
            ParserAdb.Cpu("Processor\t: AArch64 Processor rev 4 (aarch64)\nprocessor\t: 0\nprocessor\t: 1\nHardware\t: Qualcomm Technologies, Inc SDM450\n"));
        // With no Hardware line, the Processor value becomes the name.
        Assert.Equal(("AArch64 Processor rev 4 (aarch64)", 1), ParserAdb.Cpu("Processor\t: AArch64 Processor rev 4 (aarch64)\nprocessor\t: 0\n"));
        // Los núcleos modernos no traen Hardware ni Processor: el número de núcleo no es un nombre.
        Assert.Equal(((string?)null, 8), ParserAdb.Cpu(string.Concat(Enumerable.Range(0, 8).Select(i => $"processor\t: {i}\nBogoMIPS\t: 38.40\n"))));
        // Empty input gives a null core count, not zero.
        Assert.Equal(((string?)null, (int?)null), ParserAdb.Cpu(""));

        // The Override size is expected ahead of the Physical size that follows it.
        Assert.Equal("720x1600", ParserAdb.Pantalla("Override size: 720x1600\nPhysical size: 1080x2400"));
        Assert.Equal("1080x2400", ParserAdb.Pantalla("Physical size: 1080x2400"));
        // Here the Physical density 420 is expected even though an Override density follows it.
        Assert.Equal("420", ParserAdb.Densidad("Physical density: 420\nOverride density: 320"));
        // Only the first number of the uptime line counts: 3600.50 seconds; the second value is
        // ignored.
        Assert.Equal(TimeSpan.FromSeconds(3600.5), ParserAdb.TiempoEncendido("3600.50 7000.10\n"));
        // A negative uptime is rejected as null.
        Assert.Null(ParserAdb.TiempoEncendido("-1 0"));
    }

    [Fact]
    public void ParserAdb_ReconoceDesconexionServidorNuevoYFaltaDeAutorizacion()
    {
        // Both "not found" and "device offline" messages count as the phone having gone away.
        Assert.True(ParserAdb.IndicaDesconexion("error: device 'R58M12ABC' not found"));
        Assert.True(ParserAdb.IndicaDesconexion("adb: error: failed to read: device offline"));
        // Ordinary command output such as the echo marker must not be read as a disconnection.
        Assert.False(ParserAdb.IndicaDesconexion("pelrivik_diag"));
        Assert.True(ParserAdb.ServidorRecienIniciado("* daemon started successfully"));
        Assert.False(ParserAdb.ServidorRecienIniciado("List of devices attached"));
        Assert.True(ParserAdb.IndicaNoAutorizado("error: device unauthorized."));
    }

    // ---------------------------------------------------------------- ParserFastboot

    [Fact]
    public void ParserFastboot_VersionYDispositivos()
    {
        // The version is the token after "fastboot version"; the "Installed as" line is ignored.
        Assert.Equal("34.0.5-10900879", ParserFastboot.Version("fastboot version 34.0.5-10900879\nInstalled as /opt/fastboot"));
        Assert.Null(ParserFastboot.Version("otra cosa"));

        // Separators may be a tab or spaces, the state may be fastboot or fastbootd, a trailing
        // usb: token is kept, and the adb-style "R58 device" line and the blank line are dropped.
        var lista = ParserFastboot.Dispositivos("ABC123\tfastboot\r\nDEF456   fastbootd usb:1-2\n\nR58 device\n");
        // ABC123 has no usb: token, so its second field is null.
        Assert.Equal([new DispositivoFastboot("ABC123", null!), new DispositivoFastboot("DEF456", "usb:1-2")], lista);
    }

    [Fact]
    public void ParserFastboot_VariablesEInfo()
    {
        // The "(bootloader) " prefix is stripped and the trailing "Finished" line is ignored.
        Assert.Equal("yes", ParserFastboot.Variable("(bootloader) unlocked: yes\nFinished. Total time: 0.001s", "unlocked"));
        // A bare "name: value" line with CRLF is read as well.
        Assert.Equal("a10", ParserFastboot.Variable("product: a10\r\n", "product"));
        // A FAILED reply for the variable gives null even though a later line seems to carry a
        // value for it.
        Assert.Null(ParserFastboot.Variable("getvar:current-slot FAILED (remote: 'unknown')\ncurrent-slot: a", "current-slot"));
        // An empty value gives null rather than an empty string.
        Assert.Null(ParserFastboot.Variable("(bootloader) secure:\n", "secure"));

        // Only four variables are supplied; current-slot is missing on purpose.
        var info = ParserFastboot.Info(new Dictionary<string, string?>
        {
            ["product"] = "a10", ["secure"] = "yes", ["unlocked"] = "FALSE", ["version-bootloader"] = "raro",
        });
        // version-bootloader passes through unchanged, the missing slot becomes null, secure "yes"
        // becomes Sí and "FALSE" becomes No, so the yes/no mapping ignores case.
        Assert.Equal(new InfoFastboot("a10", "raro", null!, "Sí", "No"), info);
    }

    // ---------------------------------------------------------------- GuardaComandos

    private static readonly string Remoto = GuardaComandos.ArchivoTemporalNuevo();
    /// <summary>
    /// Local is a fixed pelrivik_diag_ name in the system temp folder, while Remoto comes from
    /// GuardaComandos itself; both are shared by every allow-list test as the two ends of push and
    /// pull.
    /// </summary>
    private static readonly string Local = Path.Combine(Path.GetTempPath(), "pelrivik_diag_prueba.bin");

    [Fact]
    public void GuardaComandos_PermiteLosComandosDelDiagnostico()
    {
        // Allowed adb shapes: version, devices -l, a -s serial (an IP:port serial included)
        // followed by one shell string from the read-only set, push and pull between Local and
        // Remoto, and "rm -f" of exactly Remoto.
        string[][] adb =
        [
            ["version"], ["devices", "-l"], ["-s", "192.168.0.5:5555", "shell", "getprop"],
            ["-s", "R58M12ABC", "shell", "getprop ro.product.model"], ["-s", "R58M12ABC", "shell", "dumpsys battery"],
            ["-s", "R58M12ABC", "push", Local, Remoto], ["-s", "R58M12ABC", "pull", Remoto, Local],
            ["-s", "R58M12ABC", "shell", "rm -f " + Remoto],
        ];
        foreach (var a in adb)
        {
            // Validar throws on rejection, so simply returning is the pass condition.
            GuardaComandos.Validar(Herramienta.Adb, a);
        }
        // Fastboot allows only --version, devices -l and a single getvar of one named variable.
        foreach (var a in new[] { new[] { "--version" }, ["devices", "-l"], ["-s", "ABC123", "getvar", "unlocked"] })
        {
            GuardaComandos.Validar(Herramienta.Fastboot, a);
        }
    }

    [Fact]
    public void GuardaComandos_RechazaLoQueNoEsDeLectura()
    {
        // Rejected: no arguments, a newline argument, a serial with ';', -s without a command, a
        // repeated -s, root and reboot, an unknown flag, bare shell, setprop, chaining with ';', a
        // wrong-case command, a command split over two arguments, rm -f of a different
        // pelrivik_diag_ name, rm -rf even on Remoto, and push to /sdcard.
        string[][] adb =
        [
            [], ["version", "\n"], ["-s", "R58;reboot", "version"], ["-s", "R58"], ["-s", "A", "-s", "B", "version"],
            ["root"], ["reboot"], ["devices", "-x"], ["shell"], ["shell", "setprop ro.x 1"], ["shell", "getprop ro.x; reboot"],
            ["shell", "Dumpsys battery"], ["shell", "dumpsys", "battery"], ["shell", "rm -f /data/local/tmp/pelrivik_diag_x.bin"],
            ["shell", "rm -rf " + Remoto], ["push", Local, "/sdcard/" + Path.GetFileName(Remoto)],
        ];
        foreach (var a in adb)
        {
            // Validar and EsPermitido must agree: every rejected command both throws
            // ComandoNoPermitidoException and returns false.
            Assert.Throws<ComandoNoPermitidoException>(() => GuardaComandos.Validar(Herramienta.Adb, a));
            Assert.False(GuardaComandos.EsPermitido(Herramienta.Adb, a));
        }
        // "getvar all", flash, oem and a bare "version" (only --version is allowed) are all
        // refused for fastboot.
        foreach (var a in new[] { new[] { "getvar", "all" }, ["flash", "boot", "boot.img"], ["oem", "unlock"], ["version"] })
        {
            Assert.False(GuardaComandos.EsPermitido(Herramienta.Fastboot, a));
        }
    }

    [Fact]
    public void GuardaComandos_SoloMueveArchivosDelTemporalConNombreDelDiagnostico()
    {
        // This path keeps the diagnosis file name but leaves the temp folder through "..".
        string fuera = Path.Combine(Path.GetTempPath(), "..", "pelrivik_diag_prueba.bin");
        foreach (var local in new[] { fuera, "/etc/passwd", Path.Combine(Path.GetTempPath(), "otro.bin") })
        {
            // Neither direction is allowed when the local side is outside temp or lacks the
            // diagnosis name.
            Assert.False(GuardaComandos.EsPermitido(Herramienta.Adb, ["push", local, Remoto]));
            Assert.False(GuardaComandos.EsPermitido(Herramienta.Adb, ["pull", Remoto, local]));
        }
    }

    // ---------------------------------------------------------------- InterpreteUsb

    [Fact]
    public void InterpreteUsb_ClasificaInterfacesPorNombreYClase()
    {
        // Only the name and the class vary between cases; the instance path, empty maker and OK
        // status are fixed.
        EntradaPnp E(string nombre, string clase) => new(@"USB\VID_04E8&PID_6860\X", nombre, "", clase, "OK", 0);
        // "Bootloader" in the name wins over the "(ADB)" also present in it, so the entry is
        // Fastboot.
        Assert.Equal(TipoInterfaz.Fastboot, InterpreteUsb.Interfaz(E("Android Bootloader Interface (ADB)", "AndroidUsbDeviceClass")));
        // The Android class without a bootloader name is Adb.
        Assert.Equal(TipoInterfaz.Adb, InterpreteUsb.Interfaz(E("Interfaz compuesta", "AndroidUsbDeviceClass")));
        Assert.Equal(TipoInterfaz.Mtp, InterpreteUsb.Interfaz(E("Galaxy A10", "WPD")));
        // An entry that is neither Android class nor WPD is Otra.
        Assert.Equal(TipoInterfaz.Otra, InterpreteUsb.Interfaz(E("USB Composite Device", "USB")));
    }

    [Fact]
    public void InterpreteUsb_AgrupaPorVidPidYDescartaLoQueNoEsTelefono()
    {
        // Three Samsung entries share 04E8/6860 (the ADB interface, the root node with the serial,
        // and a modem with error 28), plus an unrelated HID device, a lowercase usb\ path with
        // class WPD, and an entry under HID\ that reuses the Samsung VID and PID.
        var lista = InterpreteUsb.Interpretar(
        [
            new(@"USB\VID_04E8&PID_6860&MI_01\6&2A1B&0&0001", "SAMSUNG Android ADB Interface", "SAMSUNG Electronics Co., Ltd.", "AndroidUsbDeviceClass", "OK", 0),
            new(@"USB\VID_04E8&PID_6860\R58M12ABC", "SAMSUNG Mobile USB Composite Device", "SAMSUNG Electronics Co., Ltd.", "USB", "OK", 0),
            new(@"USB\VID_04E8&PID_6860&MI_02\6&2A1B&0&0002", "SAMSUNG Mobile USB Modem", "SAMSUNG Electronics", "Modem", "Error", 28),
            new(@"USB\VID_1A2C&PID_0E24\5&3B1&0&3", "USB Input Device", "(Standard USB HID)", "HIDClass", "OK", 0),
            new(@"usb\vid_abcd&pid_00ff\SERIE9", "Teléfono genérico", "Fabricante X", "WPD", "OK", 0),
            new(@"HID\VID_04E8&PID_6860\7&1", "HID", "", "HIDClass", "OK", 0),
        ]);

        // Only two phones remain: the HID device and the entry under the HID\ prefix are discarded
        // despite the shared VID/PID.
        Assert.Equal(2, lista.Count);
        // The group takes its name, serial and instance path from the root node, maker "Samsung",
        // the modem's code 28 as its status with the flag set, Adb from the MI_01 interface, and
        // both maker strings joined with " · ".
        Assert.Equal(new DispositivoUsb("SAMSUNG Mobile USB Composite Device", "Samsung", "04E8", "6860", "R58M12ABC", true,
            "Error de driver (código 28)", TipoInterfaz.Adb, @"USB\VID_04E8&PID_6860\R58M12ABC",
            "SAMSUNG Electronics Co., Ltd. · SAMSUNG Electronics"), lista[0]);
        // The lowercase path is accepted: VID and PID come back uppercased as ABCD and 00FF while
        // the instance path keeps its original case, and WPD gives Mtp.
        Assert.Equal(new DispositivoUsb("Teléfono genérico", "Fabricante X", "ABCD", "00FF", "SERIE9", false, "OK", TipoInterfaz.Mtp,
            @"usb\vid_abcd&pid_00ff\SERIE9", "Fabricante X"), lista[1]);
    }

    // ---------------------------------------------------------------- AnalizadorDiagnostico

    private static readonly PlatformTools Listas = new("adb", "fastboot", new Version(1, 0, 41), "34", "sdk", null);
    /// <summary>
    /// Defaults for the Analizar helper: Listas is a tool set with adb 1.0.41 and no problem text,
    /// and EnAdb is an authorized phone in ADB mode; together they produce no findings.
    /// </summary>
    private static readonly DispositivoConectado EnAdb = new("R58", ModoConexion.Adb, "R58", "Samsung", "A10", null, null, EstadoAdb.Dispositivo, "device");

    /// <summary>
    /// Any part left out falls back to Listas, EnAdb or an empty USB list, while info, fastboot and
    /// the three test results stay null, so only the rules for the supplied parts can fire.
    /// </summary>
    private static ResultadoDiagnostico Analizar(PlatformTools? herramientas = null, DispositivoConectado? dispositivo = null,
        IReadOnlyList<DispositivoUsb>? usb = null, InfoDispositivo? info = null, InfoFastboot? fastboot = null,
        ResultadoComunicacion? com = null, ResultadoTransferencia? tr = null, ResultadoEstabilidad? est = null) =>
        AnalizadorDiagnostico.Analizar(new SesionDiagnostico(herramientas ?? Listas, dispositivo ?? EnAdb, usb ?? [], info, fastboot, com, tr, est));

    /// <summary>
    /// Findings are reduced to ordered (level, title) pairs, so the tests also pin the order in
    /// which findings are produced.
    /// </summary>
    private static (NivelHallazgo, string)[] Hallazgos(ResultadoDiagnostico r) => r.Hallazgos.Select(h => (h.Nivel, h.Titulo)).ToArray();

    [Fact]
    public void Analizador_SinAdbNiTelefono_EsProblemaYDaCausas()
    {
        // The session is built directly so that tools and device can both be null, which the
        // helper's defaults would hide.
        var r = AnalizadorDiagnostico.Analizar(new SesionDiagnostico(
            new PlatformTools(null, null, null, null, null, "No se encontró adb."), null, [], null, null, null, null, null));
        // A missing adb is a Problema and a missing phone only an Advertencia, listed in that
        // order.
        Assert.Equal([(NivelHallazgo.Problema, "ADB no está disponible en esta PC"), (NivelHallazgo.Advertencia, "No se detecta ningún teléfono")], Hallazgos(r));
        // With one Problema and one Advertencia, the overall level is the more severe one.
        Assert.Equal(NivelHallazgo.Problema, r.NivelGeneral);
        Assert.StartsWith("Se encontraron problemas", r.Resumen);
        // Every finding here must offer at least one possible cause.
        Assert.All(r.Hallazgos, h => Assert.NotEmpty(h.PosiblesCausas));
    }

    [Fact]
    public void Analizador_ModoDeConexionYDrivers()
    {
        // A phone seen only on USB, with no ADB state.
        var soloUsb = DiagnosticoReglasTests.EnAdb with { Modo = ModoConexion.SoloUsb, EstadoAdb = null };
        var driver = new DispositivoUsb("Modem", "Samsung", "04E8", "6860", null, true, "Error de driver (código 28)", TipoInterfaz.Otra, "X");
        // The USB-only warning and the driver warning for the code 28 entry both appear, in that
        // order.
        Assert.Equal([(NivelHallazgo.Advertencia, "Windows detecta el equipo, pero ADB no"), (NivelHallazgo.Advertencia, "Driver USB con error")],
            Hallazgos(Analizar(dispositivo: soloUsb, usb: [driver])));

        var enFastboot = EnAdb with { Modo = ModoConexion.Fastboot, EstadoAdb = null };
        // An unlocked bootloader ("Sí" in the last field) adds one finding over the locked case
        // below.
        Assert.Equal(2, Analizar(dispositivo: enFastboot, fastboot: new InfoFastboot("a10", "x", "a", "Sí", "Sí")).Hallazgos.Count);
        Assert.Single(Analizar(dispositivo: enFastboot, fastboot: new InfoFastboot("a10", "x", "a", "Sí", "No")).Hallazgos);

        // An unauthorized phone is only Informativo, not a warning.
        Assert.Equal([(NivelHallazgo.Informativo, "Falta autorizar la depuración USB")],
            Hallazgos(Analizar(dispositivo: EnAdb with { EstadoAdb = EstadoAdb.NoAutorizado })));
        // An offline phone gives one warning whose first cause points to a stuck ADB server.
        var offline = Analizar(dispositivo: EnAdb with { EstadoAdb = EstadoAdb.Desconectado }).Hallazgos.Single();
        Assert.Equal(NivelHallazgo.Advertencia, offline.Nivel);
        Assert.StartsWith("Servidor ADB trabado", offline.PosiblesCausas[0]);

        var limpio = Analizar();
        Assert.Empty(limpio.Hallazgos);
        // With no findings at all, the overall level is Informativo.
        Assert.Equal(NivelHallazgo.Informativo, limpio.NivelGeneral);
    }

    [Fact]
    public void Analizador_Comunicacion_GradúaPorRespuestasYLatencia()
    {
        (NivelHallazgo, string) Uno(ResultadoComunicacion c) => Hallazgos(Analizar(com: c)).Single();
        // Zero attempts means the test did not run, so no finding is made at all.
        Assert.Empty(Analizar(com: new ResultadoComunicacion(0, 0, null, null, 0)).Hallazgos);
        // Five attempts, none answered, five timed out: Problema.
        Assert.Equal((NivelHallazgo.Problema, "Sin respuesta por ADB"), Uno(new(5, 0, null, null, 5)));
        // Three of five answered, even with fast 40/90 ms times, is intermittent.
        Assert.Equal((NivelHallazgo.Advertencia, "Comunicación intermitente"), Uno(new(5, 3, 40, 90, 2)));
        // All answered but at 600/900 ms is reported as slow.
        Assert.Equal((NivelHallazgo.Advertencia, "Respuesta lenta por ADB"), Uno(new(5, 5, 600, 900, 0)));
        // All answered at 20/35 ms is the only Correcto case.
        Assert.Equal((NivelHallazgo.Correcto, "Comunicación ADB estable"), Uno(new(5, 5, 20, 35, 0)));
        Assert.Equal(NivelHallazgo.Correcto, Analizar(com: new(5, 5, 20, 35, 0)).NivelGeneral);
    }

    [Fact]
    public void Analizador_TransferenciaYEstabilidad()
    {
        // 4 << 20 is 4,194,304 bytes; a matching hash and a deleted temp file give Correcto.
        Assert.Equal([(NivelHallazgo.Correcto, "Transferencia de datos íntegra")],
            Hallazgos(Analizar(tr: new ResultadoTransferencia(true, 4 << 20, true, 30, null, true, null))));
        // With 2.4 and 40 in place of 30 and null, the same title drops to Informativo.
        Assert.Equal([(NivelHallazgo.Informativo, "Transferencia de datos íntegra")],
            Hallazgos(Analizar(tr: new ResultadoTransferencia(true, 4 << 20, true, 2.4, 40, true, null))));
        // A hash mismatch makes the transfer fail, and the failed deletion adds a separate
        // Informativo after it.
        var fallida = Analizar(tr: new ResultadoTransferencia(true, 4 << 20, false, 30, 30, false, "SHA-256 distinto"));
        Assert.Equal([(NivelHallazgo.Problema, "La transferencia de prueba falló"),
            (NivelHallazgo.Informativo, "No se pudo confirmar el borrado del archivo temporal")], Hallazgos(fallida));
        // The error text of the transfer is carried as the detail of the failure.
        Assert.Equal("SHA-256 distinto", fallida.Hallazgos[0].Detalle);

        // Each case lasts 60 s; the disconnection count fills two fields, and the case is never
        // cancelled.
        ResultadoEstabilidad E(int muestras, int desconexiones, int errores) =>
            new(TimeSpan.FromSeconds(60), muestras, desconexiones, desconexiones, errores, null, false);
        // No samples means the stability test did not run, so nothing is reported.
        Assert.Empty(Analizar(est: E(0, 0, 0)).Hallazgos);
        // A single disconnection is a Problema, and the four errors add no second finding.
        Assert.Equal((NivelHallazgo.Problema, "Se perdió la comunicación durante la prueba"), Hallazgos(Analizar(est: E(30, 1, 4))).Single());
        // Errors without a disconnection are only a warning.
        Assert.Equal((NivelHallazgo.Advertencia, "Respuestas fallidas sin desconexión"), Hallazgos(Analizar(est: E(30, 0, 4))).Single());
        Assert.Equal((NivelHallazgo.Correcto, "Conexión estable"), Hallazgos(Analizar(est: E(30, 0, 0))).Single());
    }

    [Fact]
    public void Analizador_ObservacionesDeBateriaYAlmacenamiento()
    {
        // Only battery and storage total/free vary; every other field is null.
        InfoDispositivo Info(InfoBateria? bateria, long total, long libre) => new(null, null, null, null, null, null, bateria,
            total, libre, null, null, null, null, null, null, null, null);

        // 46 °C and an "Sobrecalentada" health each give a warning, and 4 kB free of 100 (4 %)
        // gives an informative storage note.
        var caliente = Analizar(info: Info(new InfoBateria(80, 46, 4.1, "Sobrecalentada", null, null), 100, 4));
        Assert.Equal([(NivelHallazgo.Advertencia, "Batería caliente"), (NivelHallazgo.Advertencia, "Salud de batería reportada por el sistema"),
            (NivelHallazgo.Informativo, "Almacenamiento casi lleno")], Hallazgos(caliente));
        // Two warnings and one informative finding make Advertencia overall.
        Assert.Equal(NivelHallazgo.Advertencia, caliente.NivelGeneral);

        // Free space of 59 of 1000 (5.9 %) is not "almost full", so the threshold sits above 4 %
        // and at or below 5.9 %; Buena health with no temperature adds nothing.
        Assert.Empty(Analizar(info: Info(new InfoBateria(80, null, null, "Buena", null, null), 1000, 59)).Hallazgos);
        // A total of 0 gives no storage finding rather than a division by zero.
        Assert.Empty(Analizar(info: Info(null, 0, 0)).Hallazgos);
    }
}

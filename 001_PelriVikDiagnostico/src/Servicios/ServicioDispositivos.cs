using PelriVik.Diagnostico.Adb;
using PelriVik.Diagnostico.Fastboot;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Usb;

namespace PelriVik.Diagnostico.Servicios;

/// <summary>
/// Detecta los dispositivos conectados combinando tres fuentes de verdad:
/// hardware USB (lo que Windows ve), ADB y modo Fastboot.
///
/// Clave del diseño: reporta TAMBIÉN los celulares que Windows ve por USB pero
/// ADB no. Esos son los que tienen el problema de comunicación.
/// </summary>
public sealed class ServicioDispositivos
{
    private readonly IDetectorUsb _usb;
    private readonly IClienteAdb _adb;
    private readonly IClienteFastboot _fastboot;

    public ServicioDispositivos(IDetectorUsb usb, IClienteAdb adb, IClienteFastboot fastboot)
    {
        _usb = usb;
        _adb = adb;
        _fastboot = fastboot;
    }

    /// <summary>Resultado de un escaneo: los dispositivos unificados + todo lo USB.</summary>
    public sealed record Escaneo(
        IReadOnlyList<DispositivoConectado> Dispositivos,
        IReadOnlyList<DispositivoUsb> Usb);

    /// <summary>Escanea y unifica las tres fuentes en una lista única.</summary>
    public async Task<Escaneo> EscanearAsync(CancellationToken ct = default)
    {
        // El listado USB es síncrono: va en segundo plano.
        var usbTask = Task.Run(_usb.Listar, ct);
        var adbTask = _adb.ListarAsync(ct);
        var fbTask = _fastboot.ListarAsync(ct);
        // The three sources are queried concurrently; reading .Result below never blocks because
        // all three have completed, and a fault in any one faults the whole scan.
        await Task.WhenAll(usbTask, adbTask, fbTask).ConfigureAwait(false);

        var usb = usbTask.Result;
        var unidos = Unir(usb, adbTask.Result, fbTask.Result);
        return new Escaneo(unidos, usb);
    }

    /// <summary>
    /// Une ADB + Fastboot + USB en dispositivos únicos. Es static y pública
    /// a propósito: así se prueba sin tocar hardware.
    /// </summary>
    public static List<DispositivoConectado> Unir(
        IReadOnlyList<DispositivoUsb> usb,
        IReadOnlyList<DispositivoAdb> adb,
        IReadOnlyList<DispositivoFastboot> fastboot)
    {
        var resultado = new List<DispositivoConectado>();
        // Tracks USB entries already paired so one physical port is never attributed to two
        // devices, even when serials repeat.
        var usados = new HashSet<DispositivoUsb>();

        // ADB is paired first, so when a serial appears in both ADB and Fastboot the ADB entry
        // gets the USB hardware and the Fastboot one is left without it.
        foreach (var a in adb)
        {
            // Serial comparison ignores case; an ADB device with no USB match still appears, with
            // empty manufacturer and null VID/PID.
            var hardware = ElegirUsb(usb, a.Serial, usados);
            var fabricante = hardware?.Fabricante ?? string.Empty;
            resultado.Add(new DispositivoConectado(
                Clave: "adb:" + a.Serial,
                Modo: ModoConexion.Adb,
                Serial: a.Serial,
                Fabricante: fabricante,
                Modelo: a.Modelo ?? hardware?.Nombre ?? string.Empty,
                Vid: hardware?.Vid,
                Pid: hardware?.Pid,
                EstadoAdb: a.Estado,
                EstadoTexto: TextoEstado(a.Estado)));
        }

        foreach (var f in fastboot)
        {
            var hardware = ElegirUsb(usb, f.Serial, usados);
            resultado.Add(new DispositivoConectado(
                Clave: "fastboot:" + f.Serial,
                Modo: ModoConexion.Fastboot,
                Serial: f.Serial,
                Fabricante: hardware?.Fabricante ?? string.Empty,
                Modelo: hardware?.Nombre ?? "Modo Fastboot",
                Vid: hardware?.Vid,
                Pid: hardware?.Pid,
                EstadoAdb: null,
                EstadoTexto: "Modo Fastboot (bootloader)"));
        }

        // Todo lo que es USB y no entró por ADB/Fastboot (variantes, drivers caídos...).
        foreach (var x in usb.Where(u => !usados.Contains(u)))
        {
            // While ADB reports any device at all, leftover ADB interfaces are hidden, since they
            // are most likely a device already listed under a different serial; with an empty ADB
            // list they are shown as USB-only.
            if (x.Interfaz == TipoInterfaz.Adb && adb.Count > 0) continue;
            if (x.Interfaz == TipoInterfaz.Fastboot && fastboot.Count > 0) continue;

            // Key uses InstanceId rather than serial because USB-only entries may have no usable
            // serial, keeping keys unique across the list.
            resultado.Add(new DispositivoConectado(
                "usb:" + x.InstanceId,
                ModoConexion.SoloUsb,
                Serial: x.Serial,
                Fabricante: x.Fabricante ?? $"VID {x.Vid}",
                Modelo: x.Nombre,
                Vid: x.Vid,
                Pid: x.Pid,
                EstadoAdb: null,
                EstadoTexto: x.TieneProblemaDriver
                    ? x.Estado ?? "Problema de driver"
                    : "Solo USB (sin ADB ni Fastboot)"));
        }

        return resultado;
    }

    /// <summary>Toma el primer USB aún libre con ese serial y lo marca como usado.</summary>
    private static DispositivoUsb? ElegirUsb(
        IReadOnlyList<DispositivoUsb> usb,
        string serial,
        HashSet<DispositivoUsb> usados)
    {
        // First free match wins, so with duplicate serials the order of the USB list decides which
        // entry is paired.
        var elegido = usb.FirstOrDefault(x =>
            !usados.Contains(x) && string.Equals(x.Serial, serial, StringComparison.OrdinalIgnoreCase));
        if (elegido is not null) usados.Add(elegido);
        return elegido;
    }

    public static string TextoEstado(EstadoAdb e) => e switch
    {
        EstadoAdb.Dispositivo => "Conectado por ADB",
        EstadoAdb.NoAutorizado => "Falta autorizar la depuración USB",
        EstadoAdb.Desconectado => "ADB sin respuesta (offline)",
        EstadoAdb.Recovery => "En modo recovery",
        EstadoAdb.Sideload => "En modo sideload",
        EstadoAdb.SinPermisos => "Sin permisos de acceso USB",
        _ => "Estado ADB desconocido",
    };

    /// <summary>
    /// Mensaje accionable para el técnico, cuando la situación lo amerita:
    /// indica qué tiene que hacer para que el equipo se comunique.
    /// </summary>
    public static string? Indicacion(DispositivoConectado d)
    {
        // Specific ADB states take priority; the USB-only hint is reached only when the state
        // matches none of them, and a normal connection yields null.
        return d.EstadoAdb switch
        {
            EstadoAdb.NoAutorizado =>
                "Desbloquea el teléfono y acepta el aviso «¿Permitir depuración USB?». " +
                "Si no aparece, desconecta y vuelve a conectar el cable, o en Opciones de " +
                "desarrollador toca «Revocar autorizaciones de depuración USB».",
            EstadoAdb.Desconectado =>
                "ADB ve el equipo pero no responde. Desconecta y vuelve a conectar el cable, " +
                "cambia de puerto o reinicia el servidor ADB cerrando esta ventana.",
            EstadoAdb.SinPermisos =>
                "Windows no dio acceso al equipo. Revisa el driver ADB en la sección Drivers.",
            _ when d.Modo == ModoConexion.SoloUsb =>
                "Windows detecta el equipo, pero ADB no. Activa Opciones de desarrollador → " +
                "Depuración USB en el teléfono y elige el modo USB «Transferencia de archivos».",
            _ => null,
        };
    }
}

/*
 * Lists the phones and similar devices attached over USB on Windows and reports when devices come
 * or go. DetectorUsbWindows.Listar reads every Win32_PnPEntity whose ID starts with USB\VID_ into
 * EntradaPnp records. InterpreteUsb.Interpretar groups those records by vendor and product ID and
 * merges each group into one DispositivoUsb. Iniciar watches WMI arrival and removal events and
 * raises Cambio once after a quiet period. Detener releases the watcher and the timer so that
 * Iniciar can run again.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Usb;

/// <summary>Una entrada cruda del bus USB.</summary>
public sealed record EntradaPnp(
    string PnpDeviceId,
    string Nombre,
    string Fabricante,
    string Clase,
    string Estado,
    int CodigoError);

/// <summary>
/// Interpretación pura (sin WMI): de las entradas crudas a dispositivos.
/// Un móvil suele aparecer varias veces (módem + puerto serie + interfaz
/// ADB) compartiendo el mismo identificador de instancia.
/// </summary>
public static class InterpreteUsb
{
    /// <summary>
    /// Parses a PnP ID such as USB\VID_1234&amp;PID_ABCD\XYZ123 into vid 1234, pid ABCD and inst
    /// XYZ123; the optional mi group captures a composite-interface suffix like &amp;MI_01.
    /// </summary>
    private static readonly Regex IdUsb = new(
        @"^USB\\VID_(?<vid>[0-9A-F]{4})&PID_(?<pid>[0-9A-F]{4})(?<mi>&MI_[0-9A-F]{2})?\\(?<inst>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Maps a vendor ID to a brand name; lookups ignore case, and a hit also keeps a group whose
    /// interfaces are all classified as Otra.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fabricantes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["04E8"] = "Samsung",
            ["18D1"] = "Google",
            ["2717"] = "Xiaomi",
            ["22B8"] = "Motorola",
            ["12D1"] = "Huawei",
            ["1004"] = "LG",
            ["2A70"] = "OnePlus",
            ["22D9"] = "OPPO / realme",
            ["2D95"] = "vivo",
            ["0FCE"] = "Sony",
            ["0BB4"] = "HTC",
            ["19D2"] = "ZTE",
            ["17EF"] = "Lenovo",
            ["2E04"] = "Nokia (HMD)",
            ["0B05"] = "ASUS",
            ["0E8D"] = "MediaTek",
            ["05C6"] = "Qualcomm",
            ["1EBF"] = "Coolpad",
            ["2916"] = "Yota",
            ["1BBB"] = "Alcatel (TCL)",
            ["29A9"] = "Unisoc",
            ["1782"] = "Unisoc (Spreadtrum)",
            ["2A45"] = "Meizu",
            ["0414"] = "Gigabyte",
            ["0489"] = "Foxconn",
            ["05AC"] = "Apple",
            ["1949"] = "Amazon",
            ["2970"] = "Wileyfox",
            ["3310"] = "Infinix / Tecno",
        };

    /// <summary>
    /// The checks run in priority order, so a name containing both "adb" and "bootloader" yields
    /// Fastboot, not Adb.
    /// </summary>
    public static TipoInterfaz Interfaz(EntradaPnp e)
    {
        // Name and class can be null because Listar fills them with "as string", so both fall back
        // to empty text before matching.
        var nombre = (e.Nombre ?? string.Empty).ToLowerInvariant();
        var clase = (e.Clase ?? string.Empty).ToLowerInvariant();
        if (nombre.Contains("bootloader") || nombre.Contains("fastboot"))
            return TipoInterfaz.Fastboot;
        if (nombre.Contains("adb") || clase == "androidusbdeviceclass")
            return TipoInterfaz.Adb;
        if (clase == "wpd" || nombre.Contains("mtp"))
            return TipoInterfaz.Mtp;
        return TipoInterfaz.Otra;
    }

    public static List<DispositivoUsb> Interpretar(IEnumerable<EntradaPnp> entradas)
    {
        // The key is "VID:PID", and each tuple keeps the parsed parts so the second loop need not
        // match the regex again.
        var grupos = new Dictionary<string,
            List<(EntradaPnp Entrada, string Vid, string Pid, string? Serie, bool TieneMi)>>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var e in entradas)
        {
            var m = IdUsb.Match(e.PnpDeviceId);
            // Entries whose IDs do not fit the USB pattern are dropped without notice.
            if (!m.Success) continue;

            var vid = m.Groups["vid"].Value.ToUpperInvariant();
            var pid = m.Groups["pid"].Value.ToUpperInvariant();
            var tieneMi = m.Groups["mi"].Success;
            var insrumento = m.Groups["inst"].Value;

            // Número de serie nativo del USB iSerialNumber: el identificador de
            // instancia del nodo raíz del dispositivo. Las interfaces (&MI_xx) y
            // las instancias sintéticas (contienen &) no lo llevan.
            var serie = !tieneMi && !insrumento.Contains('&') ? insrumento : null;

            var clave = $"{vid}:{pid}";
            if (!grupos.TryGetValue(clave, out var lista))
                grupos[clave] = lista = [];
            lista.Add((e, vid, pid, serie, tieneMi));
        }

        var dispositivos = new List<DispositivoUsb>();
        foreach (var (_, items) in grupos)
        {
            var interfaces = items
                .Select(x => (x.Entrada, Tipo: Interfaz(x.Entrada)))
                .ToList();

            // Interfaz “dominante”: la que indica qué es el dispositivo.
            var dominante =
                interfaces.Any(i => i.Tipo == TipoInterfaz.Fastboot) ? TipoInterfaz.Fastboot :
                interfaces.Any(i => i.Tipo == TipoInterfaz.Adb) ? TipoInterfaz.Adb :
                interfaces.Any(i => i.Tipo == TipoInterfaz.Mtp) ? TipoInterfaz.Mtp :
                TipoInterfaz.Otra;

            // Every item in a group shares the same vid and pid, so the first item supplies them.
            var (_, vid0, pid0, _, _) = items[0];
            var enCatalogo = Fabricantes.TryGetValue(vid0, out var marca);
            // Drops groups such as hubs or keyboards that have an unknown vendor and no Fastboot,
            // ADB or MTP interface.
            if (!enCatalogo && dominante == TipoInterfaz.Otra) continue;

            // Prefers the parent node (no &MI_); if none exists, FirstOrDefault returns a default
            // tuple whose Entrada is null, so the first item is used.
            var valida = items.FirstOrDefault(x => !x.TieneMi).Entrada ?? items[0].Entrada;
            // Any entry with a nonzero ConfigManagerErrorCode marks the whole device as failing,
            // and Estado reports the first such code.
            var conError = items.Any(x => x.Entrada.CodigoError != 0);

            dispositivos.Add(new DispositivoUsb(
                Nombre: valida.Nombre ?? "Dispositivo USB",
                Fabricante: enCatalogo ? (marca!) : valida.Fabricante,
                Vid: vid0,
                Pid: pid0,
                Serial: items.Select(x => x.Serie).FirstOrDefault(s => s is not null),
                conError,
                Estado: conError
                    ? $"Error de driver (código {items.First(x => x.Entrada.CodigoError != 0).Entrada.CodigoError})"
                    : valida.Estado,
                Interfaz: dominante,
                InstanceId: valida.PnpDeviceId,
                Driver: string.Join(" · ",
                    items.Select(x => x.Entrada.Fabricante).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct())));
        }
        return dispositivos;
    }
}

/// <summary>
/// Detector de dispositivos USB de Windows: consulta Win32_PnPEntity y vigila
/// la conexión/desconexión con WMI.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DetectorUsbWindows : IDetectorUsb
{
    /// <summary>
    /// _vigilante being non-null marks monitoring as active; _espera is the debounce timer whose
    /// callback raises Cambio.
    /// </summary>
    private ManagementEventWatcher? _vigilante;
    private System.Threading.Timer? _espera;
    public event EventHandler? Cambio;

    /// <summary>
    /// Returns an empty list instead of throwing when WMI reports an error.
    /// </summary>
    public IReadOnlyList<DispositivoUsb> Listar()
    {
        try
        {
            using var buscador = new ManagementObjectSearcher(
                """SELECT PNPDeviceID, Name, Manufacturer, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\VID_%'""");
            var entradas = new List<EntradaPnp>();
            foreach (ManagementObject o in buscador.Get().Cast<ManagementObject>())
            {
                using (o)
                {
                    // Disposing each ManagementObject inside the loop releases its COM resources
                    // as soon as the record is built.
                    entradas.Add(new EntradaPnp(
                        PnpDeviceId: o["PNPDeviceID"] as string ?? string.Empty,
                        Nombre: o["Name"] as string,
                        Fabricante: o["Manufacturer"] as string,
                        Clase: o["PNPClass"] as string,
                        Estado: o["Status"] as string,
                        CodigoError: o["ConfigManagerErrorCode"] is uint c ? (int)c : 0));
                }
            }
            return InterpreteUsb.Interpretar(entradas);
        }
        catch (ManagementException) { return []; }
    }

    public void Iniciar()
    {
        // Calling this again while a watcher exists does nothing.
        if (_vigilante is not null) return;
        try
        {
            // Los eventos rápidos (EventType=2/3) llegan antes de que el
            // dispositivo esté enumerado: se agrupan con un margen y luego se
            // vuelve a consultar la lista real.
            _espera = new System.Threading.Timer(_ => Cambio?.Invoke(this, EventArgs.Empty),
                null, Timeout.Infinite, Timeout.Infinite);

            _vigilante = new ManagementEventWatcher(
                new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
            // Each event pushes the one-shot timer back to 800 ms, so a burst of events fires
            // Cambio only once, on a thread-pool thread.
            _vigilante.EventArrived += (_, _) => _espera?.Change(800, Timeout.Infinite);
            _vigilante.Start();
        }
        catch (ManagementException) { _vigilante = null; }
    }

    public void Detener()
    {
        // Stop can throw if the watcher never started or has already stopped; that failure is
        // ignored so that disposal still happens.
        try { _vigilante?.Stop(); } catch { /* ya parado */ }
        _vigilante?.Dispose();
        // Clearing the fields lets a later Iniciar create a new watcher and timer.
        _vigilante = null;
        _espera?.Dispose();
        _espera = null;
    }

    /// <summary>
    /// Disposal is the same as stopping.
    /// </summary>
    public void Dispose() => Detener();
}

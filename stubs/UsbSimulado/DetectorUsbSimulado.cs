// Stand-in (reemplazo) de DetectorUsbWindows, que lee el bus USB por WMI y solo corre en Windows:
// reporta la entrada USB del teléfono simulado de stubs/platform-tools (adb.exe y fastboot.exe),
// pasando sus entradas crudas por InterpreteUsb como hace el detector de WMI. Solo para correr y
// probar el diagnóstico en esta máquina; la app sigue usando DetectorUsbWindows.
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Usb;

namespace PelriVik.UsbSimulado;

public sealed class DetectorUsbSimulado : IDetectorUsb
{
    /// <summary>Serial del teléfono simulado; el mismo que dan adb.exe y fastboot.exe.</summary>
    public const string Serial = "PV1SIM0001";

    /// <summary>El teléfono simulado no se conecta ni se desconecta: nunca hay cambio que avisar.</summary>
    public event EventHandler? Cambio { add { } remove { } }

    public IReadOnlyList<DispositivoUsb> Listar()
    {
        // Como lo ve Windows: en modo ADB, el nodo raíz lleva el serial y la interfaz &MI_01 es la
        // de ADB; en modo fastboot (PELRIVIK_TELEFONO_MODO, como en los scripts) hay un solo nodo.
        if (Environment.GetEnvironmentVariable("PELRIVIK_TELEFONO_MODO") == "fastboot")
        {
            return InterpreteUsb.Interpretar(
            [
                new EntradaPnp($@"USB\VID_18D1&PID_4EE0\{Serial}", "Android Bootloader Interface", "Google, Inc.", "AndroidUsbDeviceClass", "OK", 0),
            ]);
        }

        return InterpreteUsb.Interpretar(
        [
            new EntradaPnp($@"USB\VID_18D1&PID_4EE7\{Serial}", "Simulado PV1", "Google", "WPD", "OK", 0),
            new EntradaPnp(@"USB\VID_18D1&PID_4EE7&MI_01\6&1A2B3C4D&0&0001", "Android Composite ADB Interface", "Google, Inc.", "AndroidUsbDeviceClass", "OK", 0),
        ]);
    }

    public void Iniciar() { }

    public void Detener() { }

    public void Dispose() { }
}

using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Procesos;
using PelriVik.Diagnostico.Seguridad;

namespace PelriVik.Diagnostico.Adb;

/// <summary>
/// Cliente de ADB (Android Debug Bridge) para un teléfono android conectado: serial, modelo y producto del dispositivo,
/// estado de autorización, propiedades y comandos de consola.
/// </summary>
public interface IClienteAdb
{
    /// <summary>True si tiene un ejecutable de ADB válido para trabajar.</summary>
    bool Disponible { get; }

    /// <summary>Lista los dispositivos ADB (adb devices -l).</summary>
    Task<IReadOnlyList<DispositivoAdb>> ListarAsync(CancellationToken ct = default);

    /// <summary>Lee las propiedades del dispositivo (adb getprop).</summary>
    Task<IReadOnlyDictionary<string, string>> GetpropAsync(string serial, CancellationToken ct = default);

    /// <summary>
    /// Ejecuta un comando en la consola del teléfono por ADB.
    /// </summary>
    Task<ResultadoProceso> ShellAsync(string serial, string comando, CancellationToken ct = default);

    /// <summary>Mide el tiempo de ida y vuelta de un comando mínimo contra el teléfono.</summary>
    Task<(bool ok, double ms, bool agotado, string? error)> PingAsync(string serial, TimeSpan limite, CancellationToken ct = default);

    /// <summary>Copia un archivo de la máquina al teléfono.</summary>
    Task<ResultadoProceso> PushAsync(string serial, string local, string remoto, CancellationToken ct = default);

    /// <summary>Trae un archivo del teléfono a la máquina.</summary>
    Task<ResultadoProceso> PullAsync(string serial, string remoto, string local, CancellationToken ct = default);
}

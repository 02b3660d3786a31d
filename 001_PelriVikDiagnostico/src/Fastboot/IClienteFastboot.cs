using PelriVik.Diagnostico.Modelos;

namespace PelriVik.Diagnostico.Fastboot;

/// <summary>Cliente de Fastboot: lee las variables del bootloader de un teléfono android que está en modo fastboot.</summary>
public interface IClienteFastboot
{
    /// <summary>
    /// Lists nothing usable when false.
    /// </summary>
    bool Disponible { get; }

    /// <summary>
    /// Lists phones in fastboot mode.
    /// </summary>
    Task<IReadOnlyList<DispositivoFastboot>> ListarAsync(CancellationToken ct = default);

    /// <summary>Lee las variables del bootloader del teléfono.</summary>
    Task<InfoFastboot> LeerVariablesAsync(string serial, CancellationToken ct = default);
}

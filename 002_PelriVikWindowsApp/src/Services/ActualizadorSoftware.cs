using System.Net.Http;
using System.Net.Http.Json;
using Velopack;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Tarjeta is the first member, so it is 0 and the default value.
/// </summary>
public enum ContenidoTarjeta { Tarjeta, SoloCodigo }

/// <summary>
/// NoInstalada is the first member, so an unset status reads as not installed.
/// </summary>
public enum EstadoActualizacion
{
    /// <summary>El programa no está instalado.</summary>
    NoInstalada,
    AlDia,
    /// <summary>Hay una versión nueva disponible.</summary>
    Disponible,
    SinConexion,
    /// <summary>El origen responde pero no hay versión publicada.</summary>
    SinPublicar,
}

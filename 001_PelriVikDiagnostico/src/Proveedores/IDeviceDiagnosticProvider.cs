using PelriVik.Diagnostico.Analisis;
using PelriVik.Diagnostico.Modelos;
using PelriVik.Diagnostico.Servicios;

namespace PelriVik.Diagnostico.Proveedores;

/// <summary>
/// Un modo de conexión (USB-C, teléfono por ADB, teléfono por Fastboot ...) sabe cómo se mide y cómo se analiza: este contrato
/// reúne lo uno y lo otro.
/// </summary>
public interface IDeviceDiagnosticProvider
{
    /// <summary>Identificador estable del proveedor.</summary>
    string Id { get; }

    /// <summary>Nombre visible del proveedor.</summary>
    string Nombre { get; }

    /// <summary>Descripción del proveedor.</summary>
    string Descripcion { get; }

    /// <summary>
    /// Ejecuta el diagnóstico del dispositivo y arma una SesionDiagnostico con todo lo leído.
    /// </summary>
    Task<SesionDiagnostico> EjecutarAsync(DispositivoConectado dispositivo, OpcionesDiagnostico opciones, IProgress<Progreso>? progreso, CancellationToken ct);

    /// <summary>
    /// Analiza una sesión ya leída y devuelve el resultado del diagnóstico.
    /// </summary>
    ResultadoDiagnostico Analizar(SesionDiagnostico sesion);
}

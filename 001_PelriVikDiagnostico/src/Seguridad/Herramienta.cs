namespace PelriVik.Diagnostico.Seguridad;

/// <summary>
/// Ejecutables de Android que el diagnóstico de teléfonos usa por software.
/// </summary>
public enum Herramienta
{
    /// <summary>
    /// The Android tools used.
    /// </summary>
    Adb,
    Fastboot,
}

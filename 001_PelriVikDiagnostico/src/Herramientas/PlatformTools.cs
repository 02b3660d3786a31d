namespace PelriVik.Diagnostico.Herramientas;

/// <summary>
/// Lo que la app encontró en el PC para trabajar con adb/fastboot (ruta completa
/// a cada ejecutable, nunca <c>adb</c> pelado).
/// </summary>
public sealed record PlatformTools(
    string? Adb,
    string? Fastboot,
    Version? VersionAdb,
    string? VersionFastboot,
    string? Origen,
    string? Problema)
{
    /// <summary>adb listo y sin problemas declarados.</summary>
    public bool AdbListo => Adb is not null && Problema is null;

    /// <summary>
    /// Unlike AdbListo, Problema is ignored here: the locator only ever sets it for adb failures.
    /// </summary>
    public bool FastbootListo => Fastboot is not null;
}

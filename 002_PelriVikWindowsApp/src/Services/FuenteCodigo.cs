namespace PelriVik.Windows.App.Services;

/// <summary>
/// Source of a code: PelriVik or Original, the first being the default value.
/// </summary>
public enum FuenteCodigo
{
    PelriVik,
    Original
}

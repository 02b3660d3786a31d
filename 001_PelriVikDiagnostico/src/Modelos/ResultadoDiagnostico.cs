namespace PelriVik.Diagnostico.Modelos;

/// <summary>
/// Diagnóstico automático de la sesión: un nivel general, un resumen y los hallazgos
/// que lo justifican.
/// </summary>
public sealed record ResultadoDiagnostico(
    NivelHallazgo NivelGeneral,
    string Resumen,
    IReadOnlyList<Hallazgo> Hallazgos);

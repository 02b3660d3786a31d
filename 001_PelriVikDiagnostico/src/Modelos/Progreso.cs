namespace PelriVik.Diagnostico.Modelos;

/// <summary>Reporte de avance de una operación larga (0..100 + mensaje).</summary>
public sealed record Progreso(double Porcentaje, string Mensaje);

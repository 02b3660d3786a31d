namespace PelriVik.Windows.App.ViewModels;

/// <summary>Una alerta concreta (una deuda exacta o un producto específico) para la lista expandible
/// (p. ej. "Debe $X" o "Le debes $X" como detalle).</summary>
public sealed record AlertaFila(string Titulo, string Detalle);

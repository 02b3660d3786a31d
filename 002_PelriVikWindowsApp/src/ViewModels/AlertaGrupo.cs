namespace PelriVik.Windows.App.ViewModels;

/// <summary>Un tipo de alerta agrupado (varios clientes/productos bajo un mismo motivo), con su lista expandible
/// de filas concretas (una deuda por cliente, o un producto por línea al surtir un pedido).
/// Titulo es el motivo (p. ej. "Cobrar en 3 días"), Subtitulo el resumen ("1 cliente · $1,200.00" o "3 productos
/// · 7 pzas por surtir"), Destino el enlace ("/fiado" o "/nota-venta/&lt;id&gt;"), Accion el texto del botón.</summary>
public sealed class AlertaGrupo
{
    public required string Titulo { get; init; }
    public required string Subtitulo { get; init; }
    public required string Glyph { get; init; }
    public required string Destino { get; init; }
    public required string Accion { get; init; }
    /// <summary>
    /// Defaults to false when the initializer omits it, so a group is critical only when it is set
    /// explicitly.
    /// </summary>
    public bool EsCritica { get; init; }
    /// <summary>
    /// Holds the detail rows of the expandable list; required means every group must be given a
    /// list, even an empty one.
    /// </summary>
    public required IReadOnlyList<AlertaFila> Filas { get; init; }
}

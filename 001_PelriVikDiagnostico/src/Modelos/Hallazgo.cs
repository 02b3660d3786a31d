/*
 * An immutable finding carries a level, a title, a detail and possible causes.
 */
namespace PelriVik.Diagnostico.Modelos;
public sealed record Hallazgo(
    NivelHallazgo Nivel,
    string Titulo,
    string Detalle,
    IReadOnlyList<string> PosiblesCausas)
{
    /// <summary>
    /// This shorthand leaves the causes empty.
    /// </summary>
    internal Hallazgo(NivelHallazgo nivel, string titulo, string detalle) : this(nivel, titulo, detalle, []) { }
}

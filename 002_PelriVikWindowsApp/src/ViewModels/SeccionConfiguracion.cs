/*
 * Immutable record of six strings; two instances are equal when all six match.
 */
namespace PelriVik.Windows.App.ViewModels
{
    public sealed record SeccionConfiguracion(string Clave, string Titulo, string Descripcion, string Glyph, string Color, string Color2);
}

/*
 * Defines an immutable record that pairs a table and key with an attempt count and error text,
 * compared by value.
 */
namespace PelriVik.Core.Offline;

public sealed record EntradaCola(string Tabla, string Clave, int Intentos, string Error);

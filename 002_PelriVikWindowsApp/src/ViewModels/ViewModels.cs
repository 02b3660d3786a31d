using System.Text.Json.Serialization;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Par valor/etiqueta.</summary>
public sealed record Opcion(string Valor, string Etiqueta);

/// <summary>Fila de la lista de última actividad.</summary>
public sealed record UltimaActividad(string Titulo, string Cliente, string Estado, string Fecha, string Tipo);

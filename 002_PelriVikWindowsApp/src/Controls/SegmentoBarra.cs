using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelriVik.Windows.App.Controls;

/// <summary>Una porción de la barra apilada.</summary>
/// <param name="Nombre">Etiqueta para el tooltip.</param>
/// <param name="Valor">No negativo.</param>
/// <param name="Color">Color de la porción.</param>
public sealed record SegmentoBarra(string Nombre, double Valor, Brush Color);

/*
 * Lists the tones a status badge can take, from Neutral to Purple.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PelriVik.Windows.App.Controls;

/// <summary>Tipos de estado para badges.</summary>
public enum TipoEstado
{
    Neutral,
    Primary,
    Info,
    Success,
    Warning,
    Error,
    Purple
}

using System.Windows;
using System.Windows.Controls;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Píldora de estado que otros módulos reutilizan. Misma lógica que
/// <see cref="StatusChip"/>, con su propio estilo.
/// </summary>
public class StatusBadge : StatusChip
{
    /// <summary>
    /// Reuses the Estado mapping from StatusChip but looks up a separate StatusBadge style.
    /// </summary>
    static StatusBadge()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StatusBadge),
            new FrameworkPropertyMetadata(typeof(StatusBadge)));
    }
}

using System.Globalization;
using PelriVik.Core.Models;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Representa un recordatorio (ver <see cref="Recordatorio"/>) para mostrar en la bandeja, con la fecha
/// del recordatorio ya convertida a la hora local (no en UTC) lista para comparar
/// contra "ahora" y mostrar la fecha.</summary>
public sealed class RecordatorioFila
{
    public RecordatorioFila(Recordatorio r, DateTime? fechaLocal)
    {
        Recordatorio = r;
        // Null means there is no date. The row then shows "Sin fecha" and never counts as overdue.
        Fecha = fechaLocal;
    }

    public Recordatorio Recordatorio { get; }
    public DateTime? Fecha { get; }

    public string Texto => Recordatorio.Texto;
    public bool Completado => Recordatorio.Completado;

    /// <summary>Vencido = tiene fecha, no está completado y la fecha ya pasó.</summary>
    public bool Vencido => !Completado && Fecha is { } f && f <= DateTime.Now;

    /// <summary>
    /// The comparison is &lt;=, so a reminder due exactly now already reads "Venció" and shows the
    /// full date with the year.
    /// </summary>
    public string CuandoTexto => Fecha is { } f
        ? (Vencido ? "Venció " : string.Empty) + f.ToString("ddd d MMM yyyy, HH:mm", Mx)
        : "Sin fecha";

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
}

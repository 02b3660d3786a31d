using System.Globalization;
using PelriVik.Core.Models;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Representa una actividad (ver <see cref="Actividad"/>) para mostrar en la bandeja,
/// con la fecha ya convertida a la hora local, lista para formatear.</summary>
public sealed class ActividadFila
{
    public ActividadFila(Actividad a, DateTime fechaLocal)
    {
        Descripcion = a.Descripcion;
        Fecha = fechaLocal;
    }

    public string Descripcion { get; }
    public DateTime Fecha { get; }

    /// <summary>
    /// Compared against the local date, so the constructor needs a time already converted to local.
    /// </summary>
    public bool EsDeHoy => Fecha.Date == DateTime.Today;

    /// <summary>Hoy "09:42", ayer "Ayer 09:42", días anteriores "3 may 09:42" — no muestra la fecha
    /// completa, para que la lista se lea rápido.</summary>
    public string Cuando
    {
        get
        {
            if (EsDeHoy)
                return Fecha.ToString("HH:mm", Mx);
            // Checked only after the today case, so a time from today never gets the "Ayer"
            // prefix.
            if (Fecha.Date == DateTime.Today.AddDays(-1))
                return "Ayer " + Fecha.ToString("HH:mm", Mx);
            // Older dates, and any future ones, fall through to here and never show the year.
            return Fecha.ToString("d MMM HH:mm", Mx);
        }
    }

    /// <summary>
    /// The es-MX culture supplies the Spanish month abbreviations.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
}

using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;

namespace PelriVik.Windows.App.ViewModels;

public sealed record CategoriaResumen(string Nombre, string Valor, string Porcentaje, double Proporcion, Brush Color);

/// <summary>Una fila del listado de hallazgos de la pestaña Reporte.</summary>
public sealed record FilaHallazgo(string Nivel, string NivelTexto, string Titulo, string Detalle, string Causas)
{
    /// <summary>
    /// True only when Causas is non-empty; a null Causas would throw here.
    /// </summary>
    public bool TieneCausas => Causas.Length > 0;
}

public sealed record EtiquetaNivel(string Nivel, string NivelTexto);

/// <summary>Una fila del listado de drivers.</summary>
public sealed record FilaDriver(
    string Nombre,
    string Ids,
    string Interfaz,
    string Driver,
    string Estado,
    bool ConProblema);

/// <summary>Una orden del taller, lista para abrirse.</summary>
public sealed record OpcionOrden(Dispositivo Orden, Cliente? Cliente)
{
    /// <summary>
    /// Trim only affects the device part: when Marca and Modelo are both empty the trailing
    /// separator spaces are removed, leaving e.g. "123 ·". The customer suffix is appended after
    /// trimming and only when Cliente is not null.
    /// </summary>
    public string Etiqueta => $"{Orden.NumeroOrden} · {Orden.Marca} {Orden.Modelo}".Trim()
        + (Cliente is null ? string.Empty : $" · {Cliente.Nombre}");

    /// <summary>
    /// ToString returns the label so controls that display the item as plain text show it.
    /// </summary>
    public override string ToString() => Etiqueta;
}

/// <summary>Un diagnóstico guardado de una orden, listo para mostrarse.</summary>
public sealed record FilaHistorial(
    DiagnosticoDispositivo Diagnostico,
    string Fecha,
    string Nivel,
    string NivelTexto,
    string Resumen,
    string Tecnico);

/*
 * Builds the audit export form on top of Dialogos.Abrir and turns what was chosen into an
 * OpcionesExportarAuditoria record, or null on cancel. The screen's current user, module and
 * action filters seed the initial selections. ResumenFiltros does the reverse for the PDF header,
 * looking codes up in the same option lists to show their labels.
 */
using System.Windows;
using System.Windows.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Services;

/// <summary>Lo que se eligió para exportar la auditoría. <see cref="Acciones"/> vacía = todas.</summary>
public sealed record OpcionesExportarAuditoria(
    DateTime Desde, DateTime Hasta, bool Pdf, IReadOnlyList<string> Acciones,
    string Modulo, string UsuarioId, bool IncluirCambios);

/// <summary>
/// Diálogo de exportación de la auditoría: rango de fechas, usuario, módulo, acciones, formato
/// (PDF o CSV) y, en PDF, si se incluye el detalle de los cambios. Parte de los filtros de la pantalla.
/// </summary>
public static class ExportarAuditoriaDialogo
{
    /// <summary>Devuelve las opciones elegidas, o null si se cancela.</summary>
    public static OpcionesExportarAuditoria? Mostrar(DateTime desde, DateTime hasta,
        IReadOnlyList<Opcion> usuarios, IReadOnlyList<Opcion> modulos, IReadOnlyList<Opcion> acciones,
        string usuarioId, string modulo, string accion)
    {
        // Only the calendar day is kept, so the returned Desde and Hasta are midnight dates.
        var fechaDesde = new DatePicker { SelectedDate = desde.Date };
        var fechaHasta = new DatePicker { SelectedDate = hasta.Date };
        // The combo selects by Valor; an id with no matching Opcion leaves nothing selected, which
        // comes back as an empty string.
        var usuario = Combo(usuarios, usuarioId);
        var moduloCombo = Combo(modulos, modulo);

        // Each checkbox keeps its action code in Tag so it can be read back after the dialog
        // closes. Only the screen's current action starts checked; if none matches, all start
        // unchecked, meaning every action.
        var casillas = new StackPanel();
        foreach (var a in acciones)
            casillas.Children.Add(new CheckBox { Content = a.Etiqueta, Tag = a.Valor, IsChecked = a.Valor == accion, Margin = new Thickness(0, 2, 0, 2) });

        var pdf = new RadioButton { Content = "PDF", GroupName = "FormatoAuditoria", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        var csv = new RadioButton { Content = "CSV (Excel)", GroupName = "FormatoAuditoria" };
        var formato = new StackPanel { Orientation = Orientation.Horizontal };
        formato.Children.Add(pdf);
        formato.Children.Add(csv);
        // The changes detail applies only to PDF: picking CSV disables the box but leaves it
        // checked, so the return value also checks the PDF button.
        var cambios = new CheckBox { Content = "Incluir el detalle de los cambios (antes → después)", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        pdf.Checked += (_, _) => cambios.IsEnabled = true;
        csv.Checked += (_, _) => cambios.IsEnabled = false;

        // Accept is blocked until both dates exist and Desde is not after Hasta; equal dates pass
        // as a one-day range. This is what makes the non-null reads of SelectedDate below hold.
        if (!Dialogos.Abrir("Exportar auditoría", "Elige qué eventos van en el reporte.", "Exportar",
                () => fechaDesde.SelectedDate is { } d && fechaHasta.SelectedDate is { } h && d <= h
                    ? null : "Elige un rango de fechas válido (Desde no puede ser después de Hasta).",
                Dialogos.Etiqueta("Desde"), fechaDesde, Dialogos.Etiqueta("Hasta"), fechaHasta,
                Dialogos.Etiqueta("Usuario"), usuario, Dialogos.Etiqueta("Módulo"), moduloCombo,
                Dialogos.Etiqueta("Acciones (ninguna marcada = todas)"), casillas,
                Dialogos.Etiqueta("Formato"), formato, cambios))
            return null;

        // Only the checked boxes count; their Tag values are the action codes.
        var elegidas = casillas.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        return new OpcionesExportarAuditoria(
            fechaDesde.SelectedDate!.Value, fechaHasta.SelectedDate!.Value, pdf.IsChecked == true, elegidas,
            moduloCombo.SelectedValue as string ?? string.Empty, usuario.SelectedValue as string ?? string.Empty,
            pdf.IsChecked == true && cambios.IsChecked == true);
    }

    /// <summary>Una línea con los filtros del reporte, para el encabezado del PDF.</summary>
    public static string ResumenFiltros(OpcionesExportarAuditoria opciones, IReadOnlyList<Opcion> usuarios, IReadOnlyList<Opcion> acciones)
    {
        // An id missing from the list is shown as the raw id rather than being dropped.
        var usuario = string.IsNullOrEmpty(opciones.UsuarioId)
            ? "Todos los usuarios"
            : "Usuario: " + (usuarios.FirstOrDefault(u => u.Valor == opciones.UsuarioId)?.Etiqueta ?? opciones.UsuarioId);
        var modulo = string.IsNullOrEmpty(opciones.Modulo) ? "Todos los módulos" : "Módulo: " + opciones.Modulo;
        // Each code is replaced by its label when found, so a one-code list reads "Acciones: "
        // followed by that label.
        var accionesTexto = opciones.Acciones.Count == 0
            ? "Todas las acciones"
            : "Acciones: " + string.Join(", ", opciones.Acciones.Select(a => acciones.FirstOrDefault(o => o.Valor == a)?.Etiqueta ?? a));
        return $"{usuario} · {modulo} · {accionesTexto}";
    }

    /// <summary>
    /// SelectedValue is matched against each Opcion's Valor through SelectedValuePath;
    /// DisplayMemberPath shows Etiqueta.
    /// </summary>
    private static ComboBox Combo(IReadOnlyList<Opcion> opciones, string valor) => new()
    {
        ItemsSource = opciones,
        DisplayMemberPath = nameof(Opcion.Etiqueta),
        SelectedValuePath = nameof(Opcion.Valor),
        SelectedValue = valor,
    };
}

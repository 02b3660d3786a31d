/*
 * Wraps ServicioRespaldo with the file dialogs and message boxes around a backup. Export asks for
 * a path, has the service build the file, saves it there and reports the item count of each
 * module. Import reads the chosen file, keeps only the requested modules it contains, asks whether
 * to merge or duplicate, runs the service and summarizes new, skipped and failed items. Servicio
 * must be set first; while it is null both operations return without showing anything.
 */
using System.Windows;
using Microsoft.Win32;
using PelriVik.Core.Respaldo;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// La parte de pantalla del respaldo: elegir dónde guardar o qué archivo importar, preguntar qué
/// hacer con lo que ya existe y avisar el resultado. El trabajo lo hace <see cref="ServicioRespaldo"/>.
/// </summary>
public static class RespaldoUi
{
    /// <summary>Lo fija la app al arrancar.</summary>
    public static ServicioRespaldo? Servicio { get; set; }

    private const string Titulo = "Respaldo";
    /// <summary>
    /// The open and save dialogs show only files with the backup extension.
    /// </summary>
    private static readonly string Filtro = $"Respaldo de PelriVik (*{ArchivoRespaldo.Extension})|*{ArchivoRespaldo.Extension}";

    /// <summary>
    /// Single-module shortcut for the collection overload.
    /// </summary>
    public static Task ExportarAsync(ModuloRespaldo modulo, string nombre) => ExportarAsync([modulo], nombre);

    /// <summary>Pide dónde guardar y guarda los módulos en un archivo .pelrivik con ese nombre de base.</summary>
    public static async Task ExportarAsync(IReadOnlyCollection<ModuloRespaldo> modulos, string nombre)
    {
        if (Servicio is null) return;
        var dialogo = new SaveFileDialog
        {
            Title = "Guardar respaldo",
            FileName = $"{nombre}_{DateTime.Now:yyyy-MM-dd}{ArchivoRespaldo.Extension}",
            Filter = Filtro,
            DefaultExt = ArchivoRespaldo.Extension,
            AddExtension = true,
        };
        // Cancelling the save dialog ends the export before the service is called.
        if (dialogo.ShowDialog() != true) return;
        try
        {
            // The service builds the file in memory; it is written only after, to the path the
            // user chose. Warnings from the service switch the final notice to the Warning icon.
            var (archivo, avisos) = await Servicio.ExportarAsync(modulos);
            archivo.Guardar(dialogo.FileName);
            var resumen = string.Join("\n", archivo.Modulos.Select(m => $"• {ArchivoRespaldo.Nombre(m)}: {archivo.Cantidad(m)}"));
            Avisar($"Respaldo guardado en:\n{dialogo.FileName}\n\n{resumen}" +
                   (avisos.Count > 0 ? "\n\nAvisos:\n" + string.Join("\n", avisos) : string.Empty),
                   avisos.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure while building or saving is shown to the user instead of being thrown.
            Avisar("No se pudo crear el respaldo: " + Errores.Amigable(ex), MessageBoxImage.Error);
        }
    }

    public static Task<bool> ImportarAsync(ModuloRespaldo modulo) => ImportarAsync([modulo]);

    /// <summary>
    /// Pide el archivo e importa de él los módulos pedidos que traiga. <paramref name="completo"/>:
    /// es la restauración de todo el respaldo (Configuración), no la importación de un módulo.
    /// Devuelve true si se importó algo, para que la pantalla recargue.
    /// </summary>
    public static async Task<bool> ImportarAsync(IReadOnlyCollection<ModuloRespaldo> modulos, bool completo = false)
    {
        if (Servicio is null) return false;
        var dialogo = new OpenFileDialog
        {
            Title = completo ? "Restaurar respaldo" : "Importar respaldo",
            Filter = Filtro,
            DefaultExt = ArchivoRespaldo.Extension,
        };
        if (dialogo.ShowDialog() != true) return false;

        ArchivoRespaldo archivo;
        // An InvalidDataException message is shown as is; any other read error gets a prefix and
        // Errores.Amigable.
        try { archivo = ArchivoRespaldo.Leer(dialogo.FileName); }
        catch (Exception ex)
        {
            Avisar(ex is InvalidDataException ? ex.Message : "No se pudo leer el archivo: " + Errores.Amigable(ex), MessageBoxImage.Error);
            return false;
        }

        // Keeps the requested order and drops modules the file lacks.
        var importar = modulos.Where(archivo.Modulos.Contains).ToList();
        if (importar.Count == 0)
        {
            // Names what was asked for and, when the file has any modules, what it does contain.
            Avisar("El archivo no trae " + string.Join(", ", modulos.Select(ArchivoRespaldo.Nombre)) + "." +
                   (archivo.Modulos.Count > 0 ? " Trae: " + string.Join(", ", archivo.Modulos.Select(ArchivoRespaldo.Nombre)) + "." : string.Empty),
                   MessageBoxImage.Warning);
            return false;
        }

        // Yes maps to Fusionar, No to Duplicar; Cancel stops before anything is written.
        var respuesta = MessageBox.Show(
            $"Se {(completo ? "restaurará" : "importará")}: {string.Join(", ", importar.Select(m => $"{ArchivoRespaldo.Nombre(m)} ({archivo.Cantidad(m)})"))}" +
            (string.IsNullOrWhiteSpace(archivo.Negocio) ? "" : $"\nDel negocio: {archivo.Negocio}") +
            "\n\n¿Qué hacer con lo que ya existe aquí?\n\nSí: se deja como está y sólo se agrega lo nuevo.\nNo: se agrega todo, aunque ya exista uno igual.",
            Titulo, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (respuesta == MessageBoxResult.Cancel) return false;
        var modo = respuesta == MessageBoxResult.Yes ? ModoImportacion.Fusionar : ModoImportacion.Duplicar;

        try
        {
            var resultados = await Servicio.ImportarAsync(archivo, importar, modo);
            // The total error count across all modules decides the icon of the final notice.
            var errores = resultados.Sum(r => r.Errores.Count);
            // One bullet per module, with at most five of its errors indented below it.
            var resumen = string.Join("\n", resultados.Select(r =>
                $"• {ArchivoRespaldo.Nombre(r.Modulo)}: {r.Nuevos} nuevos, {r.Omitidos} ya existían" +
                (r.StockSumado > 0 ? $", stock sumado a {r.StockSumado}" : "") +
                (r.Errores.Count > 0 ? "\n    " + string.Join("\n    ", r.Errores.Take(5)) : "")));
            Avisar("Importación terminada.\n\n" + resumen, errores > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // Returns true once the service finishes, even with errors, so the screen reloads.
            return true;
        }
        catch (Exception ex)
        {
            // On failure the result is false and the screen does not reload.
            Avisar("No se pudo importar el respaldo: " + Errores.Amigable(ex), MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Every notice shares the Respaldo title and a single OK button.
    /// </summary>
    private static void Avisar(string texto, MessageBoxImage icono) =>
        MessageBox.Show(texto, Titulo, MessageBoxButton.OK, icono);
}

using System.Collections.Specialized;
using System.IO;
using System.Windows;

namespace PelriVik.Windows.App.Services;

public static class Compartir
{
    /// <summary>
    /// UseShellExecute lets Windows pick the handler, so the same call opens a local file in its
    /// default program or a link in the default browser.
    /// </summary>
    public static void Abrir(string rutaOUrl) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(rutaOUrl) { UseShellExecute = true });

    /// <summary>
    /// The path is quoted so a folder or file name with spaces still reaches the /select switch as
    /// a single argument.
    /// </summary>
    public static void MostrarEnCarpeta(string ruta) => System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{ruta}\"");

    public static void CopiarArchivo(string ruta) => System.Windows.Clipboard.SetFileDropList(new StringCollection { ruta });
    public static void CopiarTexto(string texto) => System.Windows.Clipboard.SetText(texto);

    /// <summary>
    /// Convierte el teléfono a un número internacional por si las dudas. Un número
    /// mexicano capturado sin "52"/"+52" —el caso más común— se asume de México y
    /// recibe el código 52; así no se manda trabajo a otro país por un descuido.
    /// Un número que ya trae "+", o que no tiene 10 dígitos, pasa tal cual, solo
    /// con sus dígitos. Mejor un "+52" equivocado a mano que un 52 puesto de más a la
    /// fuerza sobre un número ya internacional.
    /// </summary>
    public static string TelefonoParaWhatsApp(string telefono)
    {
        // Only the digits are kept, so spaces, dashes, parentheses and a leading "+" all drop out;
        // "(55) 1234-5678" becomes "5512345678".
        var digitos = new string(telefono.Where(char.IsDigit).ToArray());
        if (digitos.Length == 0) return string.Empty;
        // A number written with "+" is taken as already international and sent as bare digits with
        // no country code added.
        if (telefono.TrimStart().StartsWith('+')) return digitos;
        // Only a 10-digit number gets "52" in front: "5512345678" becomes "525512345678", while an
        // 11- or 12-digit number passes through unchanged.
        return digitos.Length == 10 ? "52" + digitos : digitos;
    }

    /// <summary>
    /// Abre WhatsApp con el mensaje ya escrito y el chat del cliente listo.
    /// Si el teléfono no trae código de país, lo asume mexicano (52): es lo
    /// habitual en este negocio y evita un chat vacío o un mensaje a otro número.
    /// </summary>
    public static void WhatsApp(string telefono, string mensaje)
    {
        var numero = TelefonoParaWhatsApp(telefono);
        // An empty number still opens wa.me with the text filled in and no chat chosen; the
        // message is escaped so accents, spaces and "&" survive inside the query string.
        Abrir($"https://wa.me/{numero}?text={Uri.EscapeDataString(mensaje)}");
    }

    /// <summary>Guarda una copia en la ruta que elija el cliente. Devuelve la ruta elegida o null.</summary>
    public static string? GuardarComo(string rutaOrigen, Window? owner)
    {
        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileName(rutaOrigen),
            Filter = Path.GetExtension(rutaOrigen).Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? "Imagen PNG|*.png" : "Documento PDF|*.pdf"
        };
        // A closed or cancelled dialog returns false or null, and both count as no choice.
        if (dialogo.ShowDialog(owner) is not true) return null;
        // overwrite lets the user replace an existing file after the dialog has already asked them
        // to confirm.
        File.Copy(rutaOrigen, dialogo.FileName, overwrite: true);
        return dialogo.FileName;
    }
}

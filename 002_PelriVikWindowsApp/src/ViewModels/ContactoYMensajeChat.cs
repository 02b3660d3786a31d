using CommunityToolkit.Mvvm.ComponentModel;
using ColorIcon = System.Windows.Media.ImageSource;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Un correo de la lista de contactos: lo imprescindible para pintarlo y ordenarlo.</summary>
public sealed partial class ContactoChat : ObservableObject
{
    public required string Correo { get; init; }
    public required string Nombre { get; init; }
    public required string Rol { get; init; }
    public string? FotoUrl { get; init; }

    /// <summary>Foto de Google ya bajada; quien carga la cuenta la rellena, si tiene.</summary>
    [ObservableProperty] private ColorIcon? _foto;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Vista))]
    private string _ultimoTexto = string.Empty;
    [ObservableProperty] private DateTime? _ultimaFecha;

    // Cuántos de sus mensajes están sin abrir: lo que enciende la insignia de la fila.
    [ObservableProperty] private int _noLeidos;

    /// <summary>
    /// Only the first two words count. For example, "Ana María López" gives "AM". Extra spaces are
    /// ignored because empty entries are removed. A blank name gives an empty string.
    /// </summary>
    public string Iniciales => string.Concat(Nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                    .Take(2)
                                                    .Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>Se pinta en una sola línea; los saltos se cambian por espacios antes.</summary>
    public string Vista => UltimoTexto.Length > 0 ? UltimoTexto.ReplaceLineEndings(" ") : Rol;

    /// <summary>
    /// Today's messages show only the time. Older ones show the date, always formatted with the
    /// same culture, Mx.
    /// </summary>
    public string UltimaHora => UltimaFecha is { } f
        ? f.Date == DateTime.Today ? f.ToString("t", ChatViewModel.Mx)
                                   : f.ToString("dd/MM/yy", ChatViewModel.Mx)
        : string.Empty;

    /// <summary>
    /// UltimaHora is computed, so it has to announce its own change whenever the date changes.
    /// </summary>
    partial void OnUltimaFechaChanged(DateTime? value) => OnPropertyChanged(nameof(UltimaHora));
}

public sealed partial class MensajeChat : ObservableObject
{
    public required long Id { get; init; }
    public required string Texto { get; init; }
    public required bool EsMio { get; init; }
    public required DateTime Fecha { get; init; }

    // El texto de un mensaje que no es tuyo y ya has abierto deja de destacar. Mientras siga sin
    // leer lleva la letra un poco más marcada, para distinguirlo de un vistazo del resto.
    [ObservableProperty] private bool _leido;

    // Lo rellena cada carga del diálogo según toque o no, pero nunca cambia con el tiempo: una
    // propiedad calculada (Hoy/Ayer...) miraría la fecha de hoy cada vez que se pinta y el separador
    // se movería solo al pasar la medianoche. Aquí el valor es el bueno mientras el diálogo esté abierto.
    public bool MostrarDia { get; set; }

    public string Hora => Fecha.ToString("t", ChatViewModel.Mx);
    /// <summary>
    /// This is evaluated against today's date every time it is read, so "Hoy" and "Ayer" depend on
    /// when it is painted. Any other day is shown as the weekday and date with each word
    /// capitalised.
    /// </summary>
    public string Dia => Fecha.Date == DateTime.Today ? "Hoy"
                       : Fecha.Date == DateTime.Today.AddDays(-1) ? "Ayer"
                       : ChatViewModel.Mx.TextInfo.ToTitleCase(Fecha.ToString("dddd d 'de' MMMM", ChatViewModel.Mx));
}

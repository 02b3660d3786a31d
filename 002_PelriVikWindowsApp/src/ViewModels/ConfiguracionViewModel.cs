/*
 * Backs the settings screen: a grid of section tiles, one form per section, and each section saved
 * by its own command through the company and user repositories. CargarAsync is the entry point; it
 * reads the current user's role to set PuedeEditar, EsAdmin and EsPropietario, then copies the
 * stored company config into bound text and bool properties and loads the logo and the social
 * network list. The save commands go the other way: they validate the text fields, send named
 * parameters or small config objects to the repository, and report the result through ErrorMessage
 * and MensajeOk. Static and instance events let the rest of the app react to name, logo, photo,
 * session, update and license requests without reloading. The points section also drives a card
 * generator that reserves folio numbers on the server and writes a ZIP on a background thread.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;
using PelriVik.LC.Servidor;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;
// Pantalla de configuración. Cada sección se guarda con su botón; el evento EmpresaCambiada
// avisa al resto del programa de los cambios en el nombre y el logo.
public sealed partial class ConfiguracionViewModel : ObservableObject
{
    /// <summary>
    /// _empresa serves company config, logo, points, card folios and social networks; _usuarios
    /// serves the current user, role permissions and the profile photo.
    /// </summary>
    private readonly EmpresaRepository _empresa;
    private readonly UsuarioRepository _usuarios;
    private readonly AuthService _auth;
    /// <summary>
    /// Holds the config read by the last successful CargarAsync and stays null until then;
    /// afterward it is only read for the logo path when the card generator opens.
    /// </summary>
    private EmpresaConfig? _config;

    /// <summary>Pídele a la ventana principal que cierre la sesión.</summary>
    public event EventHandler? CerrarSesionSolicitado;
    /// <summary>Pídele a la ventana principal que busque actualizaciones.</summary>
    public event EventHandler? BuscarActualizacionesSolicitado;

    /// <summary>
    /// An empty key means the tile grid is shown; any other value is a key from Secciones. A change
    /// also refreshes EnMosaico and SeccionInfo, which are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EnMosaico), nameof(SeccionInfo))]
    private string _seccionActual = "";

    /// <summary>Sin sección elegida se muestra el mosaico de secciones.</summary>
    public bool EnMosaico => string.IsNullOrEmpty(SeccionActual);

    /// <summary>Sección con la que se debe abrir.</summary>
    public string? SeccionAlAbrir { get; set; }

    /// <summary>
    /// Looks up the metadata of the open section; the empty key of the grid matches no entry, so it
    /// is null there.
    /// </summary>
    public SeccionConfiguracion? SeccionInfo =>
        Secciones.FirstOrDefault(s => s.Clave == SeccionActual);

    [RelayCommand]
    private void VolverAlMosaico() => SeccionActual = "";

    /// <summary>
    /// Empty or null keys are ignored, so this command can only open a section; going back to the
    /// grid is left to VolverAlMosaico.
    /// </summary>
    [RelayCommand]
    private void IrASeccion(string clave)
    {
        if (!string.IsNullOrEmpty(clave)) SeccionActual = clave;
    }

    /// <summary>
    /// Only raises LicenciaSolicitada; the subscriber decides what to show.
    /// </summary>
    [RelayCommand]
    private void VerLicencia() => LicenciaSolicitada?.Invoke(this, EventArgs.Empty);

    /// <summary>El respaldo completo sólo incluye los módulos que tu usuario puede ver.</summary>
    private static bool PuedeVer(ModuloRespaldo m) => m switch
    {
        ModuloRespaldo.Dispositivos => Sesion.VerOrdenes,
        ModuloRespaldo.Clientes => Sesion.VerClientes,
        ModuloRespaldo.Proveedores or ModuloRespaldo.Compras => Sesion.VerCompras,
        _ => Sesion.VerInventario,
    };

    [RelayCommand]
    private Task CrearRespaldoCompleto()
    {
        // PuedeVer maps Dispositivos to the orders permission, Clientes to clients, Proveedores
        // and Compras to purchases, and every other module to inventory; only modules whose Sesion
        // flag is set go into the export.
        var puedeVer = ArchivoRespaldo.Todos.Where(PuedeVer).ToList();
        // With no visible module nothing is exported and a four-second error toast appears
        // instead; a completed task is still returned so the command ends normally.
        if (puedeVer.Count == 0)
        {
            Toast.Mostrar("Tu usuario no puede ver ninguno de los módulos del respaldo.",
                          TipoToast.Error, segundos: 4);
            return Task.CompletedTask;
        }
        // The filtered module list and the base name Respaldo_completo are handed to RespaldoUi
        // for the export itself.
        return RespaldoUi.ExportarAsync(puedeVer, "Respaldo_completo");
    }

    [RelayCommand]
    private async Task RestaurarRespaldo()
    {
        // Import is offered for every module, not only the visible ones; the success toast appears
        // only when ImportarAsync returns true, and nothing is shown when it returns false.
        if (await RespaldoUi.ImportarAsync(ArchivoRespaldo.Todos, true))
            Toast.Mostrar("Respaldo importado. Abre cada módulo para ver los datos.",
                          TipoToast.Success, segundos: 4);
    }

    /// <summary>
    /// Each entry is key, title, description, icon glyph and two colors; the key is what IrASeccion
    /// stores in SeccionActual and what the GuardarAsync dispatcher switches on, where Apariencia,
    /// Seguridad, Respaldo and Cuenta have no case.
    /// </summary>
    public IReadOnlyList<SeccionConfiguracion> Secciones { get; } =
    [
        new("Empresa", "Empresa", "Nombre, logo y datos fiscales", "\uE825", "#3B82F6", "#1D4ED8"),
        new("Regional", "Región y moneda", "País y moneda de los precios", "\uE909", "#06B6D4", "#0E7490"),
        new("Impuesto", "Impuestos", "IVA u otro impuesto en ventas", "\uE8EF", "#22C55E", "#15803D"),
        new("Ticket", "Tickets y documentos", "Ancho, textos y garantía", "\uE749", "#F97316", "#C2410C"),
        new("Puntos", "Puntos y tarjetas", "Programa de puntos y tarjetas de cliente", "\uE735", "#FACC15", "#CA8A04"),
        new("Redes", "Redes sociales", "QR de tus redes en la nota", "\uE72D", "#EC4899", "#BE185D"),
        new("Inventario", "Inventario", "Prefijo interno y stock bajo", "\uE7B8", "#F59E0B", "#B45309"),
        new("Apariencia", "Apariencia", "Tema claro u oscuro", "\uE790", "#A855F7", "#7E22CE"),
        new("Seguridad", "Seguridad", "Contraseña de administrador", "\uEA18", "#EF4444", "#B91C1C"),
        new("Respaldo", "Respaldo", "Exportar e importar tus datos", "\uE753", "#0EA5E9", "#0369A1"),
        new("Cuenta", "Cuenta y sesión", "Tu usuario y cerrar sesión", "\uE77B", "#6366F1", "#4338CA"),
    ];

    /// <summary>
    /// Display names of all backup modules, built once when the object is created and not filtered
    /// by the user's permissions.
    /// </summary>
    public IReadOnlyList<string> ModulosRespaldo { get; } =
        ArchivoRespaldo.Todos.Select(ArchivoRespaldo.Nombre).ToList();

    /// <summary>
    /// IsBusy is the shared busy flag; CargarAsync and EjecutarRedesAsync return early while it is
    /// set, other commands only set and clear it. ErrorMessage and MensajeOk report the outcome of
    /// the last action.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _mensajeOk;
    /// <summary>
    /// Set in CargarAsync; SoloLectura is its negation for bindings. It stays false until loading
    /// gets past the permission lookup, so the section saves refuse to run before that.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SoloLectura))]
    private bool _puedeEditar;
    /// <summary>
    /// Comes from Permisos.EsAccesoTotal on the role and alone gates the admin password change.
    /// </summary>
    [ObservableProperty] private bool _esAdmin;

    // ---- 1. Empresa ----
    [ObservableProperty] private string _nombre = string.Empty;
    [ObservableProperty] private string _razonSocial = string.Empty;
    [ObservableProperty] private string _rfc = string.Empty;
    [ObservableProperty] private string _direccion = string.Empty;
    [ObservableProperty] private string _telefonoEmpresa = string.Empty;
    [ObservableProperty] private string _correoEmpresa = string.Empty;
    /// <summary>
    /// Preview image for the Empresa section; TieneLogo follows it and QuitarLogoAsync does nothing
    /// while it is null.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TieneLogo))] private System.Windows.Media.ImageSource? _logo;

    public bool SoloLectura => !PuedeEditar;
    /// <summary>
    /// Read from Actualizador each time it is bound; nothing here changes it.
    /// </summary>
    public string Version => Actualizador.VersionActual;
    public bool TieneLogo => Logo is not null;

    /// <summary>
    /// Static, so listeners receive changes made from any instance. The arguments are name, logo
    /// bytes and a flag: the name save passes (name, null, false), while logo upload and removal
    /// pass a null name with true, carrying PNG bytes or null.
    /// </summary>
    public static event Action<string, byte[]?, bool>? EmpresaCambiada;
    /// <summary>
    /// Also static; carries the ready preview image after an upload, or null after a removal.
    /// </summary>
    public static event Action<System.Windows.Media.ImageSource?>? FotoPerfilCambiada;
    public event EventHandler? LicenciaSolicitada;

    /// <summary>
    /// First letter of the trimmed name in upper case, e.g. "  taller" gives "T"; a blank name
    /// gives "F". It is computed, so OnNombreChanged raises its change notice.
    /// </summary>
    public string InicialEmpresa =>
        string.IsNullOrWhiteSpace(Nombre) ? "F" : Nombre.Trim()[..1].ToUpperInvariant();

    partial void OnNombreChanged(string value) => OnPropertyChanged(nameof(InicialEmpresa));

    // ---- 2. Región y moneda ----
    public static IReadOnlyList<string> Paises { get; } =
    [
        "México", "Estados Unidos", "España", "Colombia", "Argentina", "Chile", "Perú",
        "Venezuela", "Ecuador", "Brasil", "Guatemala", "Honduras", "El Salvador",
        "Nicaragua", "Costa Rica", "Panamá", "Bolivia", "Paraguay", "Uruguay", "Cuba",
        "República Dominicana", "Puerto Rico", "Portugal", "Otro",
    ];
    /// <summary>
    /// Each Opcion pairs the stored currency code with its label; Moneda defaults to MXN here and
    /// again in Aplicar when the stored value is blank.
    /// </summary>
    public static IReadOnlyList<Opcion> Monedas { get; } =
    [
        new("MXN", "MXN — Peso mexicano"), new("USD", "USD — Dólar americano"), new("EUR", "EUR — Euro"),
    ];
    [ObservableProperty] private string _pais = string.Empty;
    [ObservableProperty] private string _moneda = "MXN";

    // ---- 3. Impuesto ----
    [ObservableProperty] private bool _aplicarImpuesto;
    /// <summary>
    /// The percentage is kept as text so the field holds whatever is typed; it is only parsed when
    /// the tax section is saved.
    /// </summary>
    [ObservableProperty] private string _impuestoNombre = string.Empty;
    [ObservableProperty] private string _impuestoPorcentaje = string.Empty;
    [ObservableProperty] private bool _preciosIncluyenImpuesto;

    // ---- 4. Ticket ----
    public static IReadOnlyList<string> AnchosTicket { get; } = ["58mm", "80mm"];
    /// <summary>
    /// Defaults to 80mm and is replaced by the stored width unless that is blank; AnchosTicket
    /// lists the two widths offered.
    /// </summary>
    [ObservableProperty] private string _ticketAncho = "80mm";
    [ObservableProperty] private bool _ticketDatosFiscales;
    [ObservableProperty] private bool _ticketTotalLetra;
    [ObservableProperty] private string _ticketGracias = string.Empty;
    /// <summary>Si la cotización se muestra desglosada.</summary>
    [ObservableProperty] private bool _cotizacionDesglosada = true;
    /// <summary>Si el ticket lleva la garantía.</summary>
    [ObservableProperty] private bool _garantiaEnTicket = true;
    /// <summary>Si la nota de recepción lleva la garantía.</summary>
    [ObservableProperty] private bool _garantiaEnNota = true;
    [ObservableProperty] private string _politicaGarantia = string.Empty;

    // ---- 5. Apariencia ----
    public static IReadOnlyList<Opcion> Temas { get; } =
    [
        new("Sistema", "Igual que Windows"), new("Claro", "Claro"), new("Oscuro", "Oscuro"),
    ];
    /// <summary>
    /// Starts from ThemeManager.Preferencia in the constructor, written straight to the field so
    /// the change handler does not run.
    /// </summary>
    [ObservableProperty] private string _temaSeleccionado = string.Empty;
    partial void OnTemaSeleccionadoChanged(string value)
    {
        // Applies only names that parse as a TemaApp and differ from the current preference, so
        // syncing the field from ThemeManager in CargarAsync does not apply the theme again; this
        // is why Apariencia needs no save command.
        if (Enum.TryParse<TemaApp>(value, out var tema) && tema != ThemeManager.Preferencia)
            ThemeManager.Aplicar(tema, true);
    }

    // ---- 6. Inventario ----
    [ObservableProperty] private string _prefijoInterno = "FX-";
    /// <summary>
    /// Kept as text and checked as a non-negative whole number only in GuardarInventarioAsync.
    /// </summary>
    [ObservableProperty] private string _umbralStockBajo = "3";

    // ---- Cuenta ----
    [ObservableProperty] private string _nombreUsuario = string.Empty;
    [ObservableProperty] private string _correoUsuario = string.Empty;
    [ObservableProperty] private string _rolUsuario = string.Empty;

    // ---------- Puntos y tarjetas ----------
    [ObservableProperty] private bool _esPropietario;
    /// <summary>
    /// EsPropietario is true only for the PROPIETARIO role; PuntosActivo and the text fields below
    /// mirror the points settings of EmpresaConfig.
    /// </summary>
    [ObservableProperty] private bool _puntosActivo;
    [ObservableProperty] private string _puntosValor = "1";

    /// <summary>
    /// The mode is one of MONTO, FIJO or NINGUNO from ModosPuntos; changing mode, quantity or
    /// amount refreshes the example sentence, and MONTO also shows the amount field through
    /// RepEsMonto.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RepEsMonto), nameof(EjemploRep))]
    private string _puntosRepModo = "MONTO";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EjemploRep))]
    private string _puntosRepCantidad = "1";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EjemploRep))]
    private string _puntosRepMonto = "100";

    /// <summary>
    /// The same three fields for sales, with VentaEsMonto and EjemploVenta following them.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VentaEsMonto), nameof(EjemploVenta))]
    private string _puntosVentaModo = "MONTO";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EjemploVenta))]
    private string _puntosVentaCantidad = "1";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EjemploVenta))]
    private string _puntosVentaMonto = "100";

    /// <summary>El prefijo y el correlativo viven en el servidor: al cambiar el prefijo de la tarjeta se
    /// avisa el folio siguiente. El último número lo lleva el servidor al generar las tarjetas,
    /// así que en pantalla sólo se muestra, nunca se edita.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SiguienteFolio))]
    private string _tarjetaPrefijo = "CLI-";
    /// <summary>
    /// Last card number used, filled from the server config; every folio shown on screen is
    /// computed as this number plus one or more.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SiguienteFolio))]
    private int _tarjetaUltimoNumero;

    /// <summary>
    /// Set only by AbrirGeneradorAsync and cleared by CerrarGenerador; while false the preview is
    /// not redrawn.
    /// </summary>
    [ObservableProperty] private bool _mostrandoGenerador;
    /// <summary>Cantidad a generar, como texto: así el campo «1 a 500» se valida y se pinta solo.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TextoRango), nameof(TextoBotonZip))]
    private string _cantidadTarjetas = "100";
    /// <summary>
    /// Code type and content choose how each card is drawn; changing either redraws the preview and
    /// refreshes the computed visibility and width.
    /// </summary>
    [ObservableProperty] private TipoCodigoTarjeta _tipoCodigoTarjeta;
    [ObservableProperty] private ContenidoTarjeta _contenidoTarjeta;
    [ObservableProperty] private string _leyendaTarjeta = "Acumula puntos en cada compra y reparación";
    /// <summary>
    /// Preview of the next card, rebuilt by ActualizarVistaTarjeta and cleared when the generator
    /// closes.
    /// </summary>
    [ObservableProperty] private BitmapImage? _vistaTarjetaCliente;
    /// <summary>
    /// GenerandoTarjetas blocks a second run and the closing of the generator; ProgresoTarjetas
    /// receives the progress reported while the ZIP is built.
    /// </summary>
    [ObservableProperty] private bool _generandoTarjetas;
    [ObservableProperty] private int _progresoTarjetas;
    [ObservableProperty] private string? _mensajeGenerador;
    /// <summary>
    /// PNG bytes of the logo for the cards, resized at 600, downloaded the first time the generator
    /// opens and kept afterward.
    /// </summary>
    private byte[]? _logoMarca;

    public static IReadOnlyList<OpcionModoPuntos> ModosPuntos { get; } =
    [
        new("MONTO", "Según el monto"),
        new("FIJO", "Fijo por cada una"),
        new("NINGUNO", "No da puntos"),
    ];

    /// <summary>
    /// Valor is what gets stored; Etiqueta is what the list shows.
    /// </summary>
    public sealed record OpcionModoPuntos(string Valor, string Etiqueta);

    public bool RepEsMonto => PuntosRepModo == "MONTO";
    public bool VentaEsMonto => PuntosVentaModo == "MONTO";

    /// <summary>
    /// Both examples are built from the raw text fields, so they show exactly what was typed,
    /// before any parsing.
    /// </summary>
    public string EjemploRep => Ejemplo(PuntosRepModo, PuntosRepCantidad, PuntosRepMonto, "reparación entregada");
    public string EjemploVenta => Ejemplo(PuntosVentaModo, PuntosVentaCantidad, PuntosVentaMonto, "venta");

    /// <summary>El prefijo se muestra siempre en mayúsculas y sin espacios; así el folio queda
    /// idéntico aunque el administrador escriba «cli-».</summary>
    private string PrefijoLimpio =>
        string.IsNullOrWhiteSpace(TarjetaPrefijo) ? "CLI-" : TarjetaPrefijo.Trim().ToUpperInvariant();

    /// <summary>
    /// With last number 40 the label shows the folio Puntos.FolioTarjeta builds for 41 with the
    /// cleaned prefix, e.g. " cli- " is cleaned to "CLI-".
    /// </summary>
    public string SiguienteFolio => "Siguiente folio: " + Puntos.FolioTarjeta(PrefijoLimpio, TarjetaUltimoNumero + 1);

    /// <summary>
    /// MONTO gives e.g. "Ej.: 1 punto(s) por cada $100 gastados."; FIJO names the event passed in
    /// que; any other mode, NINGUNO included, says the source gives no points.
    /// </summary>
    private static string Ejemplo(string modo, string cantidad, string monto, string que) => modo switch
    {
        "MONTO" => $"Ej.: {cantidad} punto(s) por cada ${monto} gastados.",
        "FIJO" => $"{cantidad} punto(s) por cada {que}.",
        _ => "Esta fuente no da puntos.",
    };

    /// <summary>
    /// Formats with at most two decimals and a dot as separator: 2.0 becomes "2" and 1.5 becomes
    /// "1.5".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a comma or a dot as decimal mark, so "2,5" reads as 2.5; text that does not parse,
    /// or a negative value such as "-3", yields porDefecto.
    /// </summary>
    private static double Leer(string texto, double porDefecto) =>
        double.TryParse(texto.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v >= 0
            ? v : porDefecto;

    /// <summary>
    /// Copies the points settings into the text fields; blank modes fall back to MONTO and a blank
    /// prefix to CLI-, matching the field defaults.
    /// </summary>
    private void AplicarPuntosDesdeConfig(EmpresaConfig c)
    {
        PuntosActivo = c.PuntosActivo;
        PuntosValor = Num(c.PuntosValor);
        PuntosRepModo = string.IsNullOrWhiteSpace(c.PuntosRepModo) ? "MONTO" : c.PuntosRepModo;
        PuntosRepCantidad = Num(c.PuntosRepCantidad);
        PuntosRepMonto = Num(c.PuntosRepMonto);
        PuntosVentaModo = string.IsNullOrWhiteSpace(c.PuntosVentaModo) ? "MONTO" : c.PuntosVentaModo;
        PuntosVentaCantidad = Num(c.PuntosVentaCantidad);
        PuntosVentaMonto = Num(c.PuntosVentaMonto);
        TarjetaPrefijo = string.IsNullOrWhiteSpace(c.TarjetaPrefijo) ? "CLI-" : c.TarjetaPrefijo;
        TarjetaUltimoNumero = c.TarjetaUltimoNumero;
    }

    /// <summary>
    /// Builds a fresh config holding only the points fields and the cleaned prefix;
    /// TarjetaUltimoNumero is left out because the server advances it. Invalid numbers fall back to
    /// 1 for value and quantities and to 100 for amounts.
    /// </summary>
    private EmpresaConfig ConfigPuntosEditada() => new()
    {
        PuntosActivo = PuntosActivo,
        PuntosValor = Leer(PuntosValor, 1),
        PuntosRepModo = PuntosRepModo,
        PuntosRepCantidad = Leer(PuntosRepCantidad, 1),
        PuntosRepMonto = Leer(PuntosRepMonto, 100),
        PuntosVentaModo = PuntosVentaModo,
        PuntosVentaCantidad = Leer(PuntosVentaCantidad, 1),
        PuntosVentaMonto = Leer(PuntosVentaMonto, 100),
        TarjetaPrefijo = PrefijoLimpio,
    };

    [RelayCommand]
    private async Task GuardarPuntosAsync()
    {
        // Returns silently without permission, whereas sections saved through GuardarAsync show a
        // permission message.
        if (!PuedeEditar) return;
        ErrorMessage = null; MensajeOk = null;
        try
        {
            await _empresa.GuardarConfigPuntosAsync(ConfigPuntosEditada());
            TarjetaPrefijo = PrefijoLimpio;   // refleja el formato en que quedó guardado
            MensajeOk = "Programa de puntos guardado.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo guardar el programa de puntos (¿falta ejecutar pelrivik_puntos_tarjetas.sql?): " + Errores.Amigable(ex);
        }
    }

    // ---------- Generador de tarjetas ----------
    public int CantidadTarjetasValida =>
        int.TryParse(CantidadTarjetas, out var n) ? Math.Clamp(n, 0, TarjetaCliente.CantidadMax) : 0;

    /// <summary>
    /// CantidadTarjetasValida turns the typed count into a number clamped between 0 and
    /// TarjetaCliente.CantidadMax; "abc" or "-5" give 0, which shows the prompt instead of a range.
    /// With last number 40 and a count of 10 the range spans the folios for 41 and 50.
    /// </summary>
    public string TextoRango => CantidadTarjetasValida <= 0
        ? "Escribe cuántas tarjetas (1 a 500)"
        : $"Folios {Puntos.FolioTarjeta(PrefijoLimpio, TarjetaUltimoNumero + 1)} a " +
          Puntos.FolioTarjeta(PrefijoLimpio, TarjetaUltimoNumero + CantidadTarjetasValida);

    /// <summary>
    /// Shows the clamped count, so an oversized entry shows the number that would actually be
    /// produced.
    /// </summary>
    public string TextoBotonZip => $"Descargar ZIP ({CantidadTarjetasValida})";

    /// <summary>La leyenda sólo aplica al combinado con QR; en el resto se oculta.</summary>
    public bool LeyendaVisible => ContenidoTarjeta == ContenidoTarjeta.Tarjeta &&
                                  TipoCodigoTarjeta == TipoCodigoTarjeta.Qr;

    /// <summary>La tarjeta vertical es más angosta que la horizontal.</summary>
    public double AnchoVistaTarjeta => ContenidoTarjeta == ContenidoTarjeta.Tarjeta ? 340 :
        TipoCodigoTarjeta == TipoCodigoTarjeta.Qr ? 150 : 260;

    /// <summary>
    /// Code type and content also change LeyendaVisible and AnchoVistaTarjeta, which are computed
    /// and need an explicit notice; the legend only changes the drawing.
    /// </summary>
    partial void OnTipoCodigoTarjetaChanged(TipoCodigoTarjeta value) => NotificarVistaGenerador();
    partial void OnContenidoTarjetaChanged(ContenidoTarjeta value) => NotificarVistaGenerador();
    partial void OnLeyendaTarjetaChanged(string value) => ActualizarVistaTarjeta();

    private void NotificarVistaGenerador()
    {
        OnPropertyChanged(nameof(LeyendaVisible));
        OnPropertyChanged(nameof(AnchoVistaTarjeta));
        ActualizarVistaTarjeta();
    }

    /// <summary>
    /// Card branding: the trimmed business name or PelriVik when blank, the cached logo bytes
    /// (which may be null), the legend and a fixed subtitle.
    /// </summary>
    private MarcaTarjeta Marca() => new(
        string.IsNullOrWhiteSpace(Nombre) ? "PelriVik" : Nombre.Trim(),
        _logoMarca, LeyendaTarjeta, "Tarjeta de cliente");

    /// <summary>Dibuja sólo la tarjeta del siguiente folio: el ZIP se dibuja después, en otro
    /// hilo, para poder mostrar el progreso.</summary>
    private void ActualizarVistaTarjeta()
    {
        // Draws nothing while the generator is hidden, so edits to code type, content or legend
        // outside it cost no rendering.
        if (!MostrandoGenerador) return;
        var folio = Puntos.FolioTarjeta(PrefijoLimpio, TarjetaUltimoNumero + 1);
        // The preview is drawn at size 220 and converted to a BitmapImage for binding.
        VistaTarjetaCliente = ImagenHelper.ABitmapImage(TarjetaCliente.Png(
            folio, Marca(), TipoCodigoTarjeta, ContenidoTarjeta, 220));
    }

    [RelayCommand]
    private async Task AbrirGeneradorAsync()
    {
        // Without edit permission the generator never opens.
        if (!PuedeEditar) return;
        MensajeGenerador = null;
        try
        {
            // El siguiente folio lo lleva el servidor: así no se sugiere un número que otro
            // ya tomó. De paso se carga el logo de la tarjeta si aún no está.
            var actual = await _empresa.ObtenerConfigAsync();
            // Refreshes the last number from the server so the preview and range start after
            // folios reserved elsewhere; with a null config the local value stays.
            if (actual is not null) TarjetaUltimoNumero = actual.TarjetaUltimoNumero;
            if (_logoMarca is null)
            {
                // Uses the logo path from the config loaded in CargarAsync, then keeps a PNG copy
                // at 600 in _logoMarca.
                var b = await _empresa.DescargarLogoAsync(_config?.LogoPath);
                _logoMarca = ImagenHelper.APng(b, 600);
            }
        }
        catch { }
        // Any failure while fetching is swallowed, so the generator still opens with the last
        // known number and possibly no card logo; since _logoMarca stays null, the logo is fetched
        // again on the next open.
        MostrandoGenerador = true;
        // TarjetaUltimoNumero only notifies SiguienteFolio, so TextoRango is refreshed by hand
        // here and again after generating.
        OnPropertyChanged(nameof(TextoRango));
        ActualizarVistaTarjeta();
    }

    [RelayCommand]
    private void CerrarGenerador()
    {
        // Closing is refused while a ZIP is being built, so the progress stays visible.
        if (GenerandoTarjetas) return;
        MostrandoGenerador = false;
        VistaTarjetaCliente = null;
    }

    [RelayCommand]
    private async Task GenerarTarjetasAsync()
    {
        // The clamped count is read once; zero, a run already in progress or missing permission
        // stop here before any dialog appears.
        int cantidad = CantidadTarjetasValida;
        if (cantidad <= 0 || GenerandoTarjetas || !PuedeEditar) return;

        // The suggested name uses the prefix without trailing dashes and the expected range, e.g.
        // prefix CLI-, last number 40 and count 10 give tarjetas_CLI_41-50.zip; the real range
        // comes from the server later.
        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Archivo ZIP|*.zip",
            FileName = $"tarjetas_{PrefijoLimpio.TrimEnd('-')}_" +
                       $"{TarjetaUltimoNumero + 1}-{TarjetaUltimoNumero + cantidad}.zip",
        };
        // Nothing is reserved if the save dialog is cancelled.
        if (dialogo.ShowDialog() != true) return;

        GenerandoTarjetas = true;
        ProgresoTarjetas = 0;
        MensajeGenerador = null;
        try
        {
            // El correlativo vive en el servidor: se aparta el rango de una vez
            // para que nadie, ni otro equipo, se lleve uno de estos números.
            int primero;
            try
            {
                // The points settings are saved first so the server holds the prefix being printed
                // before the range is reserved.
                await _empresa.GuardarConfigPuntosAsync(ConfigPuntosEditada());
                // ReservarFoliosTarjetaAsync returns the first reserved number; with 41 and a
                // count of 10 the last becomes 50. The local counter advances right after the
                // reservation, before any drawing.
                primero = await _empresa.ReservarFoliosTarjetaAsync(cantidad);
                TarjetaUltimoNumero = primero + cantidad - 1;

                // One folio per reserved number, in order, built with the same cleaned prefix as
                // the preview.
                var folios = Enumerable.Range(primero, cantidad)
                                       .Select(n => Puntos.FolioTarjeta(PrefijoLimpio, n)).ToList();
                // Brand, code type and content are read here on the UI thread, so the background
                // task works on fixed values and does not touch bound properties.
                var marca = Marca();
                var tipo = TipoCodigoTarjeta;
                var contenido = ContenidoTarjeta;
                // Progress<int> is created on the UI thread, so each report sets ProgresoTarjetas
                // back on that thread.
                var progreso = new Progress<int>(n => ProgresoTarjetas = n);
                // The ZIP is built in a PelriVikTarjetas folder under the temp path; the returned
                // file is then copied over the chosen path and deleted.
                string temporal = await Task.Run(() => TarjetaCliente.Zip(
                    folios, marca, tipo, contenido,
                    Path.Combine(Path.GetTempPath(), "PelriVikTarjetas"), progreso));
                File.Copy(temporal, dialogo.FileName, overwrite: true);
                File.Delete(temporal);
                // Reports the count with the first and last folio, then opens the folder of the
                // saved file.
                MensajeGenerador = $"Listo: {cantidad} tarjetas ({folios[0]} a {folios[^1]}).";
                Compartir.MostrarEnCarpeta(dialogo.FileName);
            }
            catch (Exception ex)
            {
                // A failure at any step, saving the settings and reserving included, ends here as
                // a message in the generator; the outer finally still resets the flag.
                MensajeGenerador = "No se pudieron generar las tarjetas: " + Errores.Amigable(ex);
            }
        }
        finally
        {
            // Runs in every case, so generating again and closing the generator are allowed once
            // more.
            GenerandoTarjetas = false;
            OnPropertyChanged(nameof(TextoRango));
        }
    }

    // ---------- Redes sociales ----------
    public static IReadOnlyList<Opcion> Plataformas { get; } =
    [
        new("INSTAGRAM", "Instagram"),
        new("FACEBOOK", "Facebook"),
        new("TIKTOK", "TikTok"),
        new("WHATSAPP", "WhatsApp"),
        new("X", "X (Twitter)"),
        new("YOUTUBE", "YouTube"),
        new("OTRO", "Otro / Web"),
    ];

    /// <summary>
    /// Returns the label for a platform key, or the key itself when unknown, e.g. "MASTODON" stays
    /// "MASTODON".
    /// </summary>
    public static string NombrePlataforma(string clave) =>
        Plataformas.FirstOrDefault(p => p.Valor == clave)?.Etiqueta ?? clave;

    /// <summary>
    /// Rows rebuilt by CargarRedesAsync; TotalRedes is set afterward and drives SinRedes.
    /// </summary>
    public ObservableCollection<RedSocialFila> Redes { get; } = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SinRedes))]
    private int _totalRedes;
    /// <summary>
    /// The intro sentence starts from ConfiguracionLocal and is written back there by
    /// GuardarTextoIntro, not through the company repository.
    /// </summary>
    [ObservableProperty] private string _textoIntroSocial =
        PelriVik.Windows.App.Services.ConfiguracionLocal.TextoIntroSocial;
    public bool SinRedes => TotalRedes == 0;

    // Formulario (alta y edición comparten la misma tarjeta)
    [ObservableProperty] private bool _editandoRed;
    /// <summary>
    /// Form fields shared by adding and editing; NuevaRed and EditarRed fill them and
    /// GuardarRedAsync reads them.
    /// </summary>
    [ObservableProperty] private string _tituloFormularioRed = "Nueva red social";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EjemploHandle))]
    private string _redPlataforma = "INSTAGRAM";
    [ObservableProperty] private string _redHandle = string.Empty;
    [ObservableProperty] private string _redTexto = string.Empty;
    [ObservableProperty] private bool _redIncluirQr = true;
    /// <summary>La red que se está editando; null si es una nueva.</summary>
    private RedSocialNegocio? _redEnEdicion;

    // Dominios de cada red: sirven para reconocer sin dudar si un enlace completo realmente viene de
    // la red que se eligió.
    private static readonly Dictionary<string, string[]> Dominios = new()
    {
        ["INSTAGRAM"] = ["instagram.com", "instagr.am"],
        ["FACEBOOK"] = ["facebook.com", "fb.com", "fb.me", "fb.watch"],
        ["TIKTOK"] = ["tiktok.com"],
        ["WHATSAPP"] = ["wa.me", "whatsapp.com", "wa.link"],
        ["X"] = ["x.com", "twitter.com"],
        ["YOUTUBE"] = ["youtube.com", "youtu.be"],
    };

    private static readonly System.Text.RegularExpressions.Regex Enlace =
        new(@"^(?:https?://)?(?:www\.)?([a-z0-9-]+(?:\.[a-z0-9-]+)+)(/.*)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static string ConHttps(string h) =>
        h.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || h.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? h : "https://" + h;

    /// <summary>Acepta tanto el usuario («@mitaller») como el enlace a tu página; nunca juntamos
    /// «https://facebook.com/https://…», que la cámara leería como algo sin sentido.</summary>
    public static string ConstruirUrl(string plataforma, string handleOUrl)
    {
        // The input is trimmed here, so callers may pass the raw field text.
        var handle = handleOUrl.Trim();

        var m = Enlace.Match(handle);
        if (m.Success && (handle.Contains("://") || handle.Contains('/')
                          || handle.StartsWith("www.", StringComparison.OrdinalIgnoreCase)))
        {
            if (Dominios.TryGetValue(plataforma, out var aceptados))
            {
                var host = m.Groups[1].Value.ToLowerInvariant();
                if (aceptados.Any(d => host == d || host.EndsWith("." + d)))
                    return ConHttps(handle);

                // El enlace es de otra red: nos quedamos con el resto de la ruta,
                // nunca con los dos pegados.
                var resto = m.Groups[2].Value.TrimStart('/');
                if (resto.Length == 0) return ConHttps(handle);
                handle = resto;
            }
            else
            {
                // Platforms without a domain list, such as OTRO, accept any link as given.
                return ConHttps(handle);   // Otro / Web: solo lo encajamos
            }
        }

        var usuario = handle.TrimStart('@');
        return plataforma switch
        {
            "INSTAGRAM" => "https://instagram.com/" + usuario,
            "FACEBOOK" => "https://facebook.com/" + handle,
            "TIKTOK" => "https://tiktok.com/@" + usuario,
            "WHATSAPP" => "https://wa.me/" + System.Text.RegularExpressions.Regex.Replace(handle, "[^0-9]", ""),
            "X" => "https://x.com/" + usuario,
            "YOUTUBE" => "https://youtube.com/@" + usuario,
            _ => ConHttps(handle),
        };
    }

    /// <summary>
    /// Placeholder for the handle field, refreshed whenever RedPlataforma changes.
    /// </summary>
    public string EjemploHandle => RedPlataforma switch
    {
        "WHATSAPP" => "Ej. +52 5512345678",
        "FACEBOOK" => "Ej. MiTallerMX",
        "OTRO" => "Ej. https://mi-sitio.com",
        "YOUTUBE" => "Ej. @micanal",
        _ => "Ej. @mitaller",
    };

    public ConfiguracionViewModel(EmpresaRepository empresa, UsuarioRepository usuarios, AuthService auth)
    {
        _empresa = empresa; _usuarios = usuarios; _auth = auth;
        // Written to the field so OnTemaSeleccionadoChanged does not run during construction.
        _temaSeleccionado = ThemeManager.Preferencia.ToString();
    }

    [RelayCommand]
    private void BuscarActualizaciones() => BuscarActualizacionesSolicitado?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Returns while another load or save holds IsBusy, so repeated calls do not overlap.
        if (IsBusy) return;
        IsBusy = true; ErrorMessage = null;
        try
        {
            var actual = await _usuarios.ObtenerActualAsync();
            var rol = actual?.Rol ?? string.Empty;
            // Without a current user the permission list and the role are empty, so PuedeEditar
            // can only come from EsAccesoTotal on an empty role.
            var permisos = actual is null ? [] : await _usuarios.PermisosDeRolAsync(rol);
            EsAdmin = Permisos.EsAccesoTotal(rol);
            EsPropietario = rol == "PROPIETARIO";
            // Editing is allowed to full-access roles or to any role holding EDITAR_CONFIGURACION.
            PuedeEditar = EsAdmin || permisos.Contains("EDITAR_CONFIGURACION");

            NombreUsuario = ((actual?.Nombre ?? "") + " " + (actual?.Apellido ?? "")).Trim();
            // The signed-in email from AuthService wins over the one on the user record; both
            // missing give an empty string.
            CorreoUsuario = _auth.CurrentEmail ?? actual?.Correo ?? string.Empty;
            RolUsuario = actual is null ? string.Empty : UsuariosViewModel.EtiquetaRol(rol);

            _config = await _empresa.ObtenerConfigAsync();
            // Without a config the error is shown and the form, logo and networks are not loaded;
            // finally still clears IsBusy.
            if (_config is null) { ErrorMessage = "No se encontró la configuración de la empresa."; return; }

            // Aplicar fills the fields first, then the logo and the network list are fetched; a
            // failure in either lands in the catch with the fields already filled.
            Aplicar(_config);
            await CargarLogoAsync(_config.LogoPath);
            await CargarRedesAsync();
            // Synced last; the change handler skips reapplying when the value matches the current
            // preference.
            TemaSeleccionado = ThemeManager.Preferencia.ToString();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar la configuración: " + Errores.Amigable(ex);
        }
        finally { IsBusy = false; }
    }

    private void Aplicar(EmpresaConfig c)
    {
        Nombre = c.Nombre; RazonSocial = c.RazonSocial; Rfc = c.Rfc;
        Direccion = c.Direccion; TelefonoEmpresa = c.TelefonoEmpresa; CorreoEmpresa = c.CorreoEmpresa;

        // A blank currency falls back to MXN; Pais is copied as stored, whether or not it appears
        // in Paises.
        Pais = c.Pais; Moneda = string.IsNullOrWhiteSpace(c.Moneda) ? "MXN" : c.Moneda;

        // There is no separate stored switch: the tax counts as on when a tax name is stored.
        // GuardarImpuestoAsync keeps this rule by saving an empty name and percentage when the
        // switch is off.
        AplicarImpuesto = !string.IsNullOrWhiteSpace(c.ImpuestoNombre);
        ImpuestoNombre = c.ImpuestoNombre; ImpuestoPorcentaje = c.ImpuestoPorcentaje;
        PreciosIncluyenImpuesto = c.PreciosIncluyenImpuesto;

        // Blank stored values fall back to the same defaults as the fields, 80mm for the width
        // here and FX- for the prefix below.
        TicketAncho = string.IsNullOrWhiteSpace(c.TicketAncho) ? "80mm" : c.TicketAncho;
        TicketDatosFiscales = c.TicketDatosFiscales; TicketTotalLetra = c.TicketTotalLetra;
        TicketGracias = c.TicketGracias;
        CotizacionDesglosada = c.TicketCotizacionDesglosada;
        GarantiaEnTicket = c.TicketIncluirGarantia;
        GarantiaEnNota = c.NotaIncluirGarantia;
        PoliticaGarantia = c.PoliticaGarantia;

        PrefijoInterno = string.IsNullOrWhiteSpace(c.PrefijoInterno) ? "FX-" : c.PrefijoInterno;
        // The threshold becomes invariant text for the field and is parsed back when saving.
        UmbralStockBajo = c.UmbralStockBajo.ToString(CultureInfo.InvariantCulture);

        AplicarPuntosDesdeConfig(c);
    }

    private async Task CargarLogoAsync(string? logoPath)
    {
        var bytes = await _empresa.DescargarLogoAsync(logoPath);
        // The downloaded bytes are normalized to a PNG at 256 before becoming the preview image.
        Logo = ImagenHelper.ABitmapImage(ImagenHelper.APng(bytes, 256));
    }

    /// <summary>Guarda parámetros en config_empresa.</summary>
    private async Task GuardarAsync(Dictionary<string, object?> parametros, string mensaje)
    {
        // Common save path for sections stored as named parameters. Without permission it only
        // sets the error; otherwise it clears both messages, calls ActualizarAsync and reports the
        // given message or a friendly error. Callers check ErrorMessage afterward to know whether
        // the save went through.
        if (!PuedeEditar) { ErrorMessage = "Tu rol no tiene permiso para editar la configuración."; return; }
        IsBusy = true; ErrorMessage = null; MensajeOk = null;
        try { await _empresa.ActualizarAsync(parametros); MensajeOk = mensaje; }
        catch (Exception ex) { ErrorMessage = "No se pudo guardar: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task GuardarEmpresaAsync()
    {
        // A blank name is rejected before any call; the other fields are trimmed and may be empty.
        if (string.IsNullOrWhiteSpace(Nombre)) { ErrorMessage = "El nombre del negocio no puede quedar vacío."; return Task.CompletedTask; }
        // The continuation runs on the UI context captured here and raises EmpresaCambiada only
        // when no error is left, which also covers the permission refusal inside GuardarAsync.
        return GuardarAsync(new()
        {
            ["p_nombre"] = Nombre.Trim(),
            ["p_razon_social"] = RazonSocial.Trim(),
            ["p_rfc"] = Rfc.Trim(),
            ["p_direccion"] = Direccion.Trim(),
            ["p_telefono_empresa"] = TelefonoEmpresa.Trim(),
            ["p_correo_empresa"] = CorreoEmpresa.Trim(),
        }, "Datos de la empresa guardados.").ContinueWith(t =>
        {
            // El nombre cambia en toda la app sin tener que reabrirla.
            if (ErrorMessage is null)
                EmpresaCambiada?.Invoke(Nombre, null, false);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    [RelayCommand]
    private Task GuardarRegionalAsync() => GuardarAsync(new()
    {
        ["p_pais"] = Pais,
        ["p_moneda"] = Moneda,
    }, "Región y moneda guardadas.");

    [RelayCommand]
    private Task GuardarImpuestoAsync()
    {
        // Checks apply only when the tax is on: a name is required, and the percentage must parse,
        // with comma or dot, to a value above 0 and up to 100; "16" and "16,5" pass while "0" and
        // "120" fail.
        if (AplicarImpuesto)
        {
            if (string.IsNullOrWhiteSpace(ImpuestoNombre))
            { ErrorMessage = "Escribe el nombre del impuesto (por ejemplo, IVA)."; return Task.CompletedTask; }
            if (!double.TryParse(ImpuestoPorcentaje.Trim().Replace(',', '.'),
                                 NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) ||
                pct <= 0 || pct > 100)
            { ErrorMessage = "El porcentaje debe ser un número mayor que 0 y hasta 100."; return Task.CompletedTask; }
        }
        // The percentage is saved as the trimmed text typed, not the parsed number; with the tax
        // off, empty strings and false are saved.
        return GuardarAsync(new()
        {
            ["p_impuesto_nombre"] = AplicarImpuesto ? ImpuestoNombre.Trim() : string.Empty,
            ["p_impuesto_porcentaje"] = AplicarImpuesto ? ImpuestoPorcentaje.Trim() : string.Empty,
            ["p_precios_incluyen_impuesto"] = AplicarImpuesto && PreciosIncluyenImpuesto,
        }, "Impuesto guardado.");
    }

    [RelayCommand]
    private async Task GuardarTicketAsync()
    {
        // The main ticket fields go first through GuardarAsync; the quote breakdown and warranty
        // flags are saved only if that succeeded.
        await GuardarAsync(new()
        {
            ["p_ticket_ancho"] = TicketAncho,
            ["p_ticket_datos_fiscales"] = TicketDatosFiscales,
            ["p_ticket_total_letra"] = TicketTotalLetra,
            ["p_ticket_gracias"] = TicketGracias.Trim(),
            ["p_politica_garantia"] = PoliticaGarantia.Trim(),
        }, "Configuración de tickets guardada.");
        // GuardarAsync sets ErrorMessage on failure or missing permission, so either one stops the
        // extra saves.
        if (ErrorMessage is not null || !PuedeEditar) return;

        // El desglose de la cotización y si los documentos llevan garantía se guardan aparte;
        // si falla alguno sólo se avisa.
        try { await _empresa.GuardarCotizacionDesglosadaAsync(CotizacionDesglosada); }
        catch (Exception ex)
        { MensajeOk = null;
          // Each extra save clears the success message on failure so only the error shows; a
          // breakdown failure also skips the warranty save.
          ErrorMessage = "No se pudo guardar el desglose de cotización: " + Errores.Amigable(ex); return; }
        try { await _empresa.GuardarGarantiaEnDocumentosAsync(GarantiaEnTicket, GarantiaEnNota); }
        catch (Exception ex)
        { MensajeOk = null;
          ErrorMessage = "No se pudo guardar si se incluye la garantía (¿falta ejecutar pelrivik_garantia_en_documentos.sql?): " + Errores.Amigable(ex); }
    }

    [RelayCommand]
    private Task GuardarInventarioAsync()
    {
        // Accepts whole numbers from 0 up, such as "3" or "0"; "-1" or "2.5" are rejected before
        // saving.
        if (!int.TryParse(UmbralStockBajo.Trim(), out var umbral) || umbral < 0)
        { ErrorMessage = "El umbral de stock bajo debe ser un número entero (0 o más)."; return Task.CompletedTask; }
        return GuardarAsync(new()
        {
            ["p_prefijo_interno"] = PrefijoInterno.Trim(),
            ["p_umbral_stock_bajo"] = umbral,
        }, "Configuración de inventario guardada.");
    }

    /// <summary>Guarda la sección abierta; lo usa cualquier botón con <c>Command="{Binding GuardarCommand}"</c>.</summary>
    [RelayCommand]
    private async Task GuardarAsync()
    {
        // Dispatches the shared save button by open section; the grid and the Apariencia,
        // Seguridad, Respaldo and Cuenta sections have no case, so nothing happens there.
        switch (SeccionActual)
        {
            case "Empresa": await GuardarEmpresaAsync(); break;
            case "Regional": await GuardarRegionalAsync(); break;
            case "Impuesto": await GuardarImpuestoAsync(); break;
            case "Ticket": await GuardarTicketAsync(); break;
            case "Puntos": await GuardarPuntosAsync(); break;
            case "Inventario": await GuardarInventarioAsync(); break;
            case "Redes":
                // In Redes the button saves the open form when there is one.
                if (EditandoRed) await GuardarRedAsync();
                else GuardarTextoIntro();  // sin formulario abierto, se guarda la frase de introducción
                break;
        }
    }

    [RelayCommand]
    private async Task CambiarLogoAsync()
    {
        // The file dialog is only shown with edit permission.
        if (!PuedeEditar) return;
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Elige el logo de tu negocio",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
        };
        if (dialogo.ShowDialog() != true) return;

        // Se comprime antes de subirlo.
        IsBusy = true; ErrorMessage = null;
        try
        {
            // The chosen file is compressed to WebP at 512 before upload; the same bytes then feed
            // the 256 preview and the 128 PNG sent to listeners.
            var webp = ImagenHelper.ComprimirWebp(dialogo.FileName, 512);
            await _empresa.SubirLogoAsync(webp);
            Logo = ImagenHelper.ABitmapImage(ImagenHelper.APng(webp, 256));
            // A null name with true tells listeners to update only the logo.
            EmpresaCambiada?.Invoke(null!, ImagenHelper.APng(webp, 128)!, true);
            MensajeOk = "Logo actualizado.";
        }
        catch (Exception ex) { ErrorMessage = "No se pudo subir el logo: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task QuitarLogoAsync()
    {
        // Does nothing without permission or when there is no logo, and asks for confirmation
        // before removing.
        if (!PuedeEditar || Logo is null) return;
        if (MessageBox.Show("¿Quitar el logo del negocio? Dejará de aparecer en notas y tickets.",
                "Quitar logo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true;
        // After removal the preview is cleared and listeners get null bytes with true.
        try { await _empresa.QuitarLogoAsync(); Logo = null; EmpresaCambiada?.Invoke(null!, null, true); MensajeOk = "Logo eliminado."; }
        catch (Exception ex) { ErrorMessage = "No se pudo quitar el logo: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    // ---------- Cuenta ----------

    [RelayCommand]
    private async Task CambiarFotoPerfilAsync()
    {
        // No edit permission is checked here: the photo is the current user's, stored through the
        // user repository.
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Elige tu foto de perfil",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
        };
        if (dialogo.ShowDialog() != true) return;
        IsBusy = true; ErrorMessage = null; MensajeOk = null;
        try
        {
            var webp = ImagenHelper.ComprimirWebp(dialogo.FileName, 512);
            await _usuarios.CambiarFotoPerfilAsync(webp);
            // Listeners receive the uploaded image as a PNG preview at 256.
            FotoPerfilCambiada?.Invoke(ImagenHelper.ABitmapImage(ImagenHelper.APng(webp, 256)));
            MensajeOk = "Foto de perfil actualizada.";
        }
        catch (Exception ex) { ErrorMessage = "No se pudo subir la foto: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task QuitarFotoPerfilAsync()
    {
        // Asks for confirmation; listeners then receive null.
        if (MessageBox.Show("¿Quitar tu foto de perfil? Se mostrarán tus iniciales.",
                "Quitar foto", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true; ErrorMessage = null; MensajeOk = null;
        try
        {
            await _usuarios.QuitarFotoPerfilAsync();
            FotoPerfilCambiada?.Invoke(null);
            MensajeOk = "Foto de perfil eliminada.";
        }
        catch (Exception ex) { ErrorMessage = "No se pudo quitar la foto: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>La contraseña de administrador se guarda sólo como huella y es compartida por el
    /// negocio. Cambiarla requiere la anterior, si ya había una.</summary>
    [RelayCommand]
    private async Task CambiarPasswordAdminAsync()
    {
        // Gated by EsAdmin from CargarAsync. The stored hash is read fresh from the server before
        // anything is asked.
        if (!EsAdmin) { ErrorMessage = "Solo un administrador puede cambiar la contraseña de administrador."; return; }
        ErrorMessage = null;
        try
        {
            var actual = (await _empresa.ObtenerConfigAsync())?.AdminPasswordHash;

            // The current password is asked for only when a hash is already stored; with none, a
            // first password is set directly.
            if (!string.IsNullOrEmpty(actual))
            {
                var anterior = Dialogos.PedirTexto("Contraseña de administrador",
                    "Escribe la contraseña de administrador actual.", "", true, "Continuar");
                // Any dialog returning null ends the command quietly, with no message.
                if (anterior is null) return;
                // The hash is salted PBKDF2, as the server keeps its accounts. One saved before that
                // is a SHA-256 hex string, compared without regard to letter case.
                if (!Seguridad.VerificarContrasena(anterior, actual)
                    && !string.Equals(EmpresaRepository.HashSha256(anterior), actual, StringComparison.OrdinalIgnoreCase))
                { ErrorMessage = "La contraseña actual no es correcta."; return; }
            }

            var nueva = Dialogos.PedirTexto("Nueva contraseña",
                "Escribe la nueva contraseña de administrador (mínimo 4 caracteres).", "", true, "Continuar");
            if (nueva is null) return;
            // The new password needs at least 4 characters: "abcd" passes, "abc" fails.
            if (nueva.Length < 4) { ErrorMessage = "La nueva contraseña debe tener al menos 4 caracteres."; return; }

            var confirma = Dialogos.PedirTexto("Confirmar contraseña",
                "Vuelve a escribir la nueva contraseña.", "", true, "Guardar");
            if (confirma is null) return;
            // The confirmation must match exactly, letter case included.
            if (confirma != nueva) { ErrorMessage = "Las contraseñas no coinciden."; return; }

            // IsBusy is set only once every dialog is done, just before the save; the new password
            // is hashed with Seguridad.HashContrasena.
            IsBusy = true;
            await _empresa.GuardarHashAdminAsync(Seguridad.HashContrasena(nueva));
            MensajeOk = "Contraseña de administrador actualizada en todos los dispositivos.";
        }
        catch (Exception ex) { ErrorMessage = "No se pudo cambiar la contraseña: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void CerrarSesion()
    {
        // Nothing else happens here; closing the session is left to subscribers of
        // CerrarSesionSolicitado.
        if (MessageBox.Show("¿Cerrar la sesión en esta computadora?", "Cerrar sesión",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            CerrarSesionSolicitado?.Invoke(this, EventArgs.Empty);
    }

    // ---- Redes sociales ----

    /// <summary>Lee las redes y las repinta en la lista.</summary>
    private async Task CargarRedesAsync()
    {
        // The list is cleared and refilled in Orden order, so the rows reflect the last read.
        var redes = await _empresa.ListarRedesSocialesAsync();
        Redes.Clear();
        foreach (var r in redes.OrderBy(r => r.Orden))
        {
            // The row name is the platform label, preceded by the custom text when there is one,
            // e.g. "Tienda · Instagram"; the detail shows the stored handle and the full URL.
            var nombre = string.IsNullOrWhiteSpace(r.TextoPersonalizado)
                ? NombrePlataforma(r.Plataforma)
                : r.TextoPersonalizado + " · " + NombrePlataforma(r.Plataforma);
            var detalle = r.HandleOUrl + "  —  " + r.UrlCompleta;
            Redes.Add(new RedSocialFila(r, nombre, detalle, r.IncluirQrEnTicket));
        }
        // Set after the loop so SinRedes changes once.
        TotalRedes = Redes.Count;
    }

    private bool PuedeEditarRedes()
    {
        // Returns true with edit permission; otherwise sets the permission error itself, so
        // callers only need to return.
        if (PuedeEditar) return true;
        ErrorMessage = "Tu rol no tiene permiso para editar la configuración.";
        return false;
    }

    [RelayCommand]
    private void GuardarTextoIntro()
    {
        if (!PuedeEditarRedes()) return;
        // Stored through ConfiguracionLocal; nothing goes through the company repository.
        ConfiguracionLocal.TextoIntroSocial = TextoIntroSocial;
        ErrorMessage = null;
        MensajeOk = "Frase de redes sociales guardada.";
    }

    [RelayCommand]
    private void NuevaRed()
    {
        if (!PuedeEditarRedes()) return;
        // A null _redEnEdicion marks the form as an addition; the form resets to Instagram with
        // the QR on.
        _redEnEdicion = null;
        TituloFormularioRed = "Nueva red social";
        RedPlataforma = "INSTAGRAM";
        RedHandle = string.Empty;
        RedTexto = string.Empty;
        RedIncluirQr = true;
        EditandoRed = true;
    }

    [RelayCommand]
    private void EditarRed(RedSocialFila? fila)
    {
        if (fila is null || !PuedeEditarRedes()) return;
        // Keeps a reference to the row's own object; GuardarRedAsync writes the form into it
        // before updating.
        _redEnEdicion = fila.Red;
        TituloFormularioRed = "Editar red social";
        RedPlataforma = fila.Red.Plataforma;
        RedHandle = fila.Red.HandleOUrl;
        RedTexto = fila.Red.TextoPersonalizado;
        RedIncluirQr = fila.Red.IncluirQrEnTicket;
        EditandoRed = true;
    }

    [RelayCommand]
    private void CancelarRed()
    {
        // Only closes the form; nothing typed in it is saved.
        EditandoRed = false;
        _redEnEdicion = null;
    }

    /// <summary>Da de alta o actualiza la red que se está editando.</summary>
    [RelayCommand]
    private Task GuardarRedAsync() => EjecutarRedesAsync(async () =>
    {
        // A blank handle leaves an error and keeps the form open; EjecutarRedesAsync still reloads
        // the list.
        if (string.IsNullOrWhiteSpace(RedHandle))
        { ErrorMessage = "Escribe el usuario, número o enlace de la red social."; return; }

        // New networks go to the end: with three rows ordered 0 to 2 the new one gets 3.
        var r = _redEnEdicion ?? new RedSocialNegocio { Orden = Redes.Count };
        r.Plataforma = RedPlataforma;
        r.HandleOUrl = RedHandle.Trim();
        // The full URL is rebuilt on every save from platform and handle, so changing either
        // updates it.
        r.UrlCompleta = ConstruirUrl(RedPlataforma, RedHandle);
        r.TextoPersonalizado = RedTexto.Trim();
        r.IncluirQrEnTicket = RedIncluirQr;

        if (_redEnEdicion is null) await _empresa.AgregarRedSocialAsync(r);
        else await _empresa.ActualizarRedSocialAsync(r);

        // The form closes only after the repository call succeeds; on an exception it stays open
        // with the error.
        EditandoRed = false;
        _redEnEdicion = null;
        MensajeOk = "Red social guardada.";
    });

    [RelayCommand]
    private Task EliminarRedAsync(RedSocialFila? fila) => EjecutarRedesAsync(async () =>
    {
        if (fila is null) return;
        // Declining the confirmation returns without deleting, though the list is still reloaded
        // afterward.
        if (MessageBox.Show($"¿Eliminar {fila.Nombre} ({fila.Red.HandleOUrl})?", "Eliminar red social",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        await _empresa.EliminarRedSocialAsync(fila.Red);
        MensajeOk = "Red social eliminada.";
    });

    [RelayCommand]
    private Task SubirRedAsync(RedSocialFila? fila) => MoverRedAsync(fila, -1);

    [RelayCommand]
    private Task BajarRedAsync(RedSocialFila? fila) => MoverRedAsync(fila, +1);

    /// <summary>
    /// El orden se guarda recorriendo la lista y corrigiendo el número sólo donde no coincida: al
    /// mover una red, las demás no cambian nada.
    /// </summary>
    private Task MoverRedAsync(RedSocialFila? fila, int delta) => EjecutarRedesAsync(async () =>
    {
        // Subir passes -1 and Bajar +1; a null row, a row not in the list, or a move past either
        // end does nothing.
        if (fila is null) return;

        var lista = Redes.Select(r => r.Red).ToList();
        var i = lista.IndexOf(fila.Red);
        var j = i + delta;
        if (i < 0 || j < 0 || j >= lista.Count) return;

        (lista[i], lista[j]) = (lista[j], lista[i]);
        // After the swap each position is compared with its stored Orden and only mismatches are
        // written: moving the third of orders 0, 1, 2 up writes two updates, while stored orders
        // with gaps, such as 0, 5, 9, are compacted to 0, 1, 2.
        for (int k = 0; k < lista.Count; k++)
        {
            if (lista[k].Orden != k)
            {
                lista[k].Orden = k;
                await _empresa.ActualizarRedSocialAsync(lista[k]);
            }
        }
    });

    /// <summary>
    /// Corre una operación de redes sociales con el «busy» encendido; controla IsBusy y el
    /// mensaje de error igual que el resto de las secciones, y al final recarga la lista.
    /// </summary>
    private async Task EjecutarRedesAsync(Func<Task> accion)
    {
        // Skips while busy or without permission. The action runs with both messages cleared, so
        // messages it sets itself survive; any exception becomes the save error and IsBusy is
        // reset.
        if (IsBusy || !PuedeEditarRedes()) return;
        IsBusy = true;
        ErrorMessage = null;
        MensajeOk = null;
        try { await accion(); }
        catch (Exception ex) { ErrorMessage = "No se pudo guardar la red social: " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
        // The list is reloaded after every run, even a failed one; a reload error is shown only
        // when no earlier error is set.
        try { await CargarRedesAsync(); }
        catch (Exception ex) { ErrorMessage ??= "No se pudieron cargar las redes sociales: " + Errores.Amigable(ex); }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class DispositivoDetalleViewModel : ObservableObject
{
    private readonly DispositivoRepository _dispositivos;
    private readonly ClienteRepository _clientes;
    private readonly EstadoHistorialRepository _historial;
    private readonly PiezaOrdenRepository _piezasOrden;
    private readonly PiezaRepository _piezas;
    private readonly FotoDispositivoRepository _fotos;
    private readonly CredencialRpcRepository _credenciales;
    private readonly EmpresaRepository _empresa;
    private readonly CajaRepository _caja;

    private DatosEmpresaDocumento _datosEmpresa;
    private EmpresaConfig _config;
    /// <summary>
    /// Action held while the confirmation panel is open; it runs only if the user confirms.
    /// </summary>
    private Action? _accionConfirmada;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _mensaje;
    [ObservableProperty] private bool _isBusy;

    // Credencial del cliente (ejecutada via RPC en línea al cargar).
    [ObservableProperty] private bool _mostrarCredencial;
    [ObservableProperty] private BitmapImage? _firmaImagen;
    [ObservableProperty] private DateTime? _fechaEntregaReal;

    /// <summary>
    /// The timer drives auto-refresh; _refrescando marks a refresh in progress so ticks do not
    /// overlap.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _refresco;
    private bool _refrescando;

    [ObservableProperty] private bool _mostrandoSinReparacion;
    [ObservableProperty] private bool _mostrandoDevolverAnticipo;
    [ObservableProperty] private double _anticipoDisponible;
    /// <summary>
    /// Two separate flags for the yes/no choice on refunding the deposit, bound to two radio-style
    /// options.
    /// </summary>
    [ObservableProperty] private bool _devolverSi;
    [ObservableProperty] private bool _devolverNo;
    [ObservableProperty] private bool _mostrandoEntrega;
    [ObservableProperty] private double _saldoPendienteEntrega;
    [ObservableProperty] private bool _usarPuntosEntrega;
    [ObservableProperty] private bool _puntosEntregaVisibles;
    /// <summary>
    /// Points discount at delivery: the maximum allowed and the amount actually applied, kept
    /// private and shown through TextoPuntosEntrega.
    /// </summary>
    private double _descuentoPuntosMax;
    private double _descuentoPuntosEntrega;
    [ObservableProperty] private bool _mostrandoConfirmacion;
    [ObservableProperty] private bool _mostrandoAgregarPieza;
    [ObservableProperty] private Pieza? _piezaSeleccionada;
    [ObservableProperty] private bool _agregarPiezaAlInventario;
    [ObservableProperty] private bool _mostrandoFirma;
    [ObservableProperty] private bool _mostrandoCodigo;
    [ObservableProperty] private string? _enlaceSeguimiento;
    [ObservableProperty] private BitmapImage? _qrSeguimiento;
    [ObservableProperty] private bool _mostrandoDocumento;
    [ObservableProperty] private string? _rutaDocumento;
    [ObservableProperty] private bool _documentoImprimible;

    // Editor de cotización.
    [ObservableProperty] private bool _mostrandoCotizacion;
    [ObservableProperty] private bool _mostrandoQr;
    [ObservableProperty] private BitmapImage? _vistaEtiqueta;

    [RelayCommand]
    private void AbrirDiagnosticoUsb()
    {
        // The permission check runs before the host delegate is invoked; if the session lacks
        // VER_ORDENES nothing opens, and a null delegate also makes this a no-op.
        if (!Sesion.Exigir("VER_ORDENES")) return;
        AbrirDiagnostico?.Invoke(Dispositivo);
    }

    [ObservableProperty] private Dispositivo _dispositivo = new();
    [ObservableProperty] private Cliente _cliente = new();
    public ObservableCollection<PiezaOrden> Piezas { get; } = [];
    public ObservableCollection<FotoItem> Fotos { get; } = [];
    public ObservableCollection<HistorialItem> Historial { get; } = [];
    public ObservableCollection<FilaCotizacion> FilasCotizacion { get; } = [];
    public ObservableCollection<CeldaPatron> CeldasPatron { get; } = [];
    public ObservableCollection<Pieza> PiezasInventario { get; } = [];

    /// <summary>
    /// The lock type is compared against the literal codes NINGUNO, PIN, PATRON and CONTRASENA; any
    /// other value is labelled as no lock.
    /// </summary>
    [ObservableProperty] private string _tipoBloqueo = "NINGUNO";
    [ObservableProperty] private string _valorCredencial = string.Empty;
    [ObservableProperty] private string _motivoSinReparacion = string.Empty;
    [ObservableProperty] private bool _devolverEnEfectivo = true;
    [ObservableProperty] private string _montoDevolucion = string.Empty;

    // Cobro en efectivo+tarjeta al entregar: un monto por metodo.
    [ObservableProperty] private string _montoEfectivo = string.Empty;
    [ObservableProperty] private string _montoDigital = string.Empty;
    [ObservableProperty] private string _textoCobro = string.Empty;
    [ObservableProperty] private string _textoCambio = string.Empty;
    [ObservableProperty] private string _textoBotonCobrar = string.Empty;
    [ObservableProperty] private string _textoPuntosEntrega = string.Empty;

    [ObservableProperty] private string _tituloConfirmacion = string.Empty;
    [ObservableProperty] private string _textoConfirmacion = string.Empty;

    [ObservableProperty] private bool _piezaDelInventario = true;
    /// <summary>
    /// Quantity and money inputs are kept as text for the form fields and parsed when the part is
    /// saved.
    /// </summary>
    [ObservableProperty] private string _cantidadPieza = "1";
    [ObservableProperty] private string _nombrePiezaComprada = string.Empty;
    [ObservableProperty] private string _costoPiezaComprada = "0";
    [ObservableProperty] private string _precioPiezaComprada = "0";
    [ObservableProperty] private string _storeUrlEdicion = string.Empty;
    [ObservableProperty] private string _tituloDocumento = string.Empty;
    [ObservableProperty] private string _manoObraCotizacion = string.Empty;
    [ObservableProperty] private string _piezasCotizacion = string.Empty;
    [ObservableProperty] private string _totalCotizacionTexto = string.Empty;
    /// <summary>
    /// Built once per instance from every enum value, so a new label format appears without editing
    /// this list.
    /// </summary>
    public IReadOnlyList<OpcionFormatoEtiqueta> FormatosEtiqueta { get; } =
        Enum.GetValues<FormatoEtiquetaEquipo>()
            .Select(f => new OpcionFormatoEtiqueta(f, EtiquetaEquipo.Texto(f)))
            .ToList();
    /// <summary>
    /// Label format, colour mode and copy count start from the local settings, so they carry over
    /// between orders on this machine.
    /// </summary>
    [ObservableProperty] private FormatoEtiquetaEquipo _formatoEtiqueta = ConfiguracionLocal.EtiquetaEquipoFormato;
    [ObservableProperty] private bool _etiquetaBlancoNegro = ConfiguracionLocal.EtiquetaEquipoBlancoNegro;
    /// <summary>
    /// Changing the copy count refreshes whether the minus and plus commands can run, so their
    /// limits are re-evaluated.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MenosCopiasCommand))]
    [NotifyCanExecuteChangedFor(nameof(MasCopiasCommand))]
    private int _copiasEtiqueta = ConfiguracionLocal.EtiquetaEquipoCopias;

    public DispositivoDetalleViewModel(
        DispositivoRepository dispositivos,
        ClienteRepository clientes,
        EstadoHistorialRepository historial,
        PiezaOrdenRepository piezasOrden,
        PiezaRepository piezas,
        FotoDispositivoRepository fotos,
        CredencialRpcRepository credenciales,
        EmpresaRepository empresa,
        CajaRepository caja)
    {
        _dispositivos = dispositivos;
        _clientes = clientes;
        _historial = historial;
        _piezasOrden = piezasOrden;
        _piezas = piezas;
        _fotos = fotos;
        _credenciales = credenciales;
        _empresa = empresa;
        _caja = caja;
    }

    /// <summary>Se dispara al guardar un cambio (para refrescar la lista detrás).</summary>
    public event EventHandler<Dispositivo>? DispositivoCambiado;

    /// <summary>Se dispara al eliminar la orden (la ventana padre refresca).</summary>
    public event EventHandler<Dispositivo>? DispositivoEliminado;

    /// <summary>El usuario pidió editar: la ventana abre el editor INLINE dentro
    /// de esta misma ventana de detalle (no cierra esta ni abre otra aparte),
    /// con MDI activo dentro del lienzo de la orden.</summary>
    public event EventHandler<Dispositivo>? EditarSolicitado;

    /// <summary>
    /// DO #2 (v1.7.12): abre Diagnostico laptop via delegate inyectado por el
    /// host (MainWindow en App.xaml.cs). Diagnostico laptop es una pantalla
    /// WPF que vive dentro de la misma ventana; abrirla como ventana aparte
    /// hacia que la app pareciera 'cerrada' (solo quedaba la ventana de orden).
    /// Si es null (host sin implementar) se mantiene el boton oculto via
    /// <see cref="DiagnosticoDisponible"/>.
    /// </summary>
    public static Action<Dispositivo>? AbrirDiagnostico { get; set; }
    /// <summary>
    /// Only the presence of the static host delegate is checked, so the button shows or hides for
    /// every instance at once; it is not re-raised when the delegate is set later.
    /// </summary>
    public bool DiagnosticoDisponible => AbrirDiagnostico is not null;

    /// <summary>Se dispara al intentar cerrar; la ventana reacciona.</summary>
    public event EventHandler? CerrarSolicitado;

    /// <summary>
    /// Se dispara al cerrarse la vista. La lista padre rearma su selección
    /// AQUI (y no en CerrarSolicitado): CerrarSolicitado solo pide el cierre y
    /// Close() puede cancelarse (borrador sin guardar que el usuario rechaza);
    /// resetearse ahí habría vaciado la selección con la ventana aún abierta,
    /// dejando los botones de acción inoperantes hasta reabrir.
    /// </summary>
    public event EventHandler? Cerrado;

    /// <summary>Detiene el auto-refresco y avisa que la vista se cerró.</summary>
    public void NotificarCerrado()
    {
        // The timer is stopped before Cerrado is raised so no refresh fires against a view the
        // parent has already released.
        DetenerAutoRefresco();
        Cerrado?.Invoke(this, EventArgs.Empty);
    }

    // Estados como (valor, etiqueta) para los chips del candado.
    public static IReadOnlyList<Opcion> Estados => DispositivosViewModel.EstadosDispositivoOpciones;

    /// <summary>
    /// Trim removes the stray space when brand or model is empty.
    /// </summary>
    public string Titulo => $"{Dispositivo.Marca} {Dispositivo.Modelo}".Trim();
    /// <summary>
    /// A state with no label is shown as its raw code, so a new server-side state still renders.
    /// </summary>
    public string EstadoEtiqueta => DocumentosOrden.EtiquetasEstado.GetValueOrDefault(Dispositivo.Estado, Dispositivo.Estado);
    /// <summary>
    /// Delivered orders are read-only; every other state, including SinReparacion, stays editable.
    /// </summary>
    public bool PuedeEditar => Dispositivo.Estado != "ENTREGADO";
    public bool EsEntregado => Dispositivo.Estado == "ENTREGADO";
    /// <summary>
    /// Tickets are offered only once the repair has a final outcome: finished, not repairable or
    /// delivered.
    /// </summary>
    public bool TicketDisponible => Dispositivo.Estado is "TERMINADO" or "SIN_REPARACION" or "ENTREGADO";
    /// <summary>
    /// RMS: una orden que ya es de garantia no puede generar otra garantia.
    /// </summary>
    public bool PuedeAbrirGarantia => EsEntregado
        && !Dispositivo.EsGarantia;
    /// <summary>
    /// El seguimiento por token ya no existe: el codigo de 6 digitos es el
    /// unico canal, por lo que no hay codigo de seguimiento que mostrar.
    /// </summary>
    public bool TieneCodigoSeguimiento => false;
    /// <summary>
    /// A warranty flag without an origin order number is not treated as a warranty order here,
    /// whereas PuedeAbrirGarantia blocks on the flag alone.
    /// </summary>
    public bool EsOrdenGarantia => Dispositivo.EsGarantia && !string.IsNullOrWhiteSpace(Dispositivo.OtOrigenNumero);

    /// <summary>
    /// Before the company config loads, the symbol defaults to the MXN one.
    /// </summary>
    public string Simbolo => TaxCalculator.SimboloMoneda(_config?.Moneda ?? "MXN");

    // Spec por secciones: el container lee estas listas y el ItemsControl anidado
    // pinta cada sección.
    public IReadOnlyList<FilaDato> DatosEquipo => ConstruirDatosEquipo();
    public IReadOnlyList<FilaDato> DatosOrden => ConstruirDatosOrden();

    /// <summary>
    /// An unknown or empty state falls back to the same grey used for Recibido and Pausado rather
    /// than throwing.
    /// </summary>
    public string ColorEstado => ColoresEstado.GetValueOrDefault(Dispositivo.Estado, "#6B7280");

    /// <summary>
    /// Rebuilt on every read so the selected flag follows the current Estado; each chip takes its
    /// colour from ColoresEstado, with grey for any state not in the table.
    /// </summary>
    public IReadOnlyList<EstadoChip> EstadosChips => Estados
        .Select(e => new EstadoChip(e.Valor, e.Etiqueta, e.Valor == Dispositivo.Estado,
            ColoresEstado.GetValueOrDefault(e.Valor, "#6B7280")))
        .ToList();

    private static readonly IReadOnlyDictionary<string, string> ColoresEstado =
        new Dictionary<string, string>
        {
            [EstadoReparacion.Recibido] = "#6B7280",
            [EstadoReparacion.Diagnosticando] = "#F59E0B",
            [EstadoReparacion.Pausado] = "#6B7280",
            [EstadoReparacion.EsperandoRefaccion] = "#EF4444",
            [EstadoReparacion.EnReparacion] = "#3B82F6",
            [EstadoReparacion.Terminado] = "#22C55E",
            [EstadoReparacion.SinReparacion] = "#EF4444",
            [EstadoReparacion.Entregado] = "#22C55E",
        };

    /// <summary>
    /// Both a lock type and a non-empty value are required; a type set with an empty value counts
    /// as no credential.
    /// </summary>
    public bool TieneCredencial => TipoBloqueo != "NINGUNO" && ValorCredencial.Length > 0;
    public bool EsPatron => TipoBloqueo == "PATRON";
    public string TipoBloqueoEtiqueta => TipoBloqueo switch
    {
        "PIN" => "PIN",
        "PATRON" => "Patrón",
        "CONTRASENA" => "Contraseña",
        _ => "Sin bloqueo",
    };

    /// <summary>
    /// The raw value is only exposed while MostrarCredencial is true, and a pattern never appears
    /// as text, only through the grid cells.
    /// </summary>
    public string CredencialMostrada => MostrarCredencial
        ? (EsPatron ? "Patrón (ver cuadrícula)" : ValorCredencial)
        : (EsPatron ? "Patrón guardado" : "••••••••");

    public bool TieneFirma => FirmaImagen is not null;

    // Las propiedades calculadas siguen a los datos de los que salen: la orden, el cliente, los
    // montos del cobro y de la devolución, la cotización y las opciones de la etiqueta.
    partial void OnDispositivoChanged(Dispositivo value)
    {
        foreach (var n in new[] { nameof(Titulo), nameof(EstadoEtiqueta), nameof(PuedeEditar), nameof(EsEntregado), nameof(TicketDisponible),
                     nameof(PuedeAbrirGarantia), nameof(EsOrdenGarantia), nameof(DatosEquipo), nameof(DatosOrden), nameof(ColorEstado), nameof(EstadosChips) })
            OnPropertyChanged(n);
    }
    partial void OnClienteChanged(Cliente value) { OnPropertyChanged(nameof(TextoSaldoAFavor)); OnPropertyChanged(nameof(TextoAnticipoDe)); }
    partial void OnMontoEfectivoChanged(string value) => RecalcularCobro();
    partial void OnMontoDigitalChanged(string value) => RecalcularCobro();
    partial void OnUsarPuntosEntregaChanged(bool value) => RecalcularCobro();
    partial void OnAnticipoDisponibleChanged(double value) => OnPropertyChanged(nameof(TextoAnticipoDisponible));
    partial void OnMontoDevolucionChanged(string value) => RefrescarDevolucion();
    partial void OnDevolverSiChanged(bool value) => RefrescarDevolucion();
    partial void OnDevolverNoChanged(bool value) => RefrescarDevolucion();
    partial void OnDevolverEnEfectivoChanged(bool value) { OnPropertyChanged(nameof(DevolverEnDigital)); RefrescarDevolucion(); }
    partial void OnManoObraCotizacionChanged(string value) => RecalcularTotalCotizacion();
    partial void OnPiezasCotizacionChanged(string value) => RecalcularTotalCotizacion();
    partial void OnFormatoEtiquetaChanged(FormatoEtiquetaEquipo value) { OnPropertyChanged(nameof(AltoVistaEtiqueta)); ActualizarVistaEtiqueta(); }
    partial void OnEtiquetaBlancoNegroChanged(bool value) => ActualizarVistaEtiqueta();
    partial void OnMostrarCredencialChanged(bool value) => OnPropertyChanged(nameof(CredencialMostrada));
    partial void OnFirmaImagenChanged(BitmapImage? value) => OnPropertyChanged(nameof(TieneFirma));

    /// <summary>
    /// Ruta local del PNG de firma de la orden; null si la orden no tiene SyncId.
    /// </summary>
    private string? RutaFirmaLegada => Dispositivo.SyncId is { Length: > 0 } sync
        ? ConfiguracionLocal.RutaFirma(sync)
        : null;

    /// <summary>
    /// Firma del cliente en memoria (PNG). Null mientras no se haya cargado.
    /// </summary>
    private byte[]? FirmaPng { get; set; }
}

/*
 * View model for the spare-parts inventory screen. It loads parts and suppliers from the
 * repositories and keeps every part in _todos, and AplicarFiltro copies a searched,
 * stock-filtered, name-sorted subset into Piezas for display. It also runs the create/edit form, a
 * purchase-payment step and a stock-movements panel. Creating a part with initial stock takes two
 * passes through GuardarAsync: the first opens the payment step and returns, then
 * ConfirmarPagoCompraAsync sets the confirmation flags and calls it again to persist. After each
 * change to _todos, RecalcularEstadisticas and AplicarFiltro are rerun so the counters and the
 * visible list agree.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class PiezasViewModel : ObservableObject, IFormularioDialogo
{
    private readonly PiezaRepository _repo;
    private readonly ProveedorRepository _proveedorRepo;
    /// <summary>
    /// Optional; when null, GuardarAsync writes no cash movement even if "pay now" was chosen.
    /// </summary>
    private readonly CajaRepository? _caja;
    /// <summary>
    /// Null means the form creates a new part; non-null means GuardarAsync overwrites this same
    /// instance and sends it to ActualizarAsync.
    /// </summary>
    private Pieza? _piezaEnEdicion;

    public PiezasViewModel(PiezaRepository repo, ProveedorRepository proveedorRepo, CajaRepository? caja = null)
    {
        _repo = repo;
        _proveedorRepo = proveedorRepo;
        _caja = caja;
    }

    /// <summary>
    /// Visible projection, rebuilt by AplicarFiltro; EliminarAsync is the only place that removes
    /// from it directly.
    /// </summary>
    public ObservableCollection<Pieza> Piezas { get; } = new();
    public ObservableCollection<Proveedor> Proveedores { get; } = new();
    public ObservableCollection<MovimientoPieza> Movimientos { get; } = new();
    /// <summary>
    /// Master list of every loaded part; statistics are computed from it, so search and stock
    /// filters never change the counters.
    /// </summary>
    private readonly List<Pieza> _todos = new();

    /// <summary>Tipos de refacción ofrecidos en el formulario.</summary>
    public static IReadOnlyList<Opcion> TiposPiezaOpciones { get; } = new Opcion[]
    {
        new("ORIGINAL", "Original"),
        new("COMPATIBLE", "Compatible"),
        new("USADA", "Usada")
    };

    /// <summary>
    /// Form inputs are kept as strings and parsed with the invariant culture only when saving; text
    /// that fails to parse becomes 0.
    /// </summary>
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _modoEdicion;
    [ObservableProperty] private bool _mostrandoFormulario;
    [ObservableProperty] private string _nuevoNombre = string.Empty;
    [ObservableProperty] private string _nuevaDescripcion = string.Empty;
    [ObservableProperty] private string _nuevaCategoria = "General";
    [ObservableProperty] private string _nuevoTipoPieza = "ORIGINAL";
    /// <summary>
    /// These defaults must match the ones LimpiarFormulario restores.
    /// </summary>
    [ObservableProperty] private string _nuevoStockMinimo = "1";

    /// <summary>
    /// Unidades con las que nace el registro (p. ej. 4 original + 4 compatible). Al
    /// guardar quedan como movimiento de entrada y, si se pagan ahora, como salida
    /// de caja.
    /// </summary>
    [ObservableProperty] private string _nuevoStockInicial = "0";

    /// <summary>
    /// Paso intermedio entre guardar y pagar: con una pieza recién capturada se elige
    /// cómo se liquida la compra.
    /// </summary>
    [ObservableProperty] private bool _mostrandoPagoCompra;
    [ObservableProperty] private string _pagoNombre = string.Empty;
    [ObservableProperty] private string _pagoDetalle = string.Empty;
    [ObservableProperty] private string _pagoTotalTexto = string.Empty;
    /// <summary>
    /// Numeric total that drives PagoHayMonto; PagoTotalTexto is its display form.
    /// </summary>
    [ObservableProperty] private double _pagoTotal;
    /// <summary>Opciones del paso de pago; con monto cero nace marcada "Ya pagada".</summary>
    [ObservableProperty] private bool _pagoYaPagada;
    [ObservableProperty] private bool _pagoAhora;
    [ObservableProperty] private bool _pagoEfectivo = true;
    [ObservableProperty] private bool _pagoTransferencia;
    [ObservableProperty] private bool _pagoTarjeta;

    // Un total en cero es un dato real (mercancía de garantía, donación); se confirma
    // con "Ya pagada" sin mover la caja. Pagar ahora exige un monto mayor a cero.
    public bool PagoHayMonto => PagoTotal > 0.009;
    /// <summary>
    /// Example: with a total of 0, only "Ya pagada" can confirm; with 50, either option can.
    /// </summary>
    public bool PuedeConfirmarPago => PagoYaPagada || (PagoAhora && PagoHayMonto);
    /// <summary>
    /// Only PagoEfectivo is checked, so transfer and card both show the digital-cash wording.
    /// </summary>
    public string PagoAyuda => PagoEfectivo
        ? $"Se descontarán {PagoTotalTexto} de la caja de efectivo"
        : $"Se descontarán {PagoTotalTexto} de la caja digital";
    public string TextoBotonPago => PagoAhora
        ? $"Guardar y pagar {PagoTotalTexto}"
        : PagoYaPagada
            ? "Guardar sin mover la caja"
            : "Elige una opción";

    /// <summary>
    /// These properties are computed and have no backing field, so their change notifications must
    /// be raised by hand whenever an input changes.
    /// </summary>
    private void RefrescarPago()
    {
        OnPropertyChanged(nameof(PuedeConfirmarPago));
        OnPropertyChanged(nameof(PagoAyuda));
        OnPropertyChanged(nameof(TextoBotonPago));
        OnPropertyChanged(nameof(PagoHayMonto));
    }

    /// <summary>
    /// The two options exclude each other: setting one to true clears the other, while setting one
    /// to false leaves the other as it was.
    /// </summary>
    partial void OnPagoYaPagadaChanged(bool value) { if (value) PagoAhora = false; RefrescarPago(); }
    partial void OnPagoAhoraChanged(bool value) { if (value) PagoYaPagada = false; RefrescarPago(); }
    partial void OnPagoEfectivoChanged(bool value) => RefrescarPago();
    partial void OnPagoTransferenciaChanged(bool value) => RefrescarPago();
    partial void OnPagoTarjetaChanged(bool value) => RefrescarPago();

    /// <summary>
    /// Example: 4 units at cost "12.5" gives PagoTotal 50, detail "4 unidades × $12.50" and text
    /// "$50.00"; a cost of 0 gives a total of 0, so "Ya pagada" starts checked.
    /// </summary>
    private void AbrirPagoCompra(int unidades)
    {
        var costo = ParsearDouble(NuevoCostoUnitario);
        PagoNombre = NuevoNombre.Trim();
        PagoTotal = unidades * costo;
        // The plural is built by appending "es" to "unidad" when the count is not 1.
        PagoDetalle = $"{unidades} unidad{(unidades == 1 ? "" : "es")} × ${costo.ToString("0.00", CultureInfo.InvariantCulture)}";
        PagoTotalTexto = "$" + PagoTotal.ToString("0.00", CultureInfo.InvariantCulture);
        // "Ya pagada" nace marcado cuando el total es cero: registrarlo como efectivo
        // movería la caja por nada. Los descuentos y piezas de garantía suelen ser así.
        PagoAhora = false;
        // PagoHayMonto reads the PagoTotal assigned above, so the total must be set first.
        PagoYaPagada = !PagoHayMonto;
        PagoEfectivo = true;
        PagoTransferencia = PagoTarjeta = false;
        // Called explicitly because the text and total changes above do not notify the computed
        // properties, and the option handlers do not fire if their values did not change.
        RefrescarPago();
        MostrandoPagoCompra = true;
    }

    /// <summary>
    /// Only hides the step; the form keeps its data, and because _pagoConfirmado stays false the
    /// next save reopens the step.
    /// </summary>
    [RelayCommand]
    private void CancelarPagoCompra() => MostrandoPagoCompra = false;

    [RelayCommand]
    private async Task ConfirmarPagoCompraAsync()
    {
        if (!PuedeConfirmarPago)
        {
            return;
        }

        MostrandoPagoCompra = false;
        _pagoConfirmado = true;
        // CASH takes precedence when PagoEfectivo is set, then CARD, otherwise TRANSFER; "Ya
        // pagada" stores null, which later skips the cash expense.
        _metodoPagoConfirmado = PagoAhora
            ? PagoEfectivo ? "CASH" : PagoTarjeta ? "CARD" : "TRANSFER"
            : null;
        // GuardarAsync's finally block resets both flags, so they apply to this one save only.
        await GuardarAsync();
    }
    /// <summary>
    /// Read by both AbrirPagoCompra and GuardarAsync, so the payment step and the saved part use
    /// the same unit cost.
    /// </summary>
    [ObservableProperty] private string _nuevoCostoUnitario = "0";
    [ObservableProperty] private string _nuevoPrecioVenta = "0";
    [ObservableProperty] private string _nuevaUnidad = "pieza";
    [ObservableProperty] private Proveedor? _proveedorSeleccionado;
    /// <summary>
    /// Counters over _todos, refreshed by RecalcularEstadisticas.
    /// </summary>
    [ObservableProperty] private int _totalPiezas;
    [ObservableProperty] private int _piezasStockBajo;
    [ObservableProperty] private int _piezasAgotadas;
    [ObservableProperty] private double _valorTotalInventario;
    [ObservableProperty] private bool _soloStockBajo;
    [ObservableProperty] private bool _soloAgotadas;
    /// <summary>
    /// Set only by ConfirmarPagoCompraAsync, it lets the second GuardarAsync pass get past the
    /// payment step.
    /// </summary>
    private bool _pagoConfirmado;
    private string? _metodoPagoConfirmado;

    /// <summary>
    /// Estado del botón de filtro rápido: "" (Todos), "bajo" o "agotadas".
    /// Solo lectura; los clics pasan por <see cref="FiltrarStock"/>.
    /// </summary>
    public string FiltroRapido =>
        SoloAgotadas ? "agotadas" : SoloStockBajo ? "bajo" : string.Empty;

    [RelayCommand]
    private void FiltrarStock(string modo)
    {
        SoloStockBajo = modo == "bajo";
        SoloAgotadas = modo == "agotadas";
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        // Each assignment triggers its own refilter through the change handlers.
        SearchText = string.Empty;
        SoloStockBajo = false;
        SoloAgotadas = false;
    }

    [RelayCommand]
    private Task ExportarRespaldoAsync()
        => Services.RespaldoUi.ExportarAsync(new[] { PelriVik.Core.Respaldo.ModuloRespaldo.Refacciones }, "Refacciones");

    [RelayCommand]
    private async Task ImportarRespaldoAsync()
    {
        // The list is reloaded only when the import reports success.
        if (await Services.RespaldoUi.ImportarAsync(new[] { PelriVik.Core.Respaldo.ModuloRespaldo.Refacciones }, false))
        {
            await CargarAsync();
        }
    }

    partial void OnSearchTextChanged(string value) => AplicarFiltro();
    partial void OnSoloStockBajoChanged(bool value)
    {
        // FiltroRapido is computed, so the view needs this notification to update the highlighted
        // button.
        OnPropertyChanged(nameof(FiltroRapido));
        AplicarFiltro();
    }
    partial void OnSoloAgotadasChanged(bool value)
    {
        OnPropertyChanged(nameof(FiltroRapido));
        AplicarFiltro();
    }

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Reentrancy guard; a load requested while another busy operation runs is dropped, not
        // queued.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Catálogo de proveedores (activos) para la lista desplegable del formulario.
            var todosProveedores = await _proveedorRepo.ListarAsync();
            // The lookup includes inactive suppliers, while Proveedores below holds only active
            // ones, so ProveedorDe can still resolve an inactive assignment.
            _proveedoresPorId.Clear();
            foreach (var prov in todosProveedores.Where(p => p.Id != null))
            {
                _proveedoresPorId[prov.Id!.Value] = prov;
            }

            Proveedores.Clear();
            foreach (var prov in todosProveedores.Where(p => p.Activo))
            {
                Proveedores.Add(prov);
            }

            var lista = await _repo.ListarAsync();
            // Cargar un respaldo sustituye el maestro completo; la lista en pantalla
            // debe reemplazarse con él o se quedan filas de la base anterior.
            _todos.Clear();
            _todos.AddRange(lista);
            // Statistics come from the fresh master list before the visible list is rebuilt.
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            // On failure, each collection keeps whatever state it reached before the failing step.
            ErrorMessage = "No se pudo cargar el inventario de piezas: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void AplicarFiltro()
    {
        // Filters combine as AND. The search matches name, part code or CodigoPelrivik (null
        // treated as empty) without regard to case; for example, "fre" matches "Freno".
        IEnumerable<Pieza> filtrados = _todos;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var texto = SearchText.Trim();
            filtrados = filtrados.Where(p =>
                p.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                p.CodigoPieza.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                (p.CodigoPelrivik ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase));
        }
        if (SoloStockBajo)
        {
            // Stock equal to the minimum counts as low: stock 1 with minimum 1 is included.
            filtrados = filtrados.Where(p => p.StockActual <= p.StockMinimo);
        }
        if (SoloAgotadas)
        {
            filtrados = filtrados.Where(p => p.StockActual <= 0);
        }

        // The collection is cleared and refilled rather than diffed, so the view is rebuilt after
        // each filter change.
        Piezas.Clear();
        foreach (var p in filtrados.OrderBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase))
        {
            Piezas.Add(p);
        }
    }

    private void RecalcularEstadisticas()
    {
        TotalPiezas = _todos.Count;
        PiezasStockBajo = _todos.Count(p => p.StockActual <= p.StockMinimo);
        PiezasAgotadas = _todos.Count(p => p.StockActual <= 0);
        // Stock times unit cost summed: parts with 3 × 10 and 2 × 5 give 40.
        ValorTotalInventario = _todos.Sum(p => p.StockActual * p.CostoUnitario);
    }

    /// <summary>
    /// Filled by CargarAsync; ProveedorDe and the edit form depend on it being loaded first.
    /// </summary>
    private readonly Dictionary<long, Proveedor> _proveedoresPorId = new();

    /// <summary>
    /// Resuelve el proveedor asignado a la refacción (si lo tiene) para armar el pedido.
    /// </summary>
    private Proveedor? ProveedorDe(Pieza pieza)
        => pieza.ProveedorId is { } id && _proveedoresPorId.TryGetValue(id, out var proveedor)
            ? proveedor
            : null;

    /// <summary>
    /// Destino de pedido de la pieza según su proveedor asignado y el nombre de la refacción.
    /// </summary>
    public PelriVik.Core.PedidoProveedor.Destino? DestinoPedido(Pieza pieza)
        => PelriVik.Core.PedidoProveedor.Resolver(ProveedorDe(pieza), pieza.Nombre);

    /// <summary>Motivo por el que una refacción carece de sitio de pedido; null si lo tiene.</summary>
    public string? MotivoSinPedido(Pieza pieza)
        => PelriVik.Core.PedidoProveedor.MotivoSinDestino(ProveedorDe(pieza));

    [RelayCommand]
    private void PedirRefaccion(Pieza? pieza)
    {
        // No destination means no action; MotivoSinPedido lets the view explain why.
        if (pieza == null) return;
        var destino = DestinoPedido(pieza);
        if (destino == null) return;
        // A failure to open the supplier page is reported in ErrorMessage rather than thrown.
        try { PelriVik.Windows.App.Services.Compartir.Abrir(destino.Url); }
        catch (Exception ex) { ErrorMessage = "No se pudo abrir la página del proveedor: " + ex.Message; }
    }

    [RelayCommand]
    private void EditarPieza(Pieza? pieza)
    {
        // Editar exige el permiso de inventario; el resto consulta.
        if (!PelriVik.Windows.App.Services.Sesion.Exigir("EDITAR_INVENTARIO"))
        {
            // The permission check runs before the null check, so a denied user gets no further.
            return;
        }
        if (pieza == null) return;
        // Holding this instance lets GuardarAsync update it in place.
        _piezaEnEdicion = pieza;
        NuevoNombre = pieza.Nombre;
        NuevaDescripcion = pieza.Descripcion;
        NuevaCategoria = pieza.Categoria;
        NuevoTipoPieza = pieza.TipoPieza;
        // Numbers are written with the invariant culture so ParsearEntero and ParsearDouble read
        // them back unchanged, for example 12.5 as "12.5".
        NuevoStockMinimo = pieza.StockMinimo.ToString(CultureInfo.InvariantCulture);
        NuevoCostoUnitario = pieza.CostoUnitario.ToString(CultureInfo.InvariantCulture);
        NuevoPrecioVenta = pieza.PrecioVenta.ToString(CultureInfo.InvariantCulture);
        // NuevoStockInicial is left alone here because it is only used when creating.
        NuevaUnidad = pieza.Unidad;
        // A supplier missing from Proveedores, such as an inactive one, is added to the list so the
        // selection keeps it.
        ProveedorSeleccionado = Proveedores.FirstOrDefault(p => p.Id == pieza.ProveedorId);
        if (ProveedorSeleccionado == null && ProveedorDe(pieza) is { } asignado)
        {
            Proveedores.Add(asignado);
            ProveedorSeleccionado = asignado;
        }
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void NuevoRegistro()
    {
        if (!PelriVik.Windows.App.Services.Sesion.Exigir("EDITAR_INVENTARIO"))
        {
            return;
        }
        // LimpiarFormulario also hides the panel, so it must be shown again afterwards.
        LimpiarFormulario();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarEdicion() => LimpiarFormulario();

    /// <summary>
    /// Cierra el panel de alta/edición descartando lo capturado. Lo invoca la vista
    /// tras el cuadro de confirmación (Esc o clic fuera).
    /// </summary>
    public void CerrarFormulario() => LimpiarFormulario();

    /// <summary>
    /// Restores the same defaults as the field initializers. The payment flags are not touched
    /// here; GuardarAsync's finally block resets them.
    /// </summary>
    private void LimpiarFormulario()
    {
        _piezaEnEdicion = null;
        ModoEdicion = false;
        MostrandoFormulario = false;
        NuevoNombre = string.Empty;
        NuevaDescripcion = string.Empty;
        NuevaCategoria = "General";
        NuevoTipoPieza = "ORIGINAL";
        NuevoStockMinimo = "1";
        NuevoStockInicial = "0";
        NuevoCostoUnitario = "0";
        NuevoPrecioVenta = "0";
        NuevaUnidad = "pieza";
        ProveedorSeleccionado = null;
    }

    public string TituloFormulario => ModoEdicion ? "Editar refacción" : "Nueva refacción";

    /// <summary>
    /// Empty or unparsable text yields 0; NumberStyles.Any also accepts signs, currency symbols and
    /// group separators.
    /// </summary>
    private static double ParsearDouble(string valor) =>
        double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0d;

    private static int ParsearEntero(string valor) =>
        int.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : 0;

    [RelayCommand]
    private async Task GuardarAsync()
    {
        // A blank name makes the save a silent no-op.
        if (IsBusy || string.IsNullOrWhiteSpace(NuevoNombre)) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (_piezaEnEdicion == null)
            {
                // Negative initial stock is clamped to 0.
                var stockInicial = Math.Max(0, ParsearEntero(NuevoStockInicial));
                if (stockInicial > 0 && !_pagoConfirmado)
                {
                    // First pass: open the payment step and return; the finally block still clears
                    // IsBusy and the flags.
                    AbrirPagoCompra(stockInicial);
                    return;
                }

                // StockActual starts at 0 because the initial units are added below as an entry
                // movement, so they appear in the history.
                var nueva = new Pieza
                {
                    Nombre = NuevoNombre.Trim(),
                    Descripcion = NuevaDescripcion.Trim(),
                    Categoria = string.IsNullOrWhiteSpace(NuevaCategoria) ? "General" : NuevaCategoria.Trim(),
                    TipoPieza = NuevoTipoPieza,
                    StockActual = 0,
                    StockMinimo = ParsearEntero(NuevoStockMinimo),
                    CostoUnitario = ParsearDouble(NuevoCostoUnitario),
                    PrecioVenta = ParsearDouble(NuevoPrecioVenta),
                    Unidad = string.IsNullOrWhiteSpace(NuevaUnidad) ? "pieza" : NuevaUnidad.Trim(),
                    ProveedorId = ProveedorSeleccionado?.Id
                };
                var creada = await _repo.CrearAsync(nueva, false);
                if (stockInicial > 0)
                {
                    // The returned part replaces creada, so _todos receives the version with the
                    // stock included.
                    creada = await _repo.RegistrarEntradaAsync(
                        creada, stockInicial, nueva.CostoUnitario, "Stock inicial", nueva.ProveedorId);
                }
                _todos.Add(creada);

                // Si las unidades se pagan al crear, la compra sale de la caja elegida.
                var total = stockInicial * nueva.CostoUnitario;
                // An expense is written only when "pay now" chose a method, the total is positive,
                // a cash repository exists and the new part has an id to reference.
                if (_metodoPagoConfirmado is { } metodo && total > 0 && _caja != null
                    && creada.Id is { } movId)
                {
                    try
                    {
                        await _caja.InsertarMovimientoAsync(
                            "EXPENSE",
                            metodo,
                            total,
                            movId,
                            nueva.Nombre,
                            "default");
                    }
                    catch (Exception exCaja)
                    {
                        // The part already exists, so the form is still cleared below and only the
                        // cash entry is reported as missing.
                        ErrorMessage = "La pieza se creó, pero no se pudo registrar el pago en la caja: " + exCaja.Message;
                    }
                }
            }
            else
            {
                // The instance edited here is the same object referenced from _todos and Piezas.
                _piezaEnEdicion.Nombre = NuevoNombre.Trim();
                _piezaEnEdicion.Descripcion = NuevaDescripcion.Trim();
                _piezaEnEdicion.Categoria = string.IsNullOrWhiteSpace(NuevaCategoria) ? "General" : NuevaCategoria.Trim();
                _piezaEnEdicion.TipoPieza = NuevoTipoPieza;
                _piezaEnEdicion.StockMinimo = ParsearEntero(NuevoStockMinimo);
                _piezaEnEdicion.CostoUnitario = ParsearDouble(NuevoCostoUnitario);
                _piezaEnEdicion.PrecioVenta = ParsearDouble(NuevoPrecioVenta);
                _piezaEnEdicion.Unidad = string.IsNullOrWhiteSpace(NuevaUnidad) ? "pieza" : NuevaUnidad.Trim();
                _piezaEnEdicion.ProveedorId = ProveedorSeleccionado?.Id;
                var actualizada = await _repo.ActualizarAsync(_piezaEnEdicion);
                // The repository's returned object replaces the entry with the same Id; if none is
                // found, _todos is left as it was.
                var indice = _todos.FindIndex(p => p.Id == actualizada.Id);
                if (indice >= 0)
                {
                    _todos[indice] = actualizada;
                }
            }

            // The form is cleared only on success, and then the counters and visible list are
            // refreshed.
            LimpiarFormulario();
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            // _piezaEnEdicion is still set here because LimpiarFormulario was not reached, so it
            // picks the right message.
            ErrorMessage = _piezaEnEdicion == null
                ? "No se pudo crear la pieza: " + ex.Message
                : "No se pudo actualizar la pieza: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Resetting the flags makes any later creation with stock go through the payment step
            // again.
            _pagoConfirmado = false;
            _metodoPagoConfirmado = null;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(Pieza? pieza)
    {
        if (!PelriVik.Windows.App.Services.Sesion.Exigir("EDITAR_INVENTARIO"))
        {
            return;
        }
        // The permission check comes first, then the busy and null guards.
        if (IsBusy || pieza == null) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _repo.EliminarAsync(pieza);
            // Removing from both lists directly keeps the current filter and order without a
            // rebuild.
            _todos.Remove(pieza);
            Piezas.Remove(pieza);
            RecalcularEstadisticas();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar la pieza: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Panel de movimientos / entradas de stock.
    [ObservableProperty] private Pieza? _piezaMovimientos;
    /// <summary>
    /// Separate from IsBusy, so panel operations and form saves do not block each other.
    /// </summary>
    [ObservableProperty] private bool _movimientosBusy;
    [ObservableProperty] private string _cantidadMovimiento = "1";
    [ObservableProperty] private string _costoMovimiento = "0";
    [ObservableProperty] private string _notaMovimiento = string.Empty;

    [RelayCommand]
    private async Task VerMovimientosAsync(Pieza? pieza)
    {
        // Parts without an id have no history to load.
        if (pieza?.Id == null) return;
        PiezaMovimientos = pieza;
        CantidadMovimiento = "1";
        // The entry cost defaults to the part's current unit cost.
        CostoMovimiento = pieza.CostoUnitario.ToString(CultureInfo.InvariantCulture);
        NotaMovimiento = string.Empty;
        MovimientosBusy = true;
        ErrorMessage = null;
        try
        {
            var lista = await _repo.ListarMovimientosAsync(pieza.Id.Value);
            Movimientos.Clear();
            foreach (var m in lista)
            {
                Movimientos.Add(m);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar el historial de movimientos: " + ex.Message;
        }
        finally
        {
            MovimientosBusy = false;
        }
    }

    [RelayCommand]
    private void CerrarMovimientos()
    {
        // Clearing the selected part closes the panel, and the history is emptied with it.
        PiezaMovimientos = null;
        Movimientos.Clear();
    }

    [RelayCommand]
    private async Task RegistrarEntradaAsync()
    {
        if (!PelriVik.Windows.App.Services.Sesion.Exigir("EDITAR_INVENTARIO"))
        {
            return;
        }
        if (MovimientosBusy || PiezaMovimientos == null) return;
        var cantidad = ParsearEntero(CantidadMovimiento);
        // Zero, negative or unparsable quantities return silently.
        if (cantidad <= 0) return;
        MovimientosBusy = true;
        ErrorMessage = null;
        try
        {
            // Unlike creation, this entry records no supplier and writes no cash movement.
            var actualizada = await _repo.RegistrarEntradaAsync(
                PiezaMovimientos, cantidad, ParsearDouble(CostoMovimiento), NotaMovimiento.Trim(), null);
            var indice = _todos.FindIndex(p => p.Id == actualizada.Id);
            if (indice >= 0)
            {
                _todos[indice] = actualizada;
            }
            // The returned part replaces the panel's part so its new stock is shown.
            PiezaMovimientos = actualizada;
            NotaMovimiento = string.Empty;

            // The history is reloaded from the repository instead of appending locally.
            var lista = await _repo.ListarMovimientosAsync(actualizada.Id!.Value);
            Movimientos.Clear();
            foreach (var m in lista)
            {
                Movimientos.Add(m);
            }
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo registrar la entrada de stock: " + ex.Message;
        }
        finally
        {
            MovimientosBusy = false;
        }
    }

    [RelayCommand]
    private async Task AjustarStockAsync()
    {
        if (!PelriVik.Windows.App.Services.Sesion.Exigir("EDITAR_INVENTARIO"))
        {
            return;
        }
        if (MovimientosBusy || PiezaMovimientos == null) return;
        // Here the quantity field is the target stock level, not a change: entering 7 sets stock
        // to 7, and unparsable text becomes 0.
        var nuevoStock = ParsearEntero(CantidadMovimiento);
        MovimientosBusy = true;
        ErrorMessage = null;
        try
        {
            var actualizada = await _repo.AjustarStockAsync(
                PiezaMovimientos, nuevoStock, NotaMovimiento.Trim());
            var indice = _todos.FindIndex(p => p.Id == actualizada.Id);
            if (indice >= 0)
            {
                _todos[indice] = actualizada;
            }
            PiezaMovimientos = actualizada;
            NotaMovimiento = string.Empty;

            // The history is reloaded as in RegistrarEntradaAsync, then the counters and visible
            // list are refreshed.
            var lista = await _repo.ListarMovimientosAsync(actualizada.Id!.Value);
            Movimientos.Clear();
            foreach (var m in lista)
            {
                Movimientos.Add(m);
            }
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo ajustar el stock: " + ex.Message;
        }
        finally
        {
            MovimientosBusy = false;
        }
    }
}

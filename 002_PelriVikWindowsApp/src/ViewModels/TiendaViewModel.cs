/*
 * Runs a point-of-sale screen. CargarAsync loads company settings, active accessories, parts,
 * variants, customers and past sales into in-memory lists, and the catalog, the top-seller
 * suggestions and today's history totals are built from those lists. Products reach the cart by
 * click, typed code or scanner, and every cart change runs RecalcularTotales, which applies a
 * percentage or fixed discount, point redemption and tax in that order. ConfirmarVentaAsync splits
 * the cart into an accessory sale and a parts sale, shares discount and tax between them by
 * subtotal, deducts stock, records credit debt and points, builds a receipt, clears the cart and
 * reloads. Photos download in the background, and a generation counter discards results from any
 * pass that a newer load has replaced.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Converters;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Punto de venta: catálogo, búsqueda, carrito y cobro. Descuenta stock y registra ventas.</summary>
public sealed partial class TiendaViewModel : ObservableObject, IReceptorEscaner
{
    private readonly AccesorioRepository _accesorios;
    private readonly AccesorioVarianteRepository _variantes;
    private readonly PiezaRepository _piezas;
    private readonly VentaRepository _ventas;
    private readonly ClienteRepository _clientes;
    private readonly EmpresaRepository _empresa;
    /// <summary>
    /// Snapshots of active records from the last CargarAsync. Search, scanning and suggestions read
    /// these lists, not the repositories, so they stay stale until the next reload.
    /// </summary>
    private readonly List<Accesorio> _todosAccesorios = [];
    private readonly List<AccesorioVariante> _todasVariantes = [];
    private readonly List<Pieza> _todasPiezas = [];
    /// <summary>
    /// Reservation count per accessory id, read by ProductoDe when it builds each product.
    /// </summary>
    private readonly Dictionary<long, int> _apartadosPorAccesorio = [];
    /// <summary>
    /// Decoded thumbnails keyed by photo path. Reloads keep them, so CargarFotosAsync only fetches
    /// paths that are not cached yet.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Media.ImageSource> _fotos = [];
    /// <summary>
    /// Sales from the last load, kept so the photo pass can rebuild suggestions without fetching
    /// them again.
    /// </summary>
    private List<VentaConItems> _ultimasVentas = [];
    /// <summary>
    /// Generation number. Each CargarFotosAsync increments it, and a pass whose number no longer
    /// matches drops its results.
    /// </summary>
    private int _cargaFotosId;
    private EmpresaConfig? _config;
    /// <summary>
    /// Receipt header data, filled once by DatosEmpresaAsync and never reset in this class.
    /// </summary>
    private DatosEmpresaDocumento? _datosEmpresa;
    /// <summary>
    /// _puntosVigentes is the selected customer's redeemable balance. _puntosUsados is how many
    /// points the current discount uses; RecalcularTotales computes it and checkout reads it.
    /// </summary>
    private double _puntosVigentes;
    private double _puntosUsados;

    public TiendaViewModel(AccesorioRepository accesorios, AccesorioVarianteRepository variantes, PiezaRepository piezas, VentaRepository ventas, ClienteRepository clientes, EmpresaRepository empresa)
    {
        _accesorios = accesorios;
        _variantes = variantes;
        _piezas = piezas;
        _ventas = ventas;
        _clientes = clientes;
        _empresa = empresa;
        // Adding, removing or clearing lines recalculates the totals. Quantity edits on existing
        // lines are caught by the per-line handler that AgregarProducto attaches.
        Carrito.CollectionChanged += (_, _) => RecalcularTotales();
    }

    public ObservableCollection<ProductoTienda> Catalogo { get; } = [];

    public ObservableCollection<ProductoTienda> Sugeridos { get; } = [];

    public ObservableCollection<LineaCarrito> Carrito { get; } = [];

    public ObservableCollection<Cliente> Clientes { get; } = [];

    /// <summary>Apartes activos de la tienda.</summary>
    public ObservableCollection<string> ApartadosActivos { get; } = [];

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busqueda = string.Empty;
    [ObservableProperty] private string _categoriaSeleccionada = string.Empty;
    [ObservableProperty] private string _tituloCatalogo = "Catálogo";
    [ObservableProperty] private Cliente? _clienteSeleccionado;
    /// <summary>
    /// At most one of DescuentoPct and DescuentoMonto holds text, because each change handler
    /// blanks the other.
    /// </summary>
    [ObservableProperty] private string _descuentoPct = string.Empty;
    [ObservableProperty] private string _descuentoMonto = string.Empty;
    /// <summary>
    /// Payment code. CASH enables change calculation and CREDITO turns the sale into customer debt.
    /// </summary>
    [ObservableProperty] private string _metodoPago = "CASH";
    [ObservableProperty] private string _efectivoRecibido = string.Empty;
    /// <summary>
    /// These computed amounts are written only by RecalcularTotales.
    /// </summary>
    [ObservableProperty] private double _subtotal;
    [ObservableProperty] private double _descuento;
    [ObservableProperty] private double _impuesto;
    [ObservableProperty] private double _total;
    [ObservableProperty] private double _cambio;
    [ObservableProperty] private bool _impuestoActivo;
    [ObservableProperty] private string _etiquetaImpuesto = "Impuesto";
    [ObservableProperty] private int _articulosEnCarrito;

    /// <summary>
    /// The formatted text property is notified along with the value so that bindings to it refresh.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(TotalHoyTexto))]
    [ObservableProperty]
    private double _totalHoy;

    [NotifyPropertyChangedFor(nameof(GananciaHoyTexto))]
    [ObservableProperty]
    private double _gananciaHoy;
    [ObservableProperty] private int _ventasHoy;

    [ObservableProperty] private bool _usarPuntos;
    [ObservableProperty] private bool _puntosDisponiblesVisibles;
    [ObservableProperty] private double _descuentoPuntos;
    [ObservableProperty] private string _textoPuntosCliente = string.Empty;

    /// <summary>Total del día con formato de moneda.</summary>
    public string TotalHoyTexto => TotalHoy.ToString("C2");

    /// <summary>Ganancia del día en la misma línea que el total.</summary>
    public string GananciaHoyTexto => GananciaHoy.ToString("C2");

    /// <summary>
    /// Not observable by itself; CargarSugeridos raises its change notification.
    /// </summary>
    public bool HaySugeridos => Sugeridos.Count > 0;

    /// <summary>Métodos de pago del POS. El crédito sólo existe aquí: cobrar no registra pago en efectivo sino un saldo en el cliente.</summary>
    public IReadOnlyList<Opcion> MetodosPago { get; } = Dialogos.MetodosPago
        .Append(new Opcion("CREDITO", "A crédito")).ToArray();

    public bool EsEfectivo => MetodoPago == "CASH";

    public bool EsCredito => MetodoPago == "CREDITO";

    /// <summary>
    /// The empty value means all categories. AplicarCatalogo looks up the title with First, so the
    /// selected category must be one of these values.
    /// </summary>
    public IReadOnlyList<Opcion> Categorias { get; } =
        new[] { new Opcion(string.Empty, "Todos") }.Concat(AccesoriosViewModel.CategoriasOpciones).ToArray();

    private async Task RefrescarClienteAsync(long id)
    {
        // Fetches the customer again to get fresh point balances after selection. Any failure
        // keeps the balances already loaded.
        try
        {
            // Sólo se actualiza si sigue siendo el seleccionado.
            var actualizado = await _clientes.ObtenerPorIdAsync(id);
            // The id check drops a late answer if the user has already picked another customer.
            if (actualizado is null || ClienteSeleccionado?.Id != id) return;
            // Only the point fields are copied onto the selected instance, so the selected object
            // and its bindings stay the same.
            ClienteSeleccionado!.Puntos = actualizado.Puntos;
            ClienteSeleccionado.PuntosAnio = actualizado.PuntosAnio;
            ActualizarPuntosCliente();
        }
        catch
        {
            // El POS ya cargó con un valor; una actualización fallida no debe interrumpir la venta.
        }
    }

    private void ActualizarPuntosCliente()
    {
        var cliente = ClienteSeleccionado;
        // The label shows the redeemable points next to their money value as computed by
        // Puntos.Dinero.
        _puntosVigentes = cliente is null ? 0 : Puntos.Vigentes(cliente);
        // Redemption is offered only with a customer selected and points enabled in settings.
        // RecalcularTotales also requires this flag, so hiding it cancels any redemption.
        PuntosDisponiblesVisibles = cliente is not null && _config?.PuntosActivo == true;
        TextoPuntosCliente = $"{_puntosVigentes:N0} puntos = {Puntos.Dinero(_config, _puntosVigentes):C2}";
        RecalcularTotales();
    }

    /// <summary>
    /// Lenient parse: a comma becomes the decimal point, so "12,5" reads as 12.5. Null, empty or
    /// unparsable text counts as 0.
    /// </summary>
    private static double Num(string? v) =>
        double.TryParse(v?.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Guards against re-entry: a load requested while another operation holds IsBusy is
        // ignored.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            _config = await _empresa.ObtenerConfigAsync();
            // Invoicing availability depends on the config just loaded.
            OnPropertyChanged(nameof(PuedeFacturar));
            ImpuestoActivo = TaxCalculator.Activo(_config?.ImpuestoPorcentaje ?? string.Empty);
            EtiquetaImpuesto = string.IsNullOrWhiteSpace(_config?.ImpuestoNombre) ? "Impuesto" : _config!.ImpuestoNombre!;

            _todosAccesorios.Clear();
            _todosAccesorios.AddRange((await _accesorios.ListarAsync()).Where(a => a.Activo));
            _todasPiezas.Clear();
            _todasPiezas.AddRange((await _piezas.ListarAsync()).Where(p => p.Activa));
            _todasVariantes.Clear();
            // If variants fail to load, the error is swallowed and the list stays empty, so every
            // accessory sells as its base product.
            try { _todasVariantes.AddRange((await _variantes.ListarAsync()).Where(v => v.Activo)); }
            catch { /* aún sin creadas: el POS ofrecerá siempre el estándar */ }

            // Customers are sorted by name, ignoring case.
            var clientes = await _clientes.ListarAsync();
            Clientes.Clear();
            foreach (var c in clientes.OrderBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase)) Clientes.Add(c);
            await CargarApartadosAsync();
            // Sales are fetched once and shared by the history, the suggestions and the later
            // photo pass. History runs first because it resolves names from Clientes, which is
            // already filled.
            var ventas = await _ventas.ListarConItemsAsync();
            _ultimasVentas = ventas;
            CargarHistorial(ventas);
            CargarSugeridos(ventas);
            AplicarCatalogo();
            // Not awaited: IsBusy clears before photos arrive, and the photo pass later rebuilds
            // the suggestions and the catalog itself.
            CargarFotosAsync(); // Detachada: cada foto detalla su card en cuanto baja.
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo cargar la tienda: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Recordatorio de los apartes activos en la tienda, cargado junto con el catálogo.</summary>
    private Task CargarApartadosAsync()
    {
        _apartadosPorAccesorio.Clear();
        ApartadosActivos.Clear();
        OnPropertyChanged(nameof(HayApartados));
        return Task.CompletedTask;
    }

    public bool HayApartados => ApartadosActivos.Count > 0;

    /// <summary>Los 10 accesorios con stock más vendidos en los últimos 30 días.</summary>
    private void CargarSugeridos(List<VentaConItems> ventas)
    {
        // The window is the 30 days before local now. Sale dates are parsed by
        // CompraCard.ParsearFecha.
        var desde = DateTime.Now.AddDays(-30);
        // An item links to an accessory by id when AccesorioId is positive, and otherwise by its
        // recorded name. When names repeat, the first accessory with that name is used.
        var porId = _todosAccesorios.Where(a => a.Id.HasValue).ToDictionary(a => a.Id!.Value);
        var porNombre = _todosAccesorios.GroupBy(a => a.Nombre).ToDictionary(g => g.Key, g => g.First());
        Accesorio? Match(VentaItem i)
            => i.AccesorioId > 0 ? porId.GetValueOrDefault(i.AccesorioId) : porNombre.GetValueOrDefault(i.NombreAccesorio);

        // Items with positive quantity from recent sales are matched to a current accessory,
        // grouped per accessory and summed. For example, sales of 2, 1 and 4 units of one case
        // give 7. After grouping, accessories without stock drop out and the 10 highest unit
        // counts remain.
        var top = ventas.Where(v => CompraCard.ParsearFecha(v.Venta.FechaVenta) >= desde)
            .SelectMany(v => v.Items).Where(i => i.Cantidad > 0)
            .Select(i => (Accesorio: Match(i), i.Cantidad))
            .Where(x => x.Accesorio is not null)
            .GroupBy(x => x.Accesorio!.Id)
            .Select(g => (Accesorio: g.First().Accesorio!, Unidades: g.Sum(x => x.Cantidad)))
            .Where(x => x.Accesorio.Stock > 0)
            .OrderByDescending(x => x.Unidades)
            .Take(10)
            .Select(x => x.Accesorio)
            .ToList();

        // The list is rebuilt from scratch, so photos that arrive later appear through ProductoDe.
        Sugeridos.Clear();
        foreach (var a in top) Sugeridos.Add(ProductoDe(a));
        OnPropertyChanged(nameof(HaySugeridos));
    }

    /// <summary>
    /// Wraps an accessory, optionally with a variant, for display. The photo comes only from the
    /// cache, so Foto is null until the photo pass has stored that path.
    /// </summary>
    private ProductoTienda ProductoDe(Accesorio a, AccesorioVariante? variante = null)
        => new()
        {
            Accesorio = a,
            Variante = variante,
            Apartados = _apartadosPorAccesorio.GetValueOrDefault(a.Id ?? -1),
            Foto = a.FotoPath is { Length: > 0 } p && _fotos.TryGetValue(p, out var f) ? f : null,
        };

    /// <summary>Descarga cada foto única sin bloquear la venta y al terminar
    /// re-proyecta los sugeridos con las imágenes listas. Una nueva carga deja la anterior obsoleta.</summary>
    private async Task CargarFotosAsync()
    {
        // Incrementing first makes any pass still in flight obsolete.
        var id = ++_cargaFotosId;
        // Only distinct, non-blank paths missing from the cache are fetched, so a reload after a
        // complete pass fetches nothing.
        var rutas = _todosAccesorios.Select(a => a.FotoPath)
            .Where(p => !string.IsNullOrWhiteSpace(p) && !_fotos.ContainsKey(p!))
            .Distinct().Cast<string>().ToList();
        if (rutas.Count == 0) return;

        // Downloads run concurrently. Each non-null result is resized to 320 by ImagenHelper.APng
        // on a thread-pool thread, which keeps the UI responsive.
        var piezas = await Task.WhenAll(rutas.Select(async path =>
        {
            var bytes = await _accesorios.ObtenerFotoAsync(path);
            var pequeno = bytes is null ? null : await Task.Run(() => ImagenHelper.APng(bytes, 320));
            return (path, pequeno);
        }));

        if (id != _cargaFotosId) return; // Se recargó el catálogo: esta pasada ya no aplica.
        var nuevas = 0;
        foreach (var (path, bytes) in piezas)
        {
            // Bitmaps are created back on the calling context. A null result skips its path, so
            // that path is tried again on the next load.
            var img = ImagenHelper.ABitmapImage(bytes);
            if (img is null) continue;
            _fotos[path] = img;
            nuevas++;
        }
        // If no new image arrived, there is nothing to re-project.
        if (nuevas == 0) return;
        CargarSugeridos(_ultimasVentas); // Reproyecta los destacados con su foto ya en mano.
        // The catalog is rebuilt too, keeping the current search or category.
        AplicarCatalogo();
    }

    private void AplicarCatalogo()
    {
        Catalogo.Clear();
        // A non-empty search takes priority over the category filter and lists accessories and
        // in-stock parts in repository order, not sorted by name.
        var q = Busqueda.Trim();
        if (q.Length > 0)
        {
            TituloCatalogo = $"Resultados para \"{q}\"";
            // Accessories match on name, brand, barcode, compatible model or code, ignoring case.
            // Accessories without stock still appear.
            foreach (var a in _todosAccesorios.Where(a => a.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                          || a.Marca.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                          || a.CodigoBarras.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                          || a.ModeloCompatible.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                          || (a.CodigoPelrivik?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
                Catalogo.Add(ProductoDe(a));
            // Parts are listed only in search results, and only when their stock is above zero.
            foreach (var p in _todasPiezas.Where(p => p.StockActual > 0
                && (p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || p.Categoria.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || p.CodigoPieza.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (p.CodigoPelrivik?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))))
                Catalogo.Add(new ProductoTienda { Pieza = p });
            return;
        }

        TituloCatalogo = string.IsNullOrEmpty(CategoriaSeleccionada)
            ? "Catálogo"
            : Categorias.First(c => c.Valor == CategoriaSeleccionada).Etiqueta;
        // Without a search, this lists the chosen category, or every active accessory, sorted by
        // name. Parts never appear here.
        foreach (var a in _todosAccesorios
                     .Where(a => string.IsNullOrEmpty(CategoriaSeleccionada)
                                 || string.Equals(a.Categoria, CategoriaSeleccionada, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase))
            Catalogo.Add(ProductoDe(a));
    }

    /// <summary>
    /// Every change to the search text filters the catalog again.
    /// </summary>
    partial void OnBusquedaChanged(string value) => AplicarCatalogo();
    partial void OnCategoriaSeleccionadaChanged(string value) => AplicarCatalogo();

    partial void OnClienteSeleccionadoChanged(Cliente? value)
    {
        // Redemption is switched off on every customer change, so the new customer's points apply
        // only after the box is ticked again.
        UsarPuntos = false;
        ActualizarPuntosCliente();
        // The refresh is not awaited; the cached points are used until it answers.
        if (value?.Id is { } id) _ = RefrescarClienteAsync(id);
    }

    partial void OnDescuentoPctChanged(string value)
    {
        // Typing a percentage clears the amount. The amount's own handler then runs with an empty
        // value and leaves the percentage alone. The amount handler below works the same way in
        // reverse.
        if (!string.IsNullOrWhiteSpace(value)) DescuentoMonto = string.Empty;
        RecalcularTotales();
    }

    partial void OnDescuentoMontoChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) DescuentoPct = string.Empty;
        RecalcularTotales();
    }

    partial void OnMetodoPagoChanged(string value)
    {
        // Both payment flags depend on MetodoPago and are notified so bindings update.
        OnPropertyChanged(nameof(EsEfectivo));
        OnPropertyChanged(nameof(EsCredito));
        RecalcularTotales();
    }
    partial void OnEfectivoRecibidoChanged(string value) => RecalcularTotales();
    partial void OnUsarPuntosChanged(bool value) => RecalcularTotales();

    [RelayCommand]
    private void SeleccionarCategoria(string? categoria) => CategoriaSeleccionada = categoria ?? string.Empty;

    /// <summary>El botón «Buscar»: agrega al carrito lo que coincida con el código exacto tecleado a mano
    /// (por ejemplo el número que viene en el QR impreso). No toca el catálogo filtrado.</summary>
    [RelayCommand]
    private void ProcesarEscaneo()
    {
        // The search text is treated as a code. It is cleared only when something was added or a
        // customer was selected; otherwise it stays as the catalog filter.
        var codigo = Busqueda.Trim();
        if (codigo.Length == 0) return;
        if (AgregarPorCodigo(codigo)) Busqueda = string.Empty;
    }

    /// <summary>Se pide registrar el producto cuando el código leído no pertenece a ninguno.</summary>
    public event EventHandler<string>? RegistrarProductoSolicitado;

    /// <summary>Procesa una lectura del escáner USB: si el producto no existe se pregunta si registrarlo.</summary>
    public bool AlEscanear(string codigo)
    {
        // Leaves the history view so the cart is visible after a scan.
        MostrandoHistorial = false;
        if (AgregarPorCodigo(codigo)) return true;

        // Users without inventory permission only get an error message.
        if (!Sesion.Puede("EDITAR_INVENTARIO"))
        {
            ErrorMessage = $"No hay ningún producto con el código {codigo}.";
            // Every branch returns true, so the scan is always reported as handled.
            return true;
        }
        // Registering the product is left to whoever handles RegistrarProductoSolicitado.
        if (MessageBox.Show($"No hay ningún producto con el código {codigo}.\n\n¿Quieres registrarlo como accesorio nuevo?",
                "Producto no encontrado", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            RegistrarProductoSolicitado?.Invoke(this, codigo);
        return true;
    }

    /// <summary>Busca por tarjeta de cliente, código QR generado por PelriVik, código alfanumérico o código de barras.</summary>
    private bool AgregarPorCodigo(string codigo)
    {
        // Tarjeta del cliente: lo selecciona para la venta.
        if (_clientes.ObtenerPorTarjeta(codigo) is { } tarjeta)
        {
            // Prefers the instance already in Clientes so the selection matches an item of the
            // list. Otherwise the customer from the card lookup is used.
            ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == tarjeta.Id) ?? tarjeta;
            Toast.Mostrar($"Cliente: {tarjeta.Nombre}", TipoToast.Success);
            return true;
        }
        // After the customer card, the lookup tries a variant barcode, then an accessory by parsed
        // id, barcode or code, then a part the same way. The first hit wins, and false means
        // nothing matched.
        var accesorios = _todosAccesorios;
        // Código de barras impreso: la variante manda antes que el producto base.
        var variante = _todasVariantes.FirstOrDefault(v => string.Equals(v.CodigoBarras, codigo, StringComparison.OrdinalIgnoreCase));
        // A variant whose accessory is not among the active ones is skipped, and the search goes
        // on.
        if (variante is not null && accesorios.FirstOrDefault(a => a.Id == variante.AccesorioId) is { } vAcc)
        {
            AgregarProducto(ProductoDe(vAcc, variante));
            return true;
        }
        // "PELRIVIK:ACC:7" and "FA00000007" both give id 7.
        var accId = ParsearId(codigo, "PELRIVIK:ACC:", "FA");
        // Accessories without a barcode are excluded from the barcode match.
        var accesorio = (accId.HasValue ? accesorios.FirstOrDefault(a => a.Id == accId) : null)
                        ?? accesorios.FirstOrDefault(a => !string.IsNullOrEmpty(a.CodigoBarras)
                            && string.Equals(a.CodigoBarras, codigo, StringComparison.OrdinalIgnoreCase))
                        ?? accesorios.FirstOrDefault(a => string.Equals(a.CodigoPelrivik, codigo, StringComparison.OrdinalIgnoreCase));
        if (accesorio is not null)
        {
            // Accessories go through variant selection and have no stock check here, unlike parts.
            IntentarAgregarAccesorio(accesorio);
            return true;
        }

        var piezas = _todasPiezas;
        var pzId = ParsearId(codigo, "PELRIVIK:PIEZA:", "FS");
        var pieza = (pzId.HasValue ? piezas.FirstOrDefault(p => p.Id == pzId) : null)
                    ?? piezas.FirstOrDefault(p => !string.IsNullOrEmpty(p.CodigoPieza)
                        && string.Equals(p.CodigoPieza, codigo, StringComparison.OrdinalIgnoreCase))
                    ?? piezas.FirstOrDefault(p => string.Equals(p.CodigoPelrivik, codigo, StringComparison.OrdinalIgnoreCase));
        if (pieza is not null)
        {
            // A part without stock is reported, but the code still counts as handled.
            if (pieza.StockActual > 0)
                AgregarProducto(new ProductoTienda { Pieza = pieza });
            else
                Toast.Mostrar($"{pieza.Nombre} no tiene stock", TipoToast.Error);
            return true;
        }
        return false;
    }

    /// <summary>Parsea el identificador numérico de un código canónico. Prefijo QR (texto): p.ej. «PELRIVIK:ACC:7».
    /// Prefijo de barras (10 caracteres con ceros a la izquierda): p.ej. «FA00000007». Null si no corresponde.</summary>
    private static long? ParsearId(string codigo, string prefijoQr, string prefijoBarras)
    {
        // In the QR form, everything after the prefix must parse as a number, so
        // "PELRIVIK:ACC:abc" gives null.
        if (codigo.StartsWith(prefijoQr, StringComparison.Ordinal))
            return long.TryParse(codigo[prefijoQr.Length..], out var q) ? q : null;
        // The barcode form needs exactly 10 characters, and leading zeros after the prefix are
        // trimmed. For example, "FS00000120" gives 120, and a tail of only zeros becomes the text
        // "0" before parsing.
        if (codigo.StartsWith(prefijoBarras, StringComparison.Ordinal) && codigo.Length == 10)
        {
            var digits = codigo[prefijoBarras.Length..].TrimStart('0');
            return long.TryParse(digits.Length == 0 ? "0" : digits, out var l) ? l : null;
        }
        return null;
    }

    [RelayCommand]
    private void Agregar(ProductoTienda? producto)
    {
        if (producto is null) return;
        // Parts go straight into the cart; accessories may need a variant choice first.
        if (producto.EsPieza) { AgregarProducto(producto); return; }
        IntentarAgregarAccesorio(producto.Accesorio!);
    }

    /// <summary>Los accesorios estándar se venden directo; los de variantes (p.ej. glass por modelo) piden elección.</summary>
    private void IntentarAgregarAccesorio(Accesorio accesorio)
    {
        // An accessory sells as its base product when it has no variants, or when it is flagged
        // with variants but none is active. A single variant is picked automatically.
        if (!accesorio.TieneVariantes)
        {
            AgregarProducto(ProductoDe(accesorio));
            return;
        }
        var modelos = _todasVariantes.Where(v => v.AccesorioId == accesorio.Id).OrderBy(v => v.Orden).ToList();
        if (modelos.Count == 0) { AgregarProducto(ProductoDe(accesorio)); return; }
        if (modelos.Count == 1) { AgregarProducto(ProductoDe(accesorio, modelos[0])); return; }

        // Each option shows the label (or "Variante"), the variant price or else the accessory
        // price, and the stock. The chosen index maps back to modelos, which keeps the same order.
        var opciones = modelos.Select(v => $"{(string.IsNullOrWhiteSpace(v.Etiqueta) ? "Variante" : v.Etiqueta)} — {(v.PrecioVenta ?? accesorio.PrecioVenta):C2} · stock {v.Stock}").ToList();
        var elegido = Dialogos.ElegirOpcion("Elegir variante", accesorio.Nombre, opciones);
        // Cancelling the dialog adds nothing.
        if (elegido is not null) AgregarProducto(ProductoDe(accesorio, modelos[elegido.Value]));
    }

    private void AgregarProducto(ProductoTienda producto)
    {
        // Lines merge by the product's Clave, so scanning the same item twice raises its quantity
        // instead of adding a line.
        var existente = Carrito.FirstOrDefault(l => l.Producto.Clave == producto.Clave);
        if (existente is not null) existente.Cantidad++;
        else
        {
            var linea = new LineaCarrito(producto);
            // This handler recalculates on any line property change, including quantity edits from
            // Incrementar and Decrementar.
            linea.PropertyChanged += (_, _) => RecalcularTotales();
            Carrito.Add(linea);
        }
        RecalcularTotales();
    }

    [RelayCommand]
    private void Incrementar(LineaCarrito? linea)
    {
        if (linea is null) return;
        linea.Cantidad++;
    }

    [RelayCommand]
    private void Decrementar(LineaCarrito? linea)
    {
        if (linea is null) return;
        // Going below one removes the line instead of keeping a zero quantity.
        if (linea.Cantidad <= 1) Carrito.Remove(linea);
        else linea.Cantidad--;
    }

    [RelayCommand]
    private void Quitar(LineaCarrito? linea)
    {
        if (linea is not null) Carrito.Remove(linea);
    }

    [RelayCommand]
    private void VaciarCarrito() => Limpiar();

    private void RecalcularTotales()
    {
        // Example: a subtotal of 200 with DescuentoPct "10" gives a discount of 20. If redeemed
        // points are worth 50, that comes off too, for 70 in total, and tax is computed on the
        // remaining 130.
        var subtotal = Carrito.Sum(l => l.Subtotal);
        double desc;
        // The percentage wins when both fields hold text. Either discount is capped at the
        // subtotal, so 150 % or an amount above the subtotal gives exactly the subtotal.
        if (!string.IsNullOrWhiteSpace(DescuentoPct)) desc = Math.Min(subtotal * Num(DescuentoPct) / 100.0, subtotal);
        else if (!string.IsNullOrWhiteSpace(DescuentoMonto)) desc = Math.Min(Num(DescuentoMonto), subtotal);
        else desc = 0;

        // Canje de puntos: 1 punto vale PuntosValor pesos y jamás puede superar el total restante.
        var valorPunto = _config?.PuntosValor ?? 0;
        // Points cover at most what remains after the discount, and never less than zero.
        var descuentoPuntos = UsarPuntos && PuntosDisponiblesVisibles && valorPunto > 0
            ? Math.Min(Puntos.Dinero(_config, _puntosVigentes), Math.Max(0, subtotal - desc))
            : 0;
        // Converts the money back into points. valorPunto is positive here because the condition
        // above requires it. For example, 50 in money at 0.5 per point uses 100 points.
        _puntosUsados = descuentoPuntos > 0 ? descuentoPuntos / valorPunto : 0;
        DescuentoPuntos = descuentoPuntos;
        desc += descuentoPuntos;

        // Tax is computed on the discounted amount, and the config says whether prices already
        // include it. Total comes from the calculator, not from subtotal minus discount.
        var calc = TaxCalculator.Calcular(Math.Max(0, subtotal - desc), _config?.ImpuestoPorcentaje ?? string.Empty,
            _config?.PreciosIncluyenImpuesto ?? false);
        Subtotal = subtotal;
        Descuento = desc;
        Impuesto = calc.Impuesto;
        Total = calc.Total;
        // Counts units, not lines.
        ArticulosEnCarrito = Carrito.Sum(l => l.Cantidad);

        var recibido = Num(EfectivoRecibido);
        // Change is shown only for cash, and only when more than the total was received. For
        // example, 500 received on 430 gives 70.
        Cambio = EsEfectivo && recibido > Total ? recibido - Total : 0;
    }

    [RelayCommand]
    private async Task ConfirmarVentaAsync()
    {
        // The permission check comes before the busy and empty-cart guards.
        if (!Sesion.Exigir("CREAR_VENTAS")) return;
        if (IsBusy || Carrito.Count == 0) return;

        // Only the first line above its stock is reported. Accepting sells every line whatever its
        // stock.
        var excedidos = Carrito.FirstOrDefault(l => l.Cantidad > l.Producto.Stock);
        if (excedidos is not null &&
            MessageBox.Show($"\"{excedidos.Producto.Nombre}\" solo tiene {excedidos.Producto.Stock} en stock. ¿Vender de todos modos?",
                "Stock insuficiente", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // A crédito el cobro no entra en caja: la venta queda con saldo pendiente y le SUMA a la deuda del cliente.
        var aCredito = EsCredito;
        // Credit needs a selected customer that has an id.
        if (aCredito && ClienteSeleccionado?.Id is not { } clienteCredito)
        {
            MessageBox.Show("Para vender a crédito elige primero al cliente: el total se agrega a su deuda.",
                "Venta a crédito", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Deudor moroso → aviso para que el dueño decida: no se bloquea el cobro, pero se piensa dos veces.
        if (aCredito && await CuentaMorosaAsync(ClienteSeleccionado!) is { } deudaMorosa &&
            MessageBox.Show($"{deudaMorosa.Cliente.Nombre} es deudor moroso: debe {deudaMorosa.Deuda:C2} desde hace {deudaMorosa.Dias} días.\n\n" +
                            "No se recomienda darle crédito de nuevo. ¿Vender a crédito de todos modos?",
                "Deudor moroso", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The confirmation lists the customer if there is one, the total and the payment label,
        // plus a debt notice for credit sales.
        var confirmarTexto = (ClienteSeleccionado is null ? string.Empty : $"Cliente: {ClienteSeleccionado.Nombre}\n")
            + $"Total: {Total:C2}\nPago: {MetodosPago.First(m => m.Valor == MetodoPago).Etiqueta}"
            + (aCredito ? $"\n\nNo entra dinero a caja: {Total:C2} se suma a la deuda de {ClienteSeleccionado!.Nombre}." : string.Empty);
        if (MessageBox.Show(confirmarTexto, "Confirmar venta", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        IsBusy = true;
        ErrorMessage = null;
        (string Ruta, Cliente? Cliente)? recibo = null;
        try
        {
            // Cart figures are copied before any await, so later changes in the UI can't alter
            // what is saved.
            var lineas = Carrito.ToList();
            var desc = Descuento;
            var subtotal = Subtotal;
            var impuesto = Impuesto;
            var total = Total;
            var cliente = ClienteSeleccionado;
            var puntosUsados = _puntosUsados;
            var fecha = DateTime.Now;
            // Received cash is recorded only for cash sales above 0.01, and the change is recorded
            // only together with it.
            var recibido = EsEfectivo && Num(EfectivoRecibido) > 0.01 ? (double?)Num(EfectivoRecibido) : null;
            var cambio = recibido is null ? null : (double?)Cambio;

            var acc = lineas.Where(l => !l.Producto.EsPieza).ToList();
            var pzs = lineas.Where(l => l.Producto.EsPieza).ToList();
            // Descuento e impuesto se reparten proporcionalmente entre ambas ventas.
            var baseProporcion = Math.Max(subtotal, 0.01);
            long ventaId;

            if (acc.Count > 0)
            {
                var subtotalAcc = acc.Sum(l => l.Subtotal);
                var proporcion = subtotalAcc / baseProporcion;
                // The accessory sale gets its share of discount and tax. On credit, its share of
                // the total is stored in the notes through ConCredito.
                var ventaPrincipal = new Venta
                {
                    ClienteId = cliente?.Id,
                    FechaVenta = fecha.ToUniversalTime().ToString("o"),
                    Subtotal = subtotalAcc,
                    Descuento = desc * proporcion,
                    Total = Math.Max(0, subtotalAcc - desc * proporcion),
                    Impuesto = impuesto * proporcion,
                    Notas = aCredito
                        ? VentaRepository.ConCredito(string.Empty, total * proporcion)
                        : string.Empty,
                    // A crédito la entrega es inmediata igual que al contado;
                    // lo que queda pendiente es el SALDO (CreditoPendiente > 0), que la caja actual sí debe.
                    Entregado = aCredito,
                };
                // Items keep the name, category, sale price and cost as they are now, and each
                // accessory line needs an accessory with an id.
                var items = acc.Select(l => new VentaItem
                {
                    AccesorioId = l.Producto.Accesorio!.Id!.Value,
                    VarianteId = l.Producto.Variante?.Id,
                    // Nombre capturado del producto o variante: queda bien en el historial incluso si se borra después.
                    NombreAccesorio = l.Producto.Nombre,
                    CategoriaAccesorio = l.Producto.Accesorio!.Categoria,
                    Cantidad = l.Cantidad,
                    PrecioUnitario = l.Producto.PrecioVenta,
                    PrecioCosto = l.Producto.PrecioCosto,
                }).ToList();
                // If the insert returns no id, the sale number becomes 0.
                ventaId = (await _ventas.InsertarVentaConItemsAsync(ventaPrincipal, items, MetodoPago)).Id ?? 0;
                // Stock is deducted after the sale is inserted, one line at a time: from the
                // variant when one was chosen, otherwise from the accessory.
                foreach (var l in acc)
                {
                    if (l.Producto.Variante is not null)
                        await _variantes.DescontarStockAsync(l.Producto.Variante, l.Cantidad);
                    else
                        await _accesorios.DescontarStockAsync(l.Producto.Accesorio!, l.Cantidad);
                }
            }
            else
            {
                // Sólo piezas: igual hace falta un número para identificar la venta.
                ventaId = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            }

            // Las piezas usan camino aparte: no tocan el stock normal de accesorios y registran sus propios movimientos.
            foreach (var l in pzs)
                await _piezas.RegistrarVentaAsync(l.Producto.Pieza!, l.Cantidad, l.Producto.PrecioVenta, $"POS #{ventaId}");
            // Each part is recorded through the parts repository with reference "POS #id". A
            // second sale record then carries the parts' share of discount, tax and credit, with
            // notes linking it to ventaId.
            if (pzs.Count > 0)
            {
                var subtotalPzs = pzs.Sum(l => l.Subtotal);
                var proporcion = subtotalPzs / baseProporcion;
                var gananciaPzs = pzs.Sum(l => (l.Producto.PrecioVenta - l.Producto.PrecioCosto) * l.Cantidad);
                var ventaPiezas = new Venta
                {
                    ClienteId = cliente?.Id,
                    FechaVenta = fecha.ToUniversalTime().ToString("o"),
                    Subtotal = subtotalPzs,
                    Descuento = desc * proporcion,
                    Total = Math.Max(0, gananciaPzs - desc * proporcion),
                    Impuesto = impuesto * proporcion,
                    Notas = aCredito
                        ? VentaRepository.ConCredito(VentaRepository.NotasPiezasPos(ventaId), total * proporcion)
                        : VentaRepository.NotasPiezasPos(ventaId),
                    Entregado = aCredito,
                };
                // This record is inserted with an empty item list.
                await _ventas.InsertarVentaConItemsAsync(ventaPiezas, [], MetodoPago);
            }

            // El saldo se carga a la deuda desde ya: en «Cuentas por cobrar» y en todos los POS.
            if (aCredito && cliente?.Id is { } idCredito)
                await _clientes.AjustarDeudaAsync(idCredito, total);

            // Puntos: cada venta completada suma puntos al cliente y los usados se descuentan.
            if (cliente?.Id is { } idCliente)
            {
                try
                {
                    // Redeemed points are removed first as a negative adjustment. Earned points
                    // are based on the subtotal minus all discounts, points included, and credit
                    // sales earn nothing at this point.
                    var refVenta = $"Venta #{ventaId}";
                    if (puntosUsados > 0)
                        await _clientes.AjustarPuntosAsync(idCliente, -puntosUsados, "CANJE_VENTA", refVenta);
                    // A crédito todavía no hay dinero cobrado: los puntos se acreditan al liquidar el saldo.
                    var ganar = aCredito ? 0 : Puntos.PorVenta(_config, Math.Max(0, subtotal - desc));
                    if (ganar > 0) await _clientes.AjustarPuntosAsync(idCliente, ganar, "VENTA", refVenta);
                }
                catch { /* Una actualización de puntos fallida no deshace la venta ya cobrada. */ }
            }

            // The receipt's subtotal comes from TaxCalculator's Subtotal for the discounted
            // amount, not from the cart subtotal.
            var datos = await DatosEmpresaAsync();
            var path = DocumentosOrden.ReciboVenta(ventaId, fecha, cliente?.Nombre,
                lineas.Select(l => new DocumentosOrden.ItemRecibo(l.Producto.Nombre, l.Cantidad, l.Producto.PrecioVenta)).ToList(),
                TaxCalculator.Calcular(Math.Max(0, subtotal - desc), _config?.ImpuestoPorcentaje ?? string.Empty,
                    _config?.PreciosIncluyenImpuesto ?? false).Subtotal,
                desc, impuesto, total, datos, recibido, cambio, aCredito: aCredito);

            // The cart is cleared only after every save step has finished without throwing; on an
            // exception the cart stays.
            Limpiar();
            recibo = (path, cliente);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error al procesar la venta: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        // The reload and the receipt offer run after IsBusy is released, because CargarAsync does
        // nothing while busy.
        if (recibo is { } r)
        {
            await CargarAsync();
            OfrecerRecibo(r.Ruta, r.Cliente);
        }
    }

    /// <summary>Avisa que la venta quedó registrada y ofrece imprimir el recibo y, si el cliente tiene teléfono, compartirlo.</summary>
    private static void OfrecerRecibo(string ruta, Cliente? cliente)
    {
        // WhatsApp is offered only when the customer has a phone number.
        var ofrecerWhatsApp = cliente is not null && !string.IsNullOrWhiteSpace(cliente.Telefono);
        if (MessageBox.Show("Venta registrada.\n\n¿Imprimir el recibo?" + (ofrecerWhatsApp ? "\n\n(Sí = imprimir y abrir el WhatsApp del cliente con el archivo copiado para pegarlo)" : string.Empty),
                "Recibo de venta", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        try
        {
            // If ImprimirOAbrir, the copy or the chat call throws, the file is shown in its folder
            // instead.
            ImprimirOAbrir(ruta, "Recibo de venta");
            if (ofrecerWhatsApp)
            {
                // Con el archivo copiado se pega directo en el chat (Ctrl+V); si algo falla, se muestra en la carpeta.
                Compartir.CopiarArchivo(ruta);
                Compartir.WhatsApp(cliente!.Telefono, "¡Gracias por tu compra! Te comparto tu recibo.");
            }
        }
        catch { Compartir.MostrarEnCarpeta(ruta); }
    }

    /// <summary>Imprime el documento; si falla lo abre para imprimir a mano.</summary>
    private static void ImprimirOAbrir(string ruta, string titulo)
    {
        try { ImpresionTicket.Imprimir(ruta, titulo); }
        catch { Compartir.Abrir(ruta); }
    }

    /// <summary>Datos del negocio para el recibo. Se cachean: cambian sólo en Ajustes.</summary>
    private async Task<DatosEmpresaDocumento> DatosEmpresaAsync()
    {
        // After the first build the data is cached, so the logo and social links are fetched once
        // per view model. The config is loaded here only if no load has set it yet.
        if (_datosEmpresa is not null) return _datosEmpresa;
        _config ??= await _empresa.ObtenerConfigAsync();
        var redes = await _empresa.ListarRedesSocialesAsync();
        // The logo is downloaded and cropped to 300 before going into the header.
        var logo = ImagenHelper.APngRecortado(await _empresa.DescargarLogoAsync(_config?.LogoPath), 300);
        _datosEmpresa = new DatosEmpresaDocumento(
            _config?.Nombre ?? "PelriVik", _config?.Moneda ?? "MXN",
            _config?.ImpuestoNombre ?? string.Empty, _config?.ImpuestoPorcentaje ?? string.Empty,
            _config?.PreciosIncluyenImpuesto ?? false,
            _config?.PoliticaGarantia ?? string.Empty, logo, redes,
            CotizacionDesglosada: true, ConfiguracionLocal.TextoIntroSocial, _config?.TicketAncho ?? "80mm",
            GarantiaEnTicket: true, GarantiaEnNota: true, TicketGracias: _config?.TicketGracias ?? string.Empty);
        return _datosEmpresa;
    }

    private void Limpiar()
    {
        // Each setter runs its own change handler, and setting the customer to null also switches
        // off redemption. The final call settles the totals with everything empty.
        Carrito.Clear();
        Busqueda = string.Empty;
        DescuentoPct = string.Empty;
        DescuentoMonto = string.Empty;
        EfectivoRecibido = string.Empty;
        ClienteSeleccionado = null;
        MetodoPago = "CASH";
        RecalcularTotales();
    }

    public ObservableCollection<VentaHistorialItem> Historial { get; } = [];

    [ObservableProperty] private bool _mostrandoHistorial;

    /// <summary>Reconstruye el historial y el corte del día a partir de ventas ya cargadas.</summary>
    private void CargarHistorial(List<VentaConItems> ventas)
    {
        // Customer names are looked up by id. Sales whose customer is not in the loaded list show
        // "Venta sin cliente".
        var clientesPorId = Clientes.ToDictionary(c => c.Id ?? -1, c => c.Nombre);
        Historial.Clear();
        foreach (var v in ventas)
            Historial.Add(new VentaHistorialItem
            {
                Datos = v,
                Cliente = v.Venta.ClienteId is { } cid && clientesPorId.TryGetValue(cid, out var n) ? n : "Venta sin cliente",
                Fecha = CompraCard.ParsearFecha(v.Venta.FechaVenta),
            });

        // Day totals use each sale's stored Total and its items' Ganancia, so a sale without items
        // adds nothing to profit.
        var hoy = Historial.Where(h => h.EsHoy).ToList();
        VentasHoy = hoy.Count;
        TotalHoy = hoy.Sum(h => h.Datos.Venta.Total);
        GananciaHoy = hoy.Sum(h => h.Datos.Items.Sum(i => i.Ganancia));
    }

    [RelayCommand]
    private void AlternarHistorial() => MostrandoHistorial = !MostrandoHistorial;

    /// <summary>Deshacer una venta: el stock regresa y se revierten caja, ganancia y puntos. Requiere CREAR_VENTAS.</summary>
    [RelayCommand]
    private async Task DeshacerVentaAsync(VentaHistorialItem? item)
    {
        // Does nothing while Deshacer is unset or another operation is running.
        if (item is null || Deshacer is null || IsBusy) return;
        if (!Sesion.Exigir("CREAR_VENTAS")) return;
        // Remission payments are undone from the remissions screen, not here.
        if (RemisionRepository.EsVentaDeRemision(item.Datos.Venta))
        {
            MessageBox.Show("Esta venta es un abono de una remisión. Para quitarlo, ve a Negocio → Remisiones, selecciona la remisión y quita el abono.",
                "Abono de remisión", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The warning text depends on whether the sale is from the online store, on credit, or a
        // normal sale.
        if (MessageBox.Show((VentaRepository.EsTiendaOnline(item.Datos.Venta)
                     ? "Se quita la venta: el stock regresa a la tienda y se quitan el dinero de caja y la ganancia."
                     : item.EsCredito
                         ? "Los productos regresan al inventario y se quitan la ganancia, los puntos y lo que esta venta sumó a la deuda del cliente."
                         : "Los productos regresan al inventario y se quitan el dinero de caja, la ganancia y los puntos del cliente.")
                + $"\n\nNo se puede revertir. ¿Deshacer esta venta de {MonedaMxConverter.Formatear(item.Datos.Venta.Total)}?",
                "Deshacer venta", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await Deshacer.DeshacerAsync(item.Datos);
            Toast.Mostrar("Venta deshecha.", TipoToast.Success);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo deshacer la venta: {Errores.Amigable(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
        // Reloads whether the undo succeeded or failed, after IsBusy is released.
        await CargarAsync();
    }

    /// <summary>
    /// Set after construction; while null, the undo command does nothing.
    /// </summary>
    public DeshacerVentaRepository? Deshacer { get; set; }

    /// <summary>Cuenta por cobrar del cliente si es deudor moroso; null si no debe o está al día.</summary>
    private async Task<CuentasPorCobrar.Cuenta?> CuentaMorosaAsync(Cliente cliente)
    {
        // Without a device repository or a customer id, the warning is skipped.
        if (Dispositivos is null || cliente.Id is not { } id) return null;
        try
        {
            // Se relee el cliente para tener la deuda al día; si no llega se usa el ya cargado.
            var actual = await _clientes.ObtenerPorIdAsync(id) ?? cliente;
            var dispositivos = await Dispositivos.ListarPorClienteAsync(id);
            // Reads every sale and filters by customer locally.
            var ventas = (await _ventas.ListarConItemsAsync()).Where(v => v.Venta.ClienteId == id);
            List<Remision>? remisiones = null;
            if (Remisiones is not null)
            {
                try { remisiones = (await Remisiones.ListarAsync()).Where(r => r.ClienteId == id).ToList(); }
                catch { /* Sin remisiones la cuenta se calcula con lo demás. */ }
            }
            // Only an account that is delinquent and has records counts. Remissions may be null
            // when they are unavailable.
            return CuentasPorCobrar.Calcular([actual], dispositivos, ventas, null, remisiones)
                .FirstOrDefault(c => c.Moroso && !c.SinRegistro);
        }
        catch { return null; } // Sin red o sin permiso: no se bloquea la venta, sólo se omite el aviso.
    }

    /// <summary>Remisiones del cliente: alimentan el aviso de deudor moroso.</summary>
    public RemisionRepository? Remisiones { get; set; }

    /// <summary>Dispositivos del cliente: alimentan el aviso de deudor moroso antes de cobrar. Null desactiva el aviso.</summary>
    public DispositivoRepository? Dispositivos { get; set; }

    /// <summary>
    /// Notified by CargarAsync once the config loads.
    /// </summary>
    public bool PuedeFacturar => DatosFactura.Disponible(_config);

    /// <summary>Factura una venta ya registrada: el borrador usa sus productos y su cliente fiscal.</summary>
    [RelayCommand]
    private async Task FacturarVentaAsync(VentaHistorialItem? item)
    {
        if (item is null) return;
        var v = item.Datos.Venta;
        if (RemisionRepository.EsVentaDeRemision(v)) // El cobro de consigna se factura desde la remisión.
        {
            Toast.Mostrar("Es un abono de remisión: factura la remisión completa desde tu sistema de facturación.", TipoToast.Info);
            return;
        }
        _config ??= await _empresa.ObtenerConfigAsync();
        // The customer comes from the loaded list; a sale without a customer, or with one not in
        // the list, passes null.
        var cliente = v.ClienteId is { } id ? Clientes.FirstOrDefault(c => c.Id == id) : null;
        // A sale without items is invoiced as one line, priced at its subtotal, or at its total
        // when the subtotal is zero.
        var conceptos = item.TieneItems
            ? item.Datos.Items.Select(i => new DatosFactura.Concepto(i.NombreAccesorio, i.Cantidad, i.PrecioUnitario)).ToList()
            : [new DatosFactura.Concepto("Venta de refacciones", 1, v.Subtotal > 0 ? v.Subtotal : v.Total)];
        await DatosFactura.AbrirAsync($"Venta #{v.Id}", item.Fecha, conceptos, v.Descuento, cliente, _config, esCredito: item.EsCredito);
    }

    /// <summary>Recibo de una venta ya cerrada (sólo lectura), para reimprimir.</summary>
    [RelayCommand]
    private async Task ReciboHistorialAsync(VentaHistorialItem? item)
    {
        if (item is null) return;
        try
        {
            var v = item.Datos.Venta;
            var datos = await DatosEmpresaAsync(); // Caché del negocio, compartida con la venta.
            // Uses the stored figures instead of recalculating them, and the "Venta sin cliente"
            // placeholder maps back to null.
            var path = DocumentosOrden.ReciboVenta(v.Id ?? 0, item.Fecha,
                item.Cliente == "Venta sin cliente" ? null : item.Cliente,
                item.Datos.Items.Select(i => new DocumentosOrden.ItemRecibo(i.NombreAccesorio, i.Cantidad, i.PrecioUnitario)).ToList(),
                v.Subtotal, v.Descuento, v.Impuesto, v.Total, datos, aCredito: item.EsCredito);
            ImprimirOAbrir(path, $"Recibo de venta {v.Id}");
        }
        catch (Exception ex) { ErrorMessage = $"No se pudo generar el recibo: {ex.Message}"; }
    }
}

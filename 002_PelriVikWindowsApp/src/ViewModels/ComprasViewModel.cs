/*
 * Runs the purchases screen. CargarAsync reads suppliers, the part, accessory and supply catalogs,
 * and every purchase with its lines and returns, then builds one card per purchase in a private
 * master list. AplicarFiltro searches, filters and sorts that list into the bound Compras
 * collection. A cart form collects draft lines, and RegistrarCompraAsync saves them as one
 * purchase. The receive, revert, pay, delete and return commands move stock through the inventory
 * repositories and money through the cash repository, using the shared in-memory catalog caches.
 * These commands and the loader return early while IsBusy is set and put failures in ErrorMessage
 * instead of throwing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Core.Respaldo;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class ComprasViewModel : ObservableObject, IFormularioDialogo
{
    /// <summary>
    /// Keys that AplicarFiltro matches against FiltroSeleccionado. Any other value, including
    /// FiltroTodas, leaves the status filter off.
    /// </summary>
    private const string FiltroTodas = "TODAS";
    private const string FiltroPendPago = "PEND_PAGO";
    private const string FiltroPagadas = "PAGADAS";
    private const string FiltroRecibidas = "RECIBIDAS";
    private const string FiltroPorRecibir = "POR_RECIBIR";

    private readonly CompraRepository _repo;
    private readonly ProveedorRepository _proveedorRepo;
    private readonly PiezaRepository _piezaRepo;
    private readonly AccesorioRepository _accesorioRepo;
    /// <summary>
    /// Master list of every loaded card. Compras only shows a filtered and sorted view of it, so
    /// adding or removing a purchase must change this list and then call Refrescar.
    /// </summary>
    private readonly List<CompraCard> _todas = [];
    /// <summary>
    /// Catalog snapshots shared by autocomplete, name matching, stock checks and stock changes.
    /// After each repository write, Reemplazar swaps in the returned entity, so stock figures
    /// follow every operation without a full reload.
    /// </summary>
    private readonly List<Pieza> _piezasCache = [];
    private readonly List<Accesorio> _accesoriosCache = [];
    private readonly List<Insumo> _insumosCache = [];
    /// <summary>
    /// Cash register repository. Purchases paid at once and credit payments write WITHDRAWAL
    /// movements here, and refunds write SALE movements.
    /// </summary>
    private readonly CajaRepository _caja;
    private readonly InsumoRepository _insumoRepo;

    /// <summary>
    /// Rebuilt from scratch by AplicarFiltro, with a Clear followed by one Add per visible card.
    /// </summary>
    public ObservableCollection<CompraCard> Compras { get; } = [];
    public ObservableCollection<ProveedorItem> Proveedores { get; } = [];
    /// <summary>
    /// Draft lines of the purchase being captured. The constructor hooks its changes so the
    /// register command's enabled state follows whether it is empty.
    /// </summary>
    public ObservableCollection<CompraItemBorrador> ItemsCarrito { get; } = [];

    /// <summary>Nombres ya usados de piezas/accesorios para autocompletar al capturar compras.</summary>
    public ObservableCollection<string> SugerenciasNombre { get; } = [];

    /// <summary>
    /// The keys are read by the sort switch in AplicarFiltro. RECIENTES, and any unknown key, sort
    /// newest first.
    /// </summary>
    public IReadOnlyList<Opcion> OpcionesOrden { get; } =
    [
        new("RECIENTES", "Más recientes"),
        new("ANTIGUOS", "Más antiguos"),
        new("MAYOR_TOTAL", "Mayor total"),
        new("MENOR_TOTAL", "Menor total"),
    ];

    /// <summary>
    /// Each change reruns AplicarFiltro through OnSearchTextChanged. Leading and trailing spaces
    /// are trimmed before matching.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _filtroSeleccionado = FiltroTodas;

    [ObservableProperty]
    private string _ordenSeleccionado = "RECIENTES";

    /// <summary>
    /// Set to null when a command starts. It holds the message of the last failure or validation
    /// problem.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Re-entry guard shared by all async commands. A command that finds it set does nothing.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _mostrandoFormulario;

    /// <summary>
    /// Default texts. RecalcularEstadisticas replaces them with versions that carry counts, for
    /// example "Todas (12)".
    /// </summary>
    [ObservableProperty]
    private string _etiquetaTodas = "Todas";

    [ObservableProperty]
    private string _etiquetaPendPago = "Pend. pago";

    [ObservableProperty]
    private string _etiquetaPagadas = "Pagadas";

    [ObservableProperty]
    private string _etiquetaRecibidas = "Recibidas";

    [ObservableProperty]
    private string _etiquetaPorRecibir = "Por recibir";

    /// <summary>
    /// Summary figures computed from the whole master list by RecalcularEstadisticas, not from the
    /// filtered view.
    /// </summary>
    [ObservableProperty]
    private double _gastadoMes;

    [ObservableProperty]
    private double _creditoPendienteTotal;

    [ObservableProperty]
    private int _pedidosEnCamino;

    [ObservableProperty]
    private int _totalCompras;

    // ---- Carrito / formulario ----
    [ObservableProperty]
    private ProveedorItem? _proveedorSeleccionado;

    /// <summary>
    /// Local date and time from the form. RegistrarCompraAsync converts it to UTC and stores it as
    /// a round-trip ("o") string.
    /// </summary>
    [ObservableProperty]
    private DateTime _fechaCompra = DateTime.Now;

    [ObservableProperty]
    private string _folio = string.Empty;

    /// <summary>
    /// Starts as CASH and LimpiarFormularioCompra resets it to CASH. A purchase on credit keeps it
    /// as its method until RegistrarPagoAsync replaces it with the method actually used.
    /// </summary>
    [ObservableProperty]
    private string _metodoPago = "CASH";

    /// <summary>
    /// When true the purchase is saved unpaid and no cash withdrawal is made until
    /// RegistrarPagoAsync runs. When false it is saved already paid.
    /// </summary>
    [ObservableProperty]
    private bool _esCreditado;

    [ObservableProperty]
    private string _observaciones = string.Empty;

    /// <summary>
    /// Holds PIEZA, ACCESORIO or INSUMO. Changing it clears the typed name and rebuilds the
    /// suggestions (OnTipoItemCarritoChanged).
    /// </summary>
    [ObservableProperty]
    private string _tipoItemCarrito = "PIEZA";

    /// <summary>
    /// Derived flag, set to true only while the cart type is ACCESORIO.
    /// </summary>
    [ObservableProperty]
    private bool _esTipoAccesorio;

    /// <summary>
    /// Narrows accessory suggestions to one category. For a new accessory it also becomes the
    /// suffix of TipoItem, as in ACCESORIO_&lt;category&gt;.
    /// </summary>
    [ObservableProperty]
    private string _filtroCategoriaAccesorioCarrito = string.Empty;

    [ObservableProperty]
    private string _nombreItemCarrito = string.Empty;

    /// <summary>
    /// Kept as text and parsed with the invariant culture when a line is added. Text that cannot be
    /// parsed counts as zero.
    /// </summary>
    [ObservableProperty]
    private string _cantidadCarrito = "1";

    [ObservableProperty]
    private string _costoUnitarioCarrito = "0";

    /// <summary>
    /// Sum of the draft subtotals, recomputed whenever a line is added or removed. It becomes the
    /// saved purchase Total.
    /// </summary>
    [ObservableProperty]
    private double _totalCarrito;

    public ComprasViewModel(CompraRepository repo, ProveedorRepository proveedorRepo, PiezaRepository piezaRepo, AccesorioRepository accesorioRepo, CajaRepository caja, InsumoRepository insumoRepo)
    {
        _repo = repo;
        _proveedorRepo = proveedorRepo;
        _piezaRepo = piezaRepo;
        _accesorioRepo = accesorioRepo;
        _caja = caja;
        _insumoRepo = insumoRepo;
        // Re-evaluates CanExecute of the register command whenever lines are added or removed, so
        // the button is enabled only while HayArticulosEnCompra is true.
        ItemsCarrito.CollectionChanged += (_, _) => RegistrarCompraCommand.NotifyCanExecuteChanged();
    }

    public static IReadOnlyList<Opcion> MetodosPagoOpciones => Dialogos.MetodosPago;

    public static IReadOnlyList<Opcion> TiposItemOpciones { get; } =
    [
        new("PIEZA", "Refacción"),
        new("ACCESORIO", "Accesorio"),
        new("INSUMO", "Insumo"),
    ];

    /// <summary>
    /// Uses the same category list as the accessories screen, so a category chosen here matches the
    /// values stored on accessories.
    /// </summary>
    public static IReadOnlyList<Opcion> CategoriasAccesorioFiltroOpciones { get; } = AccesoriosViewModel.CategoriasOpciones;

    public string TituloFormulario => "Nueva compra";

    /// <summary>
    /// Only hides the form. The cart is kept until NuevaCompra clears it, or until a successful
    /// registration does.
    /// </summary>
    public void CerrarFormulario() => MostrandoFormulario = false;

    /// <summary>
    /// Sugerencias del autocompletado según el tipo de item del carrito: refacciones,
    /// insumos o accesorios (filtrados a la categoría elegida).
    /// </summary>
    private void ActualizarSugerencias()
    {
        // The default arm covers ACCESORIO and any unknown type. Accessories are limited to the
        // selected category, and an empty category means all accessories.
        IEnumerable<string> nombres = TipoItemCarrito switch
        {
            "PIEZA" => _piezasCache.Select(p => p.Nombre),
            "INSUMO" => _insumosCache.Select(i => i.Nombre),
            _ => _accesoriosCache
                .Where(a => string.IsNullOrEmpty(FiltroCategoriaAccesorioCarrito) || a.Categoria == FiltroCategoriaAccesorioCarrito)
                .Select(a => a.Nombre),
        };

        SugerenciasNombre.Clear();
        // Drops blank names, collapses names that differ only in case (keeping the first spelling
        // seen), and sorts the rest. For example, "Filtro" and "filtro" appear once.
        foreach (var nombre in nombres.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n))
            SugerenciasNombre.Add(nombre);
    }

    [RelayCommand]
    private Task ExportarRespaldoAsync() => RespaldoUi.ExportarAsync([ModuloRespaldo.Compras], "Compras");

    [RelayCommand]
    private async Task ImportarRespaldoAsync()
    {
        // Reloads the screen only when the import reports success.
        if (await RespaldoUi.ImportarAsync([ModuloRespaldo.Compras], false))
            await CargarAsync();
    }

    [RelayCommand]
    private async Task CargarAsync()
    {
        // A second load while one is running is ignored.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var proveedores = await _proveedorRepo.ListarAsync();
            Proveedores.Clear();
            // Only active suppliers are offered in the form and used for logos. Cards of inactive
            // suppliers therefore get no logo.
            foreach (var proveedor in proveedores.Where(p => p.Activo))
                Proveedores.Add(new ProveedorItem(proveedor));

            // The catalogs are loaded before the cards are built because AplicarFiltro uses the
            // caches to compute PuedeRevertir.
            await RecargarInventarioAsync();
            var compras = await _repo.ListarAsync();
            // All lines are fetched in one call and grouped by CompraId below, instead of one
            // query per purchase.
            var todosItems = await _repo.ListarTodosLosItemsAsync();
            List<DevolucionCompra> todasDevoluciones;
            // If the returns fail to load, purchases still load, just with no returns attached.
            try
            {
                todasDevoluciones = await _repo.ListarDevolucionesAsync();
            }
            catch
            {
                todasDevoluciones = [];
            }
            // Lookups give an empty sequence for a key with no entries, so purchases without lines
            // or returns need no special case.
            var itemsPorCompra = todosItems.ToLookup(i => i.CompraId);
            var devolucionesPorCompra = todasDevoluciones.ToLookup(d => d.CompraId);
            _todas.Clear();
            foreach (var compra in compras)
            {
                var card = new CompraCard(compra);
                // A purchase without an id looks up key -1. That gives an empty group unless some
                // line carries that CompraId.
                foreach (var item in itemsPorCompra[compra.Id ?? -1])
                    card.Items.Add(new CompraItemFila(card, item));
                foreach (var devolucion in devolucionesPorCompra[compra.Id ?? -1])
                    card.Devoluciones.Add(new DevolucionFila(card, devolucion));
                card.RefrescarColecciones();
                _todas.Add(card);
            }

            RecalcularEstadisticas();
            AplicarFiltro();
            // Logos load without being awaited, so the list appears first and each card receives
            // its image when all logos are ready.
            _ = CargarLogosAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo cargar Compras: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Recarga los catálogos de refacciones, accesorios e insumos y actualiza las
    /// sugerencias del autocompletado.
    /// </summary>
    private async Task RecargarInventarioAsync()
    {
        // A failure loading parts or accessories propagates to the caller's catch block.
        var piezas = await _piezaRepo.ListarAsync();
        _piezasCache.Clear();
        _piezasCache.AddRange(piezas);
        var accesorios = await _accesorioRepo.ListarAsync();
        _accesoriosCache.Clear();
        _accesoriosCache.AddRange(accesorios);
        // A failure loading supplies is swallowed. Because the cache is cleared only after a
        // successful read, the previous supply list stays in use.
        try
        {
            var insumos = await _insumoRepo.ListarAsync();
            _insumosCache.Clear();
            _insumosCache.AddRange(insumos);
        }
        catch { }
        // Rebuilt here so newly created or renamed articles show up in autocomplete after every
        // reload.
        ActualizarSugerencias();
    }

    private async Task CargarLogosAsync()
    {
        // Keyed by supplier id, so each card looks up its logo directly instead of searching the
        // supplier list again.
        var logos = new Dictionary<long, ImageSource?>();
        // Suppliers without an id or without a logo path are skipped. GetValueOrDefault then gives
        // their cards null.
        foreach (var proveedor in Proveedores.Where(p => p.Proveedor.Id != null && !string.IsNullOrWhiteSpace(p.Proveedor.LogoPath)))
        {
            var bytes = await _proveedorRepo.ObtenerLogoAsync(proveedor.Proveedor.LogoPath!);
            // The image is also stored on the supplier item, so AsignarLogo can reuse it later
            // without a dictionary.
            proveedor.Logo = ImagenHelper.ABitmapImage(ImagenHelper.APng(bytes, 160, false));
            logos[proveedor.Proveedor.Id!.Value] = proveedor.Logo;
        }

        foreach (var card in _todas)
            AsignarLogo(card, logos);
    }

    /// <summary>
    /// With a dictionary it looks the logo up by id. Without one it reads it from Proveedores,
    /// which is the path a newly registered purchase takes. A purchase with no supplier id keeps
    /// its current logo.
    /// </summary>
    private void AsignarLogo(CompraCard card, IReadOnlyDictionary<long, ImageSource?>? logos = null)
    {
        if (card.Compra.ProveedorId is not { } id)
            return;

        card.Logo = logos is not null
            ? logos.GetValueOrDefault(id)
            : Proveedores.FirstOrDefault(p => p.Proveedor.Id == id)?.Logo;
    }

    /// <summary>
    /// Applies search, then status filter, then sort, in that order, as one lazy query. The query
    /// runs only in the foreach below, after Compras is cleared.
    /// </summary>
    private void AplicarFiltro()
    {
        IEnumerable<CompraCard> filtradas = _todas;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var texto = SearchText.Trim();
            // Matches when the text appears, ignoring case, in the folio or in the supplier name.
            // For example, "nor" matches a supplier named "Norte".
            filtradas = filtradas.Where(c =>
                c.Compra.Folio.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                c.Compra.ProveedorNombre.Contains(texto, StringComparison.OrdinalIgnoreCase));
        }

        // Pagadas counts purchases paid at once together with credit purchases already paid. Every
        // purchase therefore falls in exactly one of PEND_PAGO and PAGADAS, and in exactly one of
        // RECIBIDAS and POR_RECIBIR.
        filtradas = FiltroSeleccionado switch
        {
            FiltroPendPago => filtradas.Where(c => c.Compra.EsCreditado && !c.Compra.EsPagado),
            FiltroPagadas => filtradas.Where(c => !c.Compra.EsCreditado || c.Compra.EsPagado),
            FiltroRecibidas => filtradas.Where(c => c.Compra.Recibida),
            FiltroPorRecibir => filtradas.Where(c => !c.Compra.Recibida),
            _ => filtradas,
        };

        filtradas = OrdenSeleccionado switch
        {
            "ANTIGUOS" => filtradas.OrderBy(c => c.FechaLocal),
            "MAYOR_TOTAL" => filtradas.OrderByDescending(c => c.Compra.Total),
            "MENOR_TOTAL" => filtradas.OrderBy(c => c.Compra.Total),
            _ => filtradas.OrderByDescending(c => c.FechaLocal),
        };

        Compras.Clear();
        foreach (var card in filtradas)
        {
            // Recomputed each time the card is shown, because it depends on the current stock in
            // the caches.
            card.PuedeRevertir = CalcularPuedeRevertir(card);
            Compras.Add(card);
        }
    }

    /// <summary>
    /// A null parameter falls back to FiltroTodas. The property change then reruns AplicarFiltro.
    /// </summary>
    [RelayCommand]
    private void SeleccionarFiltro(string? filtro) => FiltroSeleccionado = filtro ?? FiltroTodas;

    /// <summary>
    /// The figures ignore the search and the filter. The month starts at local midnight on day 1,
    /// so on day 15 every purchase dated from day 1 onward counts toward GastadoMes.
    /// </summary>
    private void RecalcularEstadisticas()
    {
        var ahora = DateTime.Now;
        var inicioMes = new DateTime(ahora.Year, ahora.Month, 1);
        TotalCompras = _todas.Count;
        GastadoMes = _todas.Where(c => c.FechaLocal >= inicioMes).Sum(c => c.Compra.Total);
        // For purchases still on credit, CompletarDevolucionAsync lowers Total by each completed
        // refund, so those returns already reduce this debt figure.
        CreditoPendienteTotal = _todas.Where(c => c.Compra.EsCreditado && !c.Compra.EsPagado).Sum(c => c.Compra.Total);
        PedidosEnCamino = _todas.Count(c => !c.Compra.Recibida);

        // The counts use the same predicates as the filter switch, so each label matches what its
        // filter shows when the search box is empty.
        EtiquetaTodas = $"Todas ({_todas.Count})";
        EtiquetaPendPago = $"Pend. pago ({_todas.Count(c => c.Compra.EsCreditado && !c.Compra.EsPagado)})";
        EtiquetaPagadas = $"Pagadas ({_todas.Count(c => !c.Compra.EsCreditado || c.Compra.EsPagado)})";
        EtiquetaRecibidas = $"Recibidas ({_todas.Count(c => c.Compra.Recibida)})";
        EtiquetaPorRecibir = $"Por recibir ({_todas.Count(c => !c.Compra.Recibida)})";
    }

    private void Refrescar()
    {
        RecalcularEstadisticas();
        AplicarFiltro();
    }

    /// <summary>
    /// Parses with NumberStyles.Any and the invariant culture, so "12.5" gives 12.5. The comma is
    /// read as a thousands separator, so "12,5" gives 125. Text that cannot be parsed gives 0.
    /// </summary>
    private static double ParsearDouble(string? valor) =>
        double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Decimal points are allowed only with zero fractions: "3.0" gives 3, while "3.5" fails and
    /// gives 0, which AgregarItemCarrito then rejects.
    /// </summary>
    private static int ParsearEntero(string? valor) =>
        int.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Builds a cash note. For example, the prefix "Compra de inventario" with folio "F-12" and
    /// supplier "Norte" gives "Compra de inventario - F-12 (Norte)". An empty folio or supplier
    /// name is left out.
    /// </summary>
    private static string Etiqueta(string prefijo, Compra compra)
    {
        var texto = prefijo;
        if (!string.IsNullOrWhiteSpace(compra.Folio)) texto += $" - {compra.Folio}";
        if (!string.IsNullOrWhiteSpace(compra.ProveedorNombre)) texto += $" ({compra.ProveedorNombre})";
        return texto;
    }

    // ---- Carrito ----

    /// <summary>
    /// Agrega el item capturado al carrito. Si el nombre coincide (sin distinción de
    /// mayúsculas) con una refacción o accesorio existente, se liga por su id para que
    /// al "recibir" la compra actualice la cantidad en vez de volverlo a crear.
    /// </summary>
    [RelayCommand]
    private void AgregarItemCarrito()
    {
        // A quantity that is zero, negative or unreadable, or a blank name, ignores the request
        // with no error message.
        var cantidad = ParsearEntero(CantidadCarrito);
        var costo = ParsearDouble(CostoUnitarioCarrito);
        var nombre = NombreItemCarrito.Trim();
        if (cantidad <= 0 || string.IsNullOrWhiteSpace(nombre)) return;

        // Lines are linked to an existing record by exact name, ignoring case. Lines without a
        // match keep a null id and MarcarRecibidaAsync creates their record.
        var item = TipoItemCarrito switch
        {
            "PIEZA" => new CompraItemBorrador
            {
                TipoItem = "PIEZA",
                PiezaId = _piezasCache.FirstOrDefault(p => string.Equals(p.Nombre, nombre, StringComparison.OrdinalIgnoreCase))?.Id,
                Nombre = nombre,
                Cantidad = cantidad,
                CostoUnitario = costo,
            },
            "ACCESORIO" => BuildAccesorioItem(nombre, cantidad, costo),
            "INSUMO" => new CompraItemBorrador
            {
                TipoItem = "INSUMO",
                InsumoId = _insumosCache.FirstOrDefault(i => string.Equals(i.Nombre, nombre, StringComparison.OrdinalIgnoreCase))?.Id,
                Nombre = nombre,
                Cantidad = cantidad,
                CostoUnitario = costo,
            },
            _ => (CompraItemBorrador?)null,
        };
        // Null means either an unknown cart type or a new accessory without a category. In the
        // second case BuildAccesorioItem has already set ErrorMessage.
        if (item == null) return;

        ItemsCarrito.Add(item);
        RecalcularTotalCarrito();

        // Only the name, quantity and cost are reset. The type and the accessory category stay as
        // they are for the next line.
        NombreItemCarrito = string.Empty;
        CantidadCarrito = "1";
        CostoUnitarioCarrito = "0";
    }

    /// <summary>
    /// Arma el borrador de accesorio (existente o nuevo). Devuelve null si es un
    /// accesorio nuevo sin categoría elegida.
    /// </summary>
    private CompraItemBorrador? BuildAccesorioItem(string nombre, int cantidad, double costo)
    {
        // The match against existing accessories ignores the selected category. A known name links
        // to that accessory whatever category is chosen.
        var existente = _accesoriosCache.FirstOrDefault(a => string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
        if (existente == null && string.IsNullOrWhiteSpace(FiltroCategoriaAccesorioCarrito))
        {
            ErrorMessage = "Elige el tipo de accesorio para un accesorio nuevo.";
            return null;
        }

        // A new accessory carries its category inside TipoItem. For example, category X gives
        // ACCESORIO_X, which MarcarRecibidaAsync later cuts back to X.
        return new CompraItemBorrador
        {
            TipoItem = existente != null ? "ACCESORIO" : $"ACCESORIO_{FiltroCategoriaAccesorioCarrito}",
            AccesorioId = existente?.Id,
            Nombre = nombre,
            Cantidad = cantidad,
            CostoUnitario = costo,
        };
    }

    [RelayCommand]
    private void QuitarItemCarrito(CompraItemBorrador? item)
    {
        // Removes by reference, then recomputes the total.
        if (item == null) return;
        ItemsCarrito.Remove(item);
        RecalcularTotalCarrito();
    }

    /// <summary>
    /// Sums each draft's Subtotal. An empty cart gives 0.
    /// </summary>
    private void RecalcularTotalCarrito() => TotalCarrito = ItemsCarrito.Sum(i => i.Subtotal);

    [RelayCommand]
    private void NuevaCompra()
    {
        // When the permission check fails, the form is not opened.
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        LimpiarFormularioCompra();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarCompra() => MostrandoFormulario = false;

    /// <summary>
    /// Setting TipoItemCarrito back to PIEZA fires OnTipoItemCarritoChanged only if the type
    /// differed. That handler clears the accessory category and rebuilds the suggestions.
    /// </summary>
    private void LimpiarFormularioCompra()
    {
        ItemsCarrito.Clear();
        TotalCarrito = 0;
        ProveedorSeleccionado = null;
        Folio = string.Empty;
        MetodoPago = "CASH";
        EsCreditado = false;
        Observaciones = string.Empty;
        FechaCompra = DateTime.Now;
        TipoItemCarrito = "PIEZA";
        NombreItemCarrito = string.Empty;
        CantidadCarrito = "1";
        CostoUnitarioCarrito = "0";
    }

    /// <summary>
    /// CanExecute of the register command. The CollectionChanged hook in the constructor keeps it
    /// current.
    /// </summary>
    private bool HayArticulosEnCompra() => ItemsCarrito.Count > 0;

    [RelayCommand(CanExecute = nameof(HayArticulosEnCompra))]
    private async Task RegistrarCompraAsync()
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Rechecks the cart and the busy flag inside the command as well as through CanExecute.
        if (IsBusy || ItemsCarrito.Count == 0) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var proveedor = ProveedorSeleccionado?.Proveedor;
            // Purchases paid at once are saved as already paid. Every purchase starts as not
            // received, so stock enters only in MarcarRecibidaAsync.
            var compra = new Compra
            {
                ProveedorId = proveedor?.Id,
                ProveedorNombre = proveedor?.Nombre ?? string.Empty,
                Fecha = FechaCompra.ToUniversalTime().ToString("o"),
                Folio = Folio.Trim(),
                MetodoPago = MetodoPago,
                EsCreditado = EsCreditado,
                EsPagado = !EsCreditado,
                Recibida = false,
                Total = TotalCarrito,
                Observaciones = Observaciones.Trim(),
            };

            // Lines are linked to the id the repository returned for the new purchase.
            var creada = await _repo.CrearAsync(compra);
            var card = new CompraCard(creada);
            // Lines are saved one at a time in cart order. The card keeps the saved lines, with
            // their ids, because SolicitarDevolucionAsync requires a line id.
            foreach (var borrador in ItemsCarrito)
            {
                var item = new CompraItem
                {
                    CompraId = creada.Id!.Value,
                    PiezaId = borrador.PiezaId,
                    AccesorioId = borrador.AccesorioId,
                    InsumoId = borrador.InsumoId,
                    TipoItem = borrador.TipoItem,
                    Nombre = borrador.Nombre,
                    Cantidad = borrador.Cantidad,
                    CostoUnitario = borrador.CostoUnitario,
                    Subtotal = borrador.Subtotal,
                };
                card.Items.Add(new CompraItemFila(card, await _repo.AgregarItemAsync(item)));
            }

            // RefrescarColecciones runs once, after all lines are on the card.
            card.RefrescarColecciones();

            // Solo descuenta de caja si la compra se pagó de contado al registrarla.
            // Si es a crédito, el egreso se registra hasta que se marque el pago.
            if (!creada.EsCreditado && creada.Total > 0)
                await _caja.InsertarMovimientoAsync(
                    "WITHDRAWAL", creada.MetodoPago, creada.Total,
                    nota: Etiqueta("Compra de inventario", creada));

            // The logo comes from Proveedores. The card goes straight into the master list instead
            // of triggering a full reload.
            AsignarLogo(card);
            _todas.Add(card);
            LimpiarFormularioCompra();
            MostrandoFormulario = false;
            Refrescar();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo registrar la compra: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AlternarItems(CompraCard? card)
    {
        // Toggles whether the card's lines are shown. A null card does nothing.
        if (card != null)
            card.Expandido = !card.Expandido;
    }

    /// <summary>
    /// Replaces the card's purchase with what the repository returns, so later reads see the saved
    /// values.
    /// </summary>
    private async Task ActualizarCompraAsync(CompraCard card) => card.Compra = await _repo.ActualizarAsync(card.Compra);

    [RelayCommand]
    private async Task MarcarRecibidaAsync(CompraCard? card)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Purchases already received are ignored, so stock is never added twice for the same
        // purchase.
        if (IsBusy || card == null || card.Compra.Recibida) return;
        // With no lines loaded, receiving would add no stock yet still mark the purchase received,
        // so it stops here.
        if (card.Items.Count == 0)
        {
            ErrorMessage = "Los artículos de esta compra aún no han terminado de sincronizar. Actualiza e inténtalo de nuevo.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var compra = card.Compra;
            // For example, an empty folio with id 7 gives "Compra #7", and folio F-3 gives "Compra
            // folio F-3".
            var nota = string.IsNullOrWhiteSpace(compra.Folio) ? $"Compra #{compra.Id}" : $"Compra folio {compra.Folio}";
            // Linked lines add stock to their record, checked in the order part, accessory,
            // supply. Unlinked lines are created according to TipoItem: INSUMO, a prefix of
            // ACCESORIO_, or otherwise a part.
            foreach (var fila in card.Items)
            {
                var item = fila.Item;
                if (item.PiezaId is { } piezaId)
                {
                    // Parts register an entry with cost, note and supplier, while accessories and
                    // supplies only add quantity. A linked record missing from the cache adds no
                    // stock.
                    if (_piezasCache.FirstOrDefault(p => p.Id == piezaId) is { } pieza)
                        Reemplazar(_piezasCache, await _piezaRepo.RegistrarEntradaAsync(pieza, item.Cantidad, item.CostoUnitario, nota, compra.ProveedorId));
                }
                else if (item.AccesorioId is { } accesorioId)
                {
                    if (_accesoriosCache.FirstOrDefault(a => a.Id == accesorioId) is { } accesorio)
                        Reemplazar(_accesoriosCache, await _accesorioRepo.AgregarStockAsync(accesorio, item.Cantidad));
                }
                else if (item.InsumoId is { } insumoId)
                {
                    if (_insumosCache.FirstOrDefault(i => i.Id == insumoId) is { } insumo)
                        Reemplazar(_insumosCache, await _insumoRepo.AgregarStockAsync(insumo, item.Cantidad));
                }
                else if (item.TipoItem == "INSUMO")
                {
                    // Nuevo insumo: se crea en el catálogo y queda ligado a la fila de la compra.
                    var nuevoInsumo = await _insumoRepo.CrearAsync(new Insumo
                    {
                        Nombre = item.Nombre,
                        CostoUnitario = item.CostoUnitario,
                        Proveedor = compra.ProveedorNombre,
                    });
                    // The new supply gets its stock, joins the cache, and has its id written back
                    // to the saved line. Later reverts, deletions and returns can then find it.
                    var guardadoInsumo = await _insumoRepo.AgregarStockAsync(nuevoInsumo, item.Cantidad);
                    _insumosCache.Add(guardadoInsumo);
                    item.InsumoId = guardadoInsumo.Id;
                    await _repo.ActualizarItemAsync(item);
                }
                else if (item.TipoItem.StartsWith("ACCESORIO_"))
                {
                    // Nuevo accesorio con la categoría elegida en el carrito; queda
                    // ligado a la fila de la compra.
                    var nuevoAccesorio = await _accesorioRepo.CrearAsync(new Accesorio
                    {
                        Nombre = item.Nombre,
                        Categoria = item.TipoItem["ACCESORIO_".Length..],
                        PrecioCosto = item.CostoUnitario,
                        Proveedor = compra.ProveedorNombre,
                    });
                    // Same linking steps as for supplies. The category comes from the ACCESORIO_
                    // prefix slice above.
                    var guardado = await _accesorioRepo.AgregarStockAsync(nuevoAccesorio, item.Cantidad);
                    _accesoriosCache.Add(guardado);
                    item.AccesorioId = guardado.Id;
                    await _repo.ActualizarItemAsync(item);
                }
                else
                {
                    // Nueva refacción: se crea sin código ni precios y queda ligada a la
                    // fila de la compra. Se completa después en Inventario.
                    var nueva = await _piezaRepo.CrearAsync(new Pieza
                    {
                        Nombre = item.Nombre,
                        CostoUnitario = item.CostoUnitario,
                        ProveedorId = compra.ProveedorId,
                    });
                    // The new part's first entry carries the line's cost and the purchase note,
                    // like entries for linked parts.
                    var guardada = await _piezaRepo.RegistrarEntradaAsync(nueva, item.Cantidad, item.CostoUnitario, nota, compra.ProveedorId);
                    _piezasCache.Add(guardada);
                    item.PiezaId = guardada.Id;
                    await _repo.ActualizarItemAsync(item);
                }
            }

            // The received flag is saved only after every line has been processed. Refrescar then
            // recomputes PuedeRevertir against the updated caches.
            compra.Recibida = true;
            await ActualizarCompraAsync(card);
            Refrescar();
            // Incluye en el autocompletado los artículos recién creados.
            ActualizarSugerencias();

            // Aviso recordatorio: los artículos recién registrados quedan incompletos
            // (sin código, precios ni descripción) y hay que completarlos en Inventario.
            System.Windows.MessageBox.Show(
                "Los artículos de esta compra ya fueron registrados en el inventario.\n\n" +
                "Recuerda entrar a Inventario y configurar los precios de venta, códigos, descripción y demás detalles de cada artículo nuevo.",
                "Artículos en inventario",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Lines processed before the failure keep the stock they added.
            ErrorMessage = $"No se pudo marcar como recibida: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Unidades de un item ya regresadas a proveedor (no descuentan del inventario de nuevo).</summary>
    private static int DevueltasCompletadas(CompraCard card, CompraItem item) =>
        card.Devoluciones.Where(d => d.Devolucion.CompraItemId == item.Id && d.Devolucion.Completada).Sum(d => d.Devolucion.Cantidad);

    /// <summary>
    /// True si se puede quitar la recepción: la compra está recibida y cada artículo
    /// ligado aún tiene existencias en inventario.
    /// </summary>
    private bool CalcularPuedeRevertir(CompraCard card)
    {
        // Only received purchases with loaded lines can be reverted.
        if (!card.Compra.Recibida || card.Items.Count == 0)
            return false;

        // Every linked line needs stock above zero. A linked record missing from the cache counts
        // as -1 and blocks the revert. Only a positive quantity is required here;
        // RevertirRecibidaAsync checks the full amount.
        return card.Items.All(fila =>
        {
            var item = fila.Item;
            if (item.PiezaId is { } piezaId)
                return (_piezasCache.FirstOrDefault(p => p.Id == piezaId)?.StockActual ?? -1) > 0;
            if (item.AccesorioId is { } accesorioId)
                return (_accesoriosCache.FirstOrDefault(a => a.Id == accesorioId)?.Stock ?? -1) > 0;
            if (item.InsumoId is { } insumoId)
                return (_insumosCache.FirstOrDefault(i => i.Id == insumoId)?.Stock ?? -1) > 0;
            // Artículos sin registro ligado: no hay stock que verificar.
            return true;
        });
    }

    /// <summary>
    /// Parts register a return with the note, while accessories and supplies only lower their
    /// stock. Unlinked lines, or lines whose record is not cached, change nothing.
    /// </summary>
    private async Task DescontarInventarioAsync(CompraItem item, int cantidad, string nota)
    {
        if (item.PiezaId is { } piezaId)
        {
            if (_piezasCache.FirstOrDefault(p => p.Id == piezaId) is { } pieza)
                Reemplazar(_piezasCache, await _piezaRepo.RegistrarDevolucionAsync(pieza, cantidad, nota));
        }
        else if (item.AccesorioId is { } accesorioId)
        {
            if (_accesoriosCache.FirstOrDefault(a => a.Id == accesorioId) is { } accesorio)
                Reemplazar(_accesoriosCache, await _accesorioRepo.DescontarStockAsync(accesorio, cantidad));
        }
        else if (item.InsumoId is { } insumoId)
        {
            if (_insumosCache.FirstOrDefault(i => i.Id == insumoId) is { } insumo)
                Reemplazar(_insumosCache, await _insumoRepo.DescontarStockAsync(insumo, cantidad));
        }
    }

    [RelayCommand]
    private async Task RevertirRecibidaAsync(CompraCard? card)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Only received purchases can be reverted.
        if (IsBusy || card == null || !card.Compra.Recibida) return;

        if (System.Windows.MessageBox.Show(
                "¿Revertir recepción? Se descontará del inventario el stock que entró con esta compra y volverá a quedar como pedida.",
                "Revertir recepción", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Stock is reloaded first, because other screens may have used it since the last load.
            await RecargarInventarioAsync();

            // Con el inventario recién cargado se verifica que cada artículo tenga
            // stock suficiente antes de descontar.
            foreach (var fila in card.Items)
            {
                var item = fila.Item;
                // Units still to remove equal the bought quantity minus units already sent back by
                // completed returns. For example, 10 bought with 3 returned gives 7, so a stock of
                // 5 stops the revert.
                var pendientes = item.Cantidad - DevueltasCompletadas(card, item);
                if (pendientes <= 0)
                    continue;

                // Stays null for unlinked lines or records missing from the cache, and those lines
                // skip the sufficiency check.
                int? actual = null;
                if (item.PiezaId is { } piezaId)
                    actual = _piezasCache.FirstOrDefault(p => p.Id == piezaId)?.StockActual;
                else if (item.AccesorioId is { } accesorioId)
                    actual = _accesoriosCache.FirstOrDefault(a => a.Id == accesorioId)?.Stock;
                else if (item.InsumoId is { } insumoId)
                    actual = _insumosCache.FirstOrDefault(i => i.Id == insumoId)?.Stock;

                if (actual != null && actual < pendientes)
                {
                    System.Windows.MessageBox.Show(
                        $"\"{item.Nombre}\" ya no tiene stock suficiente (probablemente ya se usó). Revertir dejaría el inventario en negativo. Ajusta el stock manualmente si es necesario.",
                        "No se puede revertir", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Every line is checked before any stock is removed, so a failing line leaves
                    // the inventory untouched. The finally block still clears IsBusy.
                    return;
                }
            }

            // The note uses the folio when there is one and the id otherwise, as in
            // MarcarRecibidaAsync.
            var notaDevolucion = string.IsNullOrWhiteSpace(card.Compra.Folio) ? $"Reversión compra #{card.Compra.Id}" : $"Reversión compra folio {card.Compra.Folio}";
            foreach (var fila in card.Items)
            {
                var item = fila.Item;
                var pendientes = item.Cantidad - DevueltasCompletadas(card, item);
                if (pendientes > 0)
                    await DescontarInventarioAsync(item, pendientes, notaDevolucion);
            }

            // Clears the received flag only after all stock was removed, so the purchase shows
            // again as ordered.
            card.Compra.Recibida = false;
            await ActualizarCompraAsync(card);
            Refrescar();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo revertir la recepción: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RegistrarPagoAsync(CompraCard? card)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Only cards whose EsCreditoPendiente is true can be paid.
        if (IsBusy || card == null || !card.EsCreditoPendiente) return;

        // The dialog starts on the purchase's current method. A null result means the user
        // cancelled, and nothing changes.
        var metodo = Dialogos.ElegirMetodoPago(
            "Registrar pago",
            $"{card.NombreProveedor} — {card.Compra.Total:C2}\n\nMétodo de pago:",
            card.Compra.MetodoPago, "Registrar pago");
        if (metodo == null) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Withdraws the current Total. For example, a 300 purchase with a 120 return completed
            // while unpaid withdraws 180. Nothing is withdrawn for a zero total.
            if (card.Compra.Total > 0)
                await _caja.InsertarMovimientoAsync(
                    "WITHDRAWAL", metodo, card.Compra.Total,
                    nota: Etiqueta("Pago compra crédito", card.Compra));
            card.Compra.EsPagado = true;
            // The method actually used for the payment replaces the method stored on the purchase.
            card.Compra.MetodoPago = metodo;
            await ActualizarCompraAsync(card);
            Refrescar();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo registrar el pago: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(CompraCard? card)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Both pending and received purchases can be deleted.
        if (IsBusy || card == null) return;

        var compra = card.Compra;
        // Si ya está recibida pero los items aún no han cargado, se borraría sin
        // descontar esos artículos del inventario → stock "fantasma".
        if (compra.Recibida && card.Items.Count == 0)
        {
            ErrorMessage = "Los artículos de esta compra aún no han terminado de sincronizar. Actualiza e inténtalo de nuevo.";
            return;
        }

        // Si ya se había pagado (contado o pagada a crédito), el dinero ya salió de
        // caja y hay que regresarlo. Si el crédito nunca se pagó, nunca salió nada.
        var dineroYaSalio = !compra.EsCreditado || compra.EsPagado;

        // The confirmation lists exactly the stock and cash actions that the conditions below will
        // perform.
        var mensaje = "¿Eliminar esta compra?";
        if (compra.Recibida)
            mensaje += "\n\n• Se descontará del inventario el stock que entró con ella.";
        if (dineroYaSalio && compra.Total > 0)
            mensaje += "\n• Se registrará en caja el reembolso de lo pagado.";

        if (System.Windows.MessageBox.Show(mensaje, "Eliminar compra", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Regreso del stock: por cada renglón de la compra ya recibida se descuenta
            // lo que entró, salvo las unidades que ya se hayan regresado a proveedor por
            // una devolución completada (esas ya se descontaron en su momento).
            if (compra.Recibida)
            {
                // Reloads stock before removing it, so current figures are used.
                await RecargarInventarioAsync();
                var notaDevolucion = string.IsNullOrWhiteSpace(compra.Folio)
                    ? $"Cancelación compra #{compra.Id}"
                    : $"Cancelación compra folio {compra.Folio}";
                foreach (var fila in card.Items)
                {
                    var item = fila.Item;
                    // Removes the quantity bought minus units already returned. For example, 10
                    // bought with 4 returned removes 6, and a line whose units were all returned
                    // is skipped.
                    var restante = item.Cantidad - DevueltasCompletadas(card, item);
                    if (restante > 0)
                        await DescontarInventarioAsync(item, restante, notaDevolucion);
                }
            }

            // Reembolso: lo que realmente se desembolsó (compra total pagada menos lo ya
            // devuelto y reembolsado por devoluciones completadas).
            if (dineroYaSalio && compra.Total > 0)
            {
                // Example: a 500 purchase with completed returns refunding 120 records a 380
                // refund. Nothing is recorded when the returns already cover the whole total.
                var reembolsado = card.Devoluciones.Where(d => d.Devolucion.Completada).Sum(d => d.Devolucion.MontoReembolso);
                var porReembolsar = compra.Total - reembolsado;
                if (porReembolsar > 0)
                {
                    var concepto = $"Cancelación compra";
                    if (!string.IsNullOrWhiteSpace(compra.Folio)) concepto += $" {compra.Folio}";
                    if (!string.IsNullOrWhiteSpace(compra.ProveedorNombre)) concepto += $" ({compra.ProveedorNombre})";
                    // The refund is recorded as a SALE movement, so money comes back in, using the
                    // purchase's own payment method.
                    await _caja.InsertarMovimientoAsync("SALE", compra.MetodoPago, porReembolsar, nota: concepto);
                }
            }

            // The purchase is deleted only after the stock and cash steps. It then leaves the
            // master list and the view is refreshed.
            await _repo.EliminarAsync(compra);
            _todas.Remove(card);
            Refrescar();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo eliminar la compra: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SolicitarDevolucionAsync(CompraItemFila? fila)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Needs a saved line id, which the return record refers to.
        if (IsBusy || fila?.Item.Id == null) return;

        var item = fila.Item;
        // The dialog starts at the line quantity, with a minimum of 1, and previews cost times
        // units. For example, cost 25 and 3 units shows a 75 refund.
        var cantidad = Dialogos.ElegirCantidad("Solicitar devolución", item.Nombre, Math.Max(1, item.Cantidad), n => $"Reembolso: {item.CostoUnitario * n:C2}");
        if (cantidad == null) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Requesting a return changes neither stock nor cash. Both happen in
            // CompletarDevolucionAsync.
            var devolucion = await _repo.SolicitarDevolucionAsync(fila.Card.Compra, item, cantidad.Value);
            fila.Card.Devoluciones.Add(new DevolucionFila(fila.Card, devolucion));
            fila.Card.RefrescarColecciones();
            // The card is expanded so the new pending return is visible.
            fila.Card.Expandido = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo solicitar la devolución: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CompletarDevolucionAsync(DevolucionFila? fila)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Returns already completed are ignored, so stock and money move only once per return.
        if (IsBusy || fila == null || fila.Devolucion.Completada) return;

        var card = fila.Card;
        var devolucion = fila.Devolucion;
        // Null when the line is not on the card. The return then completes without removing stock.
        var item = card.Items.FirstOrDefault(i => i.Item.Id == devolucion.CompraItemId)?.Item;
        // Captured before any change, because lowering Total or marking the return complete must
        // not change which branch runs.
        var esCreditoPendiente = card.EsCreditoPendiente;
        var metodo = card.Compra.MetodoPago;

        // Unpaid credit only needs a confirmation. Otherwise the user picks the method through
        // which the money came back.
        if (esCreditoPendiente)
        {
            var confirmar = System.Windows.MessageBox.Show(
                $"{devolucion.NombreItem} · {devolucion.Cantidad} uds — {devolucion.MontoReembolso:C2}\n\nEsta compra aún no está pagada. El monto se descontará de tu deuda pendiente con el proveedor.",
                "Descontar de la deuda", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (confirmar != MessageBoxResult.OK) return;
        }
        else
        {
            var elegido = Dialogos.ElegirMetodoPago(
                "Reembolso recibido",
                $"{devolucion.NombreItem} · {devolucion.Cantidad} uds — {devolucion.MontoReembolso:C2}\n\nMétodo de devolución:",
                card.Compra.MetodoPago, "Confirmar reembolso");
            if (elegido == null) return;
            metodo = elegido;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Stock is removed only if the purchase was received, since before that the units
            // never entered inventory.
            if (card.Compra.Recibida && item != null)
            {
                // Refresca el stock antes de descontar para trabajar con las
                // existencias actuales.
                await RecargarInventarioAsync();
                await DescontarInventarioAsync(item, devolucion.Cantidad, "Devolución a proveedor");
            }

            if (devolucion.MontoReembolso > 0)
            {
                // Instead of cash, unpaid credit lowers the debt, clamped at zero. For example,
                // total 300 with a 120 refund leaves 180, and a 400 refund leaves 0.
                if (esCreditoPendiente)
                {
                    // Todavía no se había pagado: en vez de entrar el dinero a caja, se
                    // reduce la deuda pendiente con el proveedor (el total de la compra
                    // baja por el monto devuelto).
                    card.Compra.Total = Math.Max(0, card.Compra.Total - devolucion.MontoReembolso);
                    await ActualizarCompraAsync(card);
                }
                else
                {
                    // Paid purchases bring the refund into cash as a SALE movement with the chosen
                    // method.
                    await _caja.InsertarMovimientoAsync(
                        "SALE", metodo, devolucion.MontoReembolso,
                        nota: $"Devolución: {devolucion.NombreItem}");
                }
            }

            // The row is replaced at the same position with one built from the completed return,
            // so bound views show its new state.
            var completada = await _repo.MarcarDevolucionCompletadaAsync(devolucion);
            var idx = card.Devoluciones.IndexOf(fila);
            if (idx >= 0)
                card.Devoluciones[idx] = new DevolucionFila(card, completada);
            // Refreshes the statistics, since a credit purchase's total may have changed.
            Refrescar();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo completar la devolución: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CancelarDevolucionAsync(DevolucionFila? fila)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Only pending returns can be cancelled. They have not moved stock or cash, so removing
        // the record is enough.
        if (IsBusy || fila == null || fila.Devolucion.Completada) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The row leaves the card only after the repository call succeeds.
            await _repo.CancelarDevolucionAsync(fila.Devolucion);
            fila.Card.Devoluciones.Remove(fila);
            fila.Card.RefrescarColecciones();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo cancelar la devolución: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static void Reemplazar(List<Pieza> lista, Pieza nueva)
    {
        // Matches by Id. An entity not yet in the cache is appended. The two overloads below
        // follow the same rule for supplies and accessories.
        var idx = lista.FindIndex(p => p.Id == nueva.Id);
        if (idx >= 0)
            lista[idx] = nueva;
        else
            lista.Add(nueva);
    }

    private static void Reemplazar(List<Insumo> lista, Insumo nuevo)
    {
        var idx = lista.FindIndex(x => x.Id == nuevo.Id);
        if (idx >= 0)
            lista[idx] = nuevo;
        else
            lista.Add(nuevo);
    }

    private static void Reemplazar(List<Accesorio> lista, Accesorio nuevo)
    {
        var idx = lista.FindIndex(a => a.Id == nuevo.Id);
        if (idx >= 0)
            lista[idx] = nuevo;
        else
            lista.Add(nuevo);
    }

    /// <summary>
    /// Search, filter and sort changes all rebuild the visible list immediately.
    /// </summary>
    partial void OnSearchTextChanged(string value) => AplicarFiltro();

    partial void OnFiltroSeleccionadoChanged(string value) => AplicarFiltro();

    partial void OnOrdenSeleccionadoChanged(string value) => AplicarFiltro();

    partial void OnTipoItemCarritoChanged(string value)
    {
        // A type other than ACCESORIO drops the category, so it cannot narrow suggestions or reach
        // a later accessory line.
        EsTipoAccesorio = value == "ACCESORIO";
        NombreItemCarrito = string.Empty;
        if (!EsTipoAccesorio)
            FiltroCategoriaAccesorioCarrito = string.Empty;
        ActualizarSugerencias();
    }

    /// <summary>
    /// A new category only rebuilds the accessory suggestions.
    /// </summary>
    partial void OnFiltroCategoriaAccesorioCarritoChanged(string value) => ActualizarSugerencias();

    /// <summary>
    /// Sugiere el costo unitario de la refacción, insumo o accesorio del carrito si ya
    /// existe con ese nombre. Solo rellena si el usuario no lo ha escrito aún — nunca
    /// pisa un costo ya capturado a mano.
    /// </summary>
    partial void OnNombreItemCarritoChanged(string value)
    {
        // Runs only when the name is not empty and the cost still parses to 0 or less. Clearing
        // the name after adding a line therefore does nothing here.
        var nombre = value.Trim();
        if (nombre.Length == 0 || ParsearDouble(CostoUnitarioCarrito) > 0) return;

        // The default arm covers accessories and uses their PrecioCosto. The accessory match
        // ignores the selected category.
        double? costo = TipoItemCarrito switch
        {
            "PIEZA" => _piezasCache.FirstOrDefault(p => string.Equals(p.Nombre, nombre, StringComparison.OrdinalIgnoreCase))?.CostoUnitario,
            "INSUMO" => _insumosCache.FirstOrDefault(i => string.Equals(i.Nombre, nombre, StringComparison.OrdinalIgnoreCase))?.CostoUnitario,
            _ => _accesoriosCache.FirstOrDefault(a => string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase))?.PrecioCosto,
        };

        // Written with up to two decimals in the invariant culture. For example, 45.5 gives "45.5"
        // and 45 gives "45". A missing or zero cost leaves the field as it is.
        if (costo is > 0)
            CostoUnitarioCarrito = costo.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

}

/*
 * Runs the accessories inventory screen. It keeps the full list from the repository in _todos and
 * fills Accesorios with a filtered, name-sorted copy each time the search text, category or
 * low-stock flag changes. One form (the Nuevo* properties) serves both create and edit, and
 * GuardarAsync picks the path by whether _accesorioEnEdicion is set. A new item with initial stock
 * first opens a payment step; confirming it calls GuardarAsync again and may record a cash-box
 * expense. A chosen photo is compressed and kept in memory, uploaded only on save, and deleted
 * again if the save fails. Scanner input through AlEscanear fills the form's barcode, finds an
 * existing item, or opens a new form with that code.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;
using PelriVik.Windows.App.Views;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class AccesoriosViewModel : ObservableObject, IFormularioDialogo, IReceptorEscaner
{
    private readonly AccesorioRepository _repo;
    /// <summary>
    /// Unfiltered list of every loaded accessory. Statistics, code lookup and filtering all read
    /// from it; Accesorios is only the visible projection.
    /// </summary>
    private readonly List<Accesorio> _todos = new();
    /// <summary>
    /// Null means the form creates a new accessory. Otherwise it holds the object passed to
    /// EditarAccesorio, which GuardarAsync changes in place.
    /// </summary>
    private Accesorio? _accesorioEnEdicion;
    /// <summary>
    /// Optional. When null, a confirmed payment never produces a cash movement.
    /// </summary>
    private readonly CajaRepository? _caja;
    /// <summary>
    /// Optional. When null, CargarProveedoresAsync returns at once, so the options stay at "Sin
    /// proveedor" plus any name added by AsegurarOpcionProveedor.
    /// </summary>
    private readonly ProveedorRepository? _proveedorRepo;

    /// <summary>
    /// Display-only option. ProveedorElegido maps it to an empty NuevoProveedor, so it is never
    /// stored on an accessory.
    /// </summary>
    public const string SinProveedor = "Sin proveedor";

    /// <summary>
    /// Always starts with SinProveedor, both after construction and after each reload in
    /// CargarProveedoresAsync.
    /// </summary>
    public ObservableCollection<string> OpcionesProveedor { get; } = new();

    /// <summary>
    /// No hay proveedores activos registrados: sólo se ofrece “Sin proveedor”.
    /// </summary>
    [ObservableProperty] private bool _sinProveedoresRegistrados;

    /// <summary>
    /// This property and the two filter properties below trigger AplicarFiltro through their change
    /// handlers.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _filtroCategoria = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _modoEdicion;
    [ObservableProperty] private bool _mostrandoFormulario;
    [ObservableProperty] private bool _soloStockBajo;
    /// <summary>
    /// These three statistics are computed over _todos, so they ignore the active filters.
    /// </summary>
    [ObservableProperty] private int _totalAccesorios;
    [ObservableProperty] private int _accesoriosStockBajo;
    [ObservableProperty] private double _valorTotalInventario;

    public ObservableCollection<Accesorio> Accesorios { get; } = new();

    [ObservableProperty] private string _nuevoNombre = string.Empty;
    [ObservableProperty] private string _nuevaMarca = string.Empty;
    [ObservableProperty] private string _nuevoModeloCompatible = string.Empty;
    /// <summary>
    /// These defaults must match the ones LimpiarFormulario restores. They are strings because
    /// GuardarAsync parses them only on save.
    /// </summary>
    [ObservableProperty] private string _nuevaCategoria = "OTROS";
    [ObservableProperty] private string _nuevoPrecioCosto = "0";
    [ObservableProperty] private string _nuevoPrecioVenta = "0";
    [ObservableProperty] private string _nuevoStockMinimo = "1";
    [ObservableProperty] private string _nuevoStockInicial = "0";
    [ObservableProperty] private string _nuevoProveedor = string.Empty;
    [ObservableProperty] private string _nuevoColor = string.Empty;
    [ObservableProperty] private string _nuevaVariante = string.Empty;
    [ObservableProperty] private string _nuevoCodigoBarras = string.Empty;
    [ObservableProperty] private string _nuevaDescripcion = string.Empty;

    // FOTO DEL ACCESORIO - se elige del PC y viaja al repositorio en el envío
    private byte[]? _fotoNueva;
    // Se quitó la foto: el envío debe vaciar fotoPath para que el accesorio deje de
    // mostrarse con la foto que tenía.
    private bool _quitarFoto;
    /// <summary>
    /// Generation counter for photo loads. Every photo action or form reset increments it, so a
    /// CargarFotoEdicionAsync that finishes later sees a different value and discards its result.
    /// </summary>
    private int _cargaFotoId;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TieneFoto))] [NotifyPropertyChangedFor(nameof(TextoBotonFoto))]
    private System.Windows.Media.ImageSource? _fotoPreview;
    public bool TieneFoto => FotoPreview is not null;
    public string TextoBotonFoto => TieneFoto ? "Cambiar foto" : "Seleccionar foto";

    public AccesoriosViewModel(AccesorioRepository repo, CajaRepository? caja = null,
                                ProveedorRepository? proveedorRepo = null)
    {
        _repo = repo;
        _caja = caja;
        _proveedorRepo = proveedorRepo;
        OpcionesProveedor.Add(SinProveedor);
    }

    /// <summary>
    /// Binding wrapper over NuevoProveedor. An empty or whitespace supplier reads back as
    /// SinProveedor, and writing SinProveedor stores an empty string. Null writes are ignored.
    /// </summary>
    public string ProveedorElegido
    {
        get => !string.IsNullOrWhiteSpace(NuevoProveedor) ? NuevoProveedor : SinProveedor;
        set
        {
            if (value is null) return;
            NuevoProveedor = value == SinProveedor ? string.Empty : value;
        }
    }

    /// <summary>
    /// Adds the current supplier to the options even if it is not an active supplier. This lets an
    /// edited item's supplier still be selected, and notifies the wrapper property.
    /// </summary>
    partial void OnNuevoProveedorChanged(string value)
    {
        AsegurarOpcionProveedor(value);
        OnPropertyChanged(nameof(ProveedorElegido));
    }

    /// <summary>
    /// Reloads suppliers only when the form goes from hidden to shown, because generated properties
    /// raise change events only on an actual change.
    /// </summary>
    partial void OnMostrandoFormularioChanged(bool value)
    {
        if (value) _ = CargarProveedoresAsync();
    }

    partial void OnSearchTextChanged(string value) => AplicarFiltro();
    partial void OnFiltroCategoriaChanged(string value) => AplicarFiltro();
    partial void OnSoloStockBajoChanged(bool value) => AplicarFiltro();

    /// <summary>
    /// Skips blanks and exact duplicates. Contains uses the default string equality, so the
    /// comparison is case-sensitive here.
    /// </summary>
    private void AsegurarOpcionProveedor(string? nombre)
    {
        if (!string.IsNullOrWhiteSpace(nombre) && !OpcionesProveedor.Contains(nombre))
            OpcionesProveedor.Add(nombre);
    }

    /// <summary>
    /// Builds the supplier list from active suppliers with non-blank names. Names are trimmed,
    /// de-duplicated ignoring case in the current culture, and sorted the same way, so "Acme " and
    /// "ACME" collapse to one entry.
    /// </summary>
    private async Task CargarProveedoresAsync()
    {
        if (_proveedorRepo is null) return;
        try
        {
            var nombres = (await _proveedorRepo.ListarAsync())
                .Where(p => p.Activo && !string.IsNullOrWhiteSpace(p.Nombre))
                .Select(p => p.Nombre.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Captured before Clear so the form's current supplier can be re-added after the list
            // is rebuilt.
            var actual = NuevoProveedor;
            OpcionesProveedor.Clear();
            OpcionesProveedor.Add(SinProveedor);
            foreach (var n in nombres) OpcionesProveedor.Add(n);
            AsegurarOpcionProveedor(actual);
            // Set only after a successful load. Any exception leaves the previous options and flag
            // as they were.
            SinProveedoresRegistrados = nombres.Count == 0;
            OnPropertyChanged(nameof(ProveedorElegido));
        }
        catch { /* si falla, queda "Sin proveedor" */ }
    }

    public string TituloFormulario => ModoEdicion ? "Editar accesorio" : "Nuevo accesorio";

    public void CerrarFormulario() => LimpiarFormulario();

    // Miniatura del formulario y filas (400px).
    public static System.Windows.Media.ImageSource? Miniatura(byte[]? bytes, int maxLado = 400)
        => ImagenHelper.ABitmapImage(ImagenHelper.APng(bytes, maxLado));

    /// <summary>
    /// Compresses the picked file to WebP bytes held in _fotoNueva. Nothing is uploaded until
    /// GuardarAsync runs.
    /// </summary>
    [RelayCommand]
    private void SeleccionarFoto()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Foto del accesorio",
            Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.webp;*.bmp"
        };
        // ShowDialog returns a nullable bool, and any result other than true leaves the current
        // photo state untouched.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var comprimida = ImagenHelper.ComprimirWebp(dlg.FileName);
            _fotoNueva = comprimida;
            // A new photo replaces any pending removal.
            _quitarFoto = false;
            // Invalidates a photo load started by EditarAccesorio so it cannot overwrite this
            // preview.
            _cargaFotoId++;
            FotoPreview = Miniatura(comprimida);
        }
        catch (Exception ex)
        {
            // On failure, _fotoNueva and the preview keep their previous values.
            ErrorMessage = "No se pudo leer la imagen: " + ex.Message;
        }
    }

    [RelayCommand]
    private void QuitarFoto()
    {
        _fotoNueva = null;
        // Removal is flagged only when the item being edited has a stored photo path. For a new
        // item or one without a photo there is nothing to clear on save.
        _quitarFoto = _accesorioEnEdicion?.FotoPath is { Length: > 0 };
        _cargaFotoId++;
        FotoPreview = null;
    }

    /// <summary>
    /// Started without awaiting from EditarAccesorio. It shows the stored photo of the item being
    /// edited.
    /// </summary>
    private async Task CargarFotoEdicionAsync(Accesorio accesorio)
    {
        // The generation is taken before the await so any later photo action can be detected
        // afterwards.
        var id = ++_cargaFotoId;
        FotoPreview = null;
        var bytes = await _repo.ObtenerFotoAsync(accesorio.FotoPath);
        // Drops the bytes if another photo action or form reset happened in the meantime, or if a
        // different item is now being edited.
        if (id != _cargaFotoId || _accesorioEnEdicion != accesorio) return;
        FotoPreview = Miniatura(bytes);
    }

    /// <summary>
    /// Only the argument "bajo" turns the low-stock filter on. Any other value, including null,
    /// shows every stock level.
    /// </summary>
    [RelayCommand]
    private void FiltrarStock(string? modo)
    {
        SoloStockBajo = modo == "bajo";
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        SearchText = string.Empty;
        FiltroCategoria = string.Empty;
        SoloStockBajo = false;
    }

    [RelayCommand] private Task ExportarRespaldoAsync()
        => RespaldoUi.ExportarAsync(Core.Respaldo.ModuloRespaldo.Accesorios, "Accesorios");
    /// <summary>
    /// Reloads the list only when ImportarAsync reports true.
    /// </summary>
    [RelayCommand] private async Task ImportarRespaldoAsync()
    {
        if (await RespaldoUi.ImportarAsync(Core.Respaldo.ModuloRespaldo.Accesorios))
            await CargarAsync();
    }

    /// <summary>
    /// IsBusy is shared with saving, deleting and adding stock, so a reload requested while any of
    /// them runs is ignored.
    /// </summary>
    [RelayCommand]
    private async Task CargarAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var lista = await _repo.ListarAsync();
            // _todos is replaced only after the fetch succeeds. On an exception the previous
            // contents remain.
            _todos.Clear();
            _todos.AddRange(lista);
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar el inventario de accesorios: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // =====================================================================
    //  PAGO DEL STOCK INICIAL - se anota como egreso (salida) en la caja
    // =====================================================================
    [ObservableProperty] private bool _mostrandoPagoCompra;
    /// <summary>
    /// Set by AbrirPagoCompra only. Changing it does not call RefrescarPago by itself.
    /// </summary>
    [ObservableProperty] private double _pagoTotal;
    [ObservableProperty] private string _pagoTotalTexto = string.Empty;
    [ObservableProperty] private bool _pagoYaPagada;
    [ObservableProperty] private bool _pagoAhora;
    [ObservableProperty] private bool _pagoEfectivo = true;
    [ObservableProperty] private bool _pagoTransferencia;
    [ObservableProperty] private bool _pagoTarjeta;

    /// <summary>
    /// Totals below 0.009 count as no amount, so 0.004 is treated as zero.
    /// </summary>
    public bool PagoHayMonto => PagoTotal > 0.009;
    /// <summary>
    /// Confirmation requires either "already paid", or "pay now" with a positive amount. With
    /// neither chosen the button stays disabled.
    /// </summary>
    public bool PuedeConfirmarPago => PagoYaPagada || (PagoAhora && PagoHayMonto);
    /// <summary>
    /// Only cash is distinguished here. Transfer and card both describe the digital box.
    /// </summary>
    public string PagoAyuda => PagoEfectivo
        ? $"Se descontarán {PagoTotalTexto} de la caja de efectivo"
        : $"Se descontarán {PagoTotalTexto} de la caja digital";
    public string TextoBotonPago => PagoAhora
        ? $"Guardar y pagar {PagoTotalTexto}"
        : PagoYaPagada ? "Guardar sin mover la caja" : "Elige una opción";

    [ObservableProperty] private string _pagoNombre = string.Empty;
    [ObservableProperty] private string _pagoDetalle = string.Empty;
    /// <summary>
    /// Counted over the filtered list, not over _todos.
    /// </summary>
    [ObservableProperty] private int _etiquetasPendientes;

    // Pago confirmado y su método; se limpian al terminar el guardado.
    private bool _pagoConfirmado;
    /// <summary>
    /// One of the confirmed method codes, or null when the purchase was marked as already paid,
    /// which means no cash movement.
    /// </summary>
    private string? _metodoPagoConfirmado;

    /// <summary>
    /// Keeps the two choices exclusive: turning one on clears the other, and turning one off leaves
    /// the other as it is.
    /// </summary>
    partial void OnPagoYaPagadaChanged(bool value)
    {
        if (value) PagoAhora = false;
        RefrescarPago();
    }

    partial void OnPagoAhoraChanged(bool value)
    {
        if (value) PagoYaPagada = false;
        RefrescarPago();
    }

    /// <summary>
    /// These method flags are not made exclusive here. ConfirmarPagoCompraAsync resolves them by
    /// priority.
    /// </summary>
    partial void OnPagoEfectivoChanged(bool value) => RefrescarPago();
    partial void OnPagoTransferenciaChanged(bool value) => RefrescarPago();
    partial void OnPagoTarjetaChanged(bool value) => RefrescarPago();

    /// <summary>
    /// The derived payment properties have no backing fields, so their change notifications must be
    /// raised by hand after any input they read changes.
    /// </summary>
    private void RefrescarPago()
    {
        OnPropertyChanged(nameof(PuedeConfirmarPago));
        OnPropertyChanged(nameof(PagoAyuda));
        OnPropertyChanged(nameof(TextoBotonPago));
        OnPropertyChanged(nameof(PagoHayMonto));
    }

    /// <summary>
    /// Prepares the payment dialog from the form. For example, 3 units at cost "12.5" gives
    /// PagoTotal 37.5, detail "3 unidades × $12.50" and text "$37.50".
    /// </summary>
    private void AbrirPagoCompra(int unidades)
    {
        var costo = ParsearDouble(NuevoPrecioCosto);
        PagoNombre = NuevoNombre.Trim();
        PagoTotal = unidades * costo;
        // The suffix is empty only for exactly 1 unit, giving "unidad" versus "unidades".
        PagoDetalle = $"{unidades} unidad{(unidades == 1 ? "" : "es")} × ${costo.ToString("0.00", CultureInfo.InvariantCulture)}";
        PagoTotalTexto = "$" + PagoTotal.ToString("0.00", CultureInfo.InvariantCulture);
        PagoAhora = false;
        // A zero total preselects "already paid", so confirming works without any cash movement.
        PagoYaPagada = !PagoHayMonto;
        // Each time the dialog opens, the method resets to cash.
        PagoEfectivo = true; PagoTransferencia = PagoTarjeta = false;
        RefrescarPago();
        MostrandoPagoCompra = true;
    }

    /// <summary>
    /// Only hides the dialog. Nothing is saved, and the form stays open with its values.
    /// </summary>
    [RelayCommand]
    private void CancelarPagoCompra() => MostrandoPagoCompra = false;

    /// <summary>
    /// Records the choice and re-enters GuardarAsync. Setting _pagoConfirmado first stops
    /// GuardarAsync from reopening this dialog.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmarPagoCompraAsync()
    {
        if (!PuedeConfirmarPago) return;
        MostrandoPagoCompra = false;
        _pagoConfirmado = true;
        // Cash wins if several flags are set, then card, and transfer otherwise. Null means
        // "already paid", which GuardarAsync reads as no cash entry.
        _metodoPagoConfirmado = PagoAhora
            ? (PagoEfectivo ? "CASH" : PagoTarjeta ? "CARD" : "TRANSFER")
            : null;
        await GuardarAsync();
    }

    /// <summary>
    /// Rebuilds the visible list from _todos. Search is a case-insensitive substring match on name,
    /// brand, Pelrivik code (null read as empty) or barcode. Category must match exactly. Low stock
    /// means Stock &lt;= StockMinimo, so stock 2 with minimum 2 is included.
    /// </summary>
    private void AplicarFiltro()
    {
        IEnumerable<Accesorio> filtrados = _todos;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var texto = SearchText.Trim();
            filtrados = filtrados.Where(a =>
                a.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                a.Marca.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                (a.CodigoPelrivik ?? string.Empty).Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                a.CodigoBarras.Contains(texto, StringComparison.OrdinalIgnoreCase));
        }
        // The empty category is the "Todas" option and applies no category filter.
        if (!string.IsNullOrEmpty(FiltroCategoria))
            filtrados = filtrados.Where(a => a.Categoria == FiltroCategoria);
        if (SoloStockBajo)
            filtrados = filtrados.Where(a => a.Stock <= a.StockMinimo);

        Accesorios.Clear();
        foreach (var a in filtrados.OrderBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase))
            Accesorios.Add(a);

        // Recounted on every rebuild, so marking or unmarking labels must go through AplicarFiltro
        // to update this number.
        EtiquetasPendientes = Accesorios.Count(a => !EtiquetasImpresas.EstaImpresa(a));
    }

    private void RecalcularEstadisticas()
    {
        // Inventory value is the sum of Stock × PrecioCosto. For example, 4 units at 10 plus 0
        // units at 99 gives 40.
        TotalAccesorios = _todos.Count;
        AccesoriosStockBajo = _todos.Count(a => a.Stock <= a.StockMinimo);
        ValorTotalInventario = _todos.Sum(a => a.Stock * a.PrecioCosto);
    }

    [RelayCommand]
    private void EditarAccesorio(Accesorio? accesorio)
    {
        // The permission check runs before anything else, so a denied user leaves the form and
        // selection unchanged.
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        if (accesorio is null) return;

        _accesorioEnEdicion = accesorio;
        NuevoNombre = accesorio.Nombre;
        NuevaMarca = accesorio.Marca;
        NuevoModeloCompatible = accesorio.ModeloCompatible;
        NuevaCategoria = accesorio.Categoria;
        // Numbers are written with the invariant culture so ParsearDouble and ParsearEntero, which
        // also use it, read them back unchanged.
        NuevoPrecioCosto = accesorio.PrecioCosto.ToString(CultureInfo.InvariantCulture);
        NuevoPrecioVenta = accesorio.PrecioVenta.ToString(CultureInfo.InvariantCulture);
        // NuevoStockInicial is not loaded because the edit path never changes stock.
        NuevoStockMinimo = accesorio.StockMinimo.ToString(CultureInfo.InvariantCulture);
        // This assignment fires OnNuevoProveedorChanged, which adds the item's supplier to the
        // options if it is missing.
        NuevoProveedor = accesorio.Proveedor;
        NuevoColor = accesorio.Color;
        NuevaVariante = accesorio.Variante;
        NuevoCodigoBarras = accesorio.CodigoBarras;
        NuevaDescripcion = accesorio.Descripcion;
        _fotoNueva = null;
        _quitarFoto = false;
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;
        // The photo loads after the form is shown. Until then the preview is empty.
        _ = CargarFotoEdicionAsync(accesorio);
    }

    [RelayCommand]
    private void NuevoRegistro()
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        // LimpiarFormulario hides the form, so setting MostrandoFormulario to true below is a real
        // change and reloads the suppliers.
        LimpiarFormulario();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarEdicion() => LimpiarFormulario();

    // =====================================================================
    //  LECTURA DE CODIGOS (pistola/cámara)
    // =====================================================================
    /// <summary>
    /// Con el formulario abierto, un código llena el código de barras.
    /// Encima de la lista, busca el accesorio; si no existe, propone
    /// registrarlo con ese código.
    /// </summary>
    public bool AlEscanear(string codigo)
    {
        if (MostrandoFormulario)
        {
            NuevoCodigoBarras = codigo;
            Toast.Mostrar($"Código capturado: {codigo}", TipoToast.Success, 2);
            return true;
        }
        // Searches _todos, so a match is found even when the current filters hide it.
        var existente = BuscarPorCodigo(codigo);
        if (existente is not null)
        {
            // Clears the other filters and searches by the scanned code so the match shows in the
            // list. AplicarFiltro matches the code against barcode or Pelrivik code.
            SoloStockBajo = false;
            FiltroCategoria = string.Empty;
            SearchText = codigo;
            Toast.Mostrar($"{existente.Nombre} · stock {existente.Stock}", TipoToast.Info, 3);
            return true;
        }
        // Without edit permission, a scan of an unknown code only reports that it is missing
        // instead of opening the form.
        if (!Sesion.Puede("EDITAR_INVENTARIO"))
        {
            ErrorMessage = $"No hay ningún accesorio con el código {codigo}.";
            return true;
        }
        NuevoConCodigo(codigo);
        return true;
    }

    public void NuevoConCodigo(string codigo)
    {
        // The reset also clears any item being edited, so saving always takes the create path.
        LimpiarFormulario();
        NuevoCodigoBarras = codigo;
        ErrorMessage = null;
        MostrandoFormulario = true;
        Toast.Mostrar($"Producto nuevo: registra el accesorio con el código {codigo}", TipoToast.Info, 4);
    }

    /// <summary>
    /// Resolves a code in this order: a non-empty barcode compared ignoring case, then the Pelrivik
    /// code, then the id embedded in a label format.
    /// </summary>
    public Accesorio? BuscarPorCodigo(string codigo)
    {
        // The non-empty check keeps an empty scan from matching items that have no barcode.
        var existente = _todos.FirstOrDefault(a =>
            !string.IsNullOrEmpty(a.CodigoBarras)
            && string.Equals(a.CodigoBarras, codigo, StringComparison.OrdinalIgnoreCase))
            ?? _todos.FirstOrDefault(a => string.Equals(a.CodigoPelrivik, codigo, StringComparison.OrdinalIgnoreCase));
        if (existente is not null) return existente;

        long? id = null;
        // Two label formats carry the id: a "PELRIVIK:ACC:" prefix followed by the id, or "FA" plus
        // exactly eight digits, so "FA00000042" resolves to id 42.
        if (codigo.StartsWith("PELRIVIK:ACC:", StringComparison.Ordinal) &&
            long.TryParse(codigo["PELRIVIK:ACC:".Length..], out var idLargo))
            id = idLargo;
        else if (codigo.StartsWith("FA", StringComparison.Ordinal)
                 && codigo.Length == 10
                 && long.TryParse(codigo[2..], out var idCorto))
            id = idCorto;
        // Returns null when no format parsed or when no loaded item has that id.
        return id is not null ? _todos.FirstOrDefault(a => a.Id == id) : null;
    }

    /// <summary>Accesorio → producto de etiqueta.</summary>
    public static ProductoEtiqueta AEtiqueta(Accesorio a) => new(
        a.Id ?? 0,
        CodigoEtiquetas.DescripcionAccesorio(a.Nombre, a.Marca, a.ModeloCompatible),
        CategoriasOpciones.FirstOrDefault(o => o.Valor == a.Categoria)?.Etiqueta ?? a.Categoria,
        "ACCESORIO", string.IsNullOrWhiteSpace(a.CodigoBarras) ? null : a.CodigoBarras,
        string.IsNullOrWhiteSpace(a.CodigoPelrivik) ? null : a.CodigoPelrivik);

    /// <summary>
    /// Marks the label as printed only when the window returns a non-null result.
    /// </summary>
    [RelayCommand]
    private void GenerarCodigo(Accesorio? accesorio)
    {
        if (accesorio is null) return;
        if (GenerarCodigoWindow.Mostrar(new[] { AEtiqueta(accesorio) }) is not null)
        {
            MarcarEtiquetasImpresas(new[] { accesorio });
            Toast.Mostrar("Etiqueta guardada en Documentos\\PelriVik\\Etiquetas", TipoToast.Success);
        }
    }

    [RelayCommand]
    private void GenerarEtiquetas()
    {
        if (Accesorios.Count == 0)
        {
            ErrorMessage = "No hay accesorios en la lista para generar etiquetas.";
            return;
        }
        // A snapshot is needed because MarcarEtiquetasImpresas calls AplicarFiltro, which clears
        // and refills Accesorios.
        var lista = Accesorios.ToList();
        if (GenerarCodigoWindow.Mostrar(lista.Select(AEtiqueta).ToList()) is not null)
        {
            MarcarEtiquetasImpresas(lista);
            Toast.Mostrar("Etiquetas guardadas en Documentos\\PelriVik\\Etiquetas", TipoToast.Success);
        }
    }

    [RelayCommand]
    private void GenerarEtiquetasPendientes()
    {
        // Materialized for the same reason: the list rebuild after marking must not change this
        // set.
        var pendientes = Accesorios.Where(a => !EtiquetasImpresas.EstaImpresa(a)).ToList();
        if (pendientes.Count == 0)
        {
            Toast.Mostrar("Todos los accesorios de la lista ya tienen su etiqueta impresa.", TipoToast.Info);
            return;
        }
        if (GenerarCodigoWindow.Mostrar(pendientes.Select(AEtiqueta).ToList()) is not null)
        {
            // Sólo se anotan los impresos: si se cierra la ventana, se quedan pendientes.
            MarcarEtiquetasImpresas(pendientes);
            Toast.Mostrar(pendientes.Count == 1
                ? "1 etiqueta nueva guardada en Documentos\\PelriVik\\Etiquetas"
                : $"{pendientes.Count} etiquetas nuevas guardadas en Documentos\\PelriVik\\Etiquetas", TipoToast.Success);
        }
    }

    /// <summary>
    /// Returns the item to the pending state and refreshes the pending count.
    /// </summary>
    [RelayCommand]
    private void MarcarEtiquetaPendiente(Accesorio? accesorio)
    {
        if (accesorio is null) return;
        EtiquetasImpresas.Desmarcar(accesorio);
        AplicarFiltro();
    }

    private void MarcarEtiquetasImpresas(IEnumerable<Accesorio> accesorios)
    {
        EtiquetasImpresas.Marcar(accesorios);
        AplicarFiltro();
    }

    /// <summary>
    /// Restores the same defaults as the field initializers and hides the form. It increments
    /// _cargaFotoId so an unfinished photo load is dropped. Payment flags are not touched here;
    /// GuardarAsync resets them.
    /// </summary>
    private void LimpiarFormulario()
    {
        _accesorioEnEdicion = null;
        ModoEdicion = false;
        MostrandoFormulario = false;
        NuevoNombre = string.Empty;
        NuevaMarca = string.Empty;
        NuevoModeloCompatible = string.Empty;
        NuevaCategoria = "OTROS";
        NuevoPrecioCosto = "0";
        NuevoPrecioVenta = "0";
        NuevoStockMinimo = "1";
        NuevoStockInicial = "0";
        // An empty supplier adds no option, because AsegurarOpcionProveedor ignores blanks.
        NuevoProveedor = string.Empty;
        NuevoColor = string.Empty;
        NuevaVariante = string.Empty;
        NuevoCodigoBarras = string.Empty;
        NuevaDescripcion = string.Empty;
        _fotoNueva = null;
        _quitarFoto = false;
        _cargaFotoId++;
        FotoPreview = null;
    }

    /// <summary>
    /// Unparseable text gives 0. With NumberStyles.Any and the invariant culture, a comma is read
    /// as a group separator, not a decimal point.
    /// </summary>
    private static double ParsearDouble(string valor) =>
        double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Unparseable text gives 0. A decimal point is accepted only with a zero fraction, so "2.0"
    /// gives 2 and "2.5" gives 0.
    /// </summary>
    private static int ParsearEntero(string valor) =>
        int.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Saves the form. A blank name or a busy state returns without any message. The create path
    /// may stop to ask for payment and is re-entered from ConfirmarPagoCompraAsync.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(NuevoNombre)) return;
        IsBusy = true;
        ErrorMessage = null;
        // Holds a photo that has been uploaded but not yet attached to a saved record. It is set
        // back to null right after the repository call succeeds, so the catch deletes only
        // orphaned uploads.
        string? fotoSubida = null;
        // Captured before any change so it can be compared with the saved path and restored on
        // failure.
        var fotoAnterior = _accesorioEnEdicion?.FotoPath;
        try
        {
            if (_accesorioEnEdicion is null)
            {
                // Negative or unparseable input counts as 0 units.
                var stockInicial = Math.Max(0, ParsearEntero(NuevoStockInicial));

                // Con stock inicial mayor a 0, el pago se pregunta ANTES de crear.
                if (stockInicial > 0 && !_pagoConfirmado)
                {
                    // This return still runs the finally, which clears IsBusy. The form stays open
                    // until the dialog is confirmed or cancelled.
                    AbrirPagoCompra(stockInicial);
                    return;
                }

                if (_fotoNueva is not null)
                    fotoSubida = await _repo.SubirFotoAsync(_fotoNueva);

                var nuevo = new Accesorio
                {
                    Nombre = NuevoNombre.Trim(),
                    Marca = NuevaMarca.Trim(),
                    ModeloCompatible = NuevoModeloCompatible.Trim(),
                    Categoria = NuevaCategoria,
                    PrecioCosto = ParsearDouble(NuevoPrecioCosto),
                    PrecioVenta = ParsearDouble(NuevoPrecioVenta),
                    Stock = stockInicial,
                    StockMinimo = ParsearEntero(NuevoStockMinimo),
                    Proveedor = NuevoProveedor.Trim(),
                    Color = NuevoColor.Trim(),
                    Variante = NuevaVariante.Trim(),
                    CodigoBarras = NuevoCodigoBarras.Trim(),
                    Descripcion = NuevaDescripcion.Trim(),
                    FotoPath = fotoSubida
                };
                var creado = await _repo.CrearAsync(nuevo);
                fotoSubida = null;
                // Added to _todos here; statistics and the visible list refresh after the branch.
                _todos.Add(creado);

                var totalCosto = stockInicial * nuevo.PrecioCosto;
                // A cash entry is written only for "pay now" with a positive total, an available
                // cash repository and a created id. For example, 3 × 12.5 records a 37.5 EXPENSE
                // with the chosen method and the item id.
                if (_metodoPagoConfirmado is { } mp && totalCosto > 0 && _caja is not null && creado.Id.HasValue)
                {
                    try
                    {
                        await _caja.InsertarMovimientoAsync("EXPENSE", mp, totalCosto, creado.Id.Value, nuevo.Nombre);
                    }
                    catch (Exception exCaja)
                    {
                        // The item already exists, so the form is still cleared below and only the
                        // cash entry is reported as missing.
                        ErrorMessage = "El accesorio se creó, pero no se pudo registrar el pago en la caja: " + exCaja.Message;
                    }
                }
            }
            else
            {
                // Se edita un objeto existente: si la foto cambió (nueva o quitada),
                // el envío debe decirlo - si no, el accesorio conserva la foto vieja.
                _accesorioEnEdicion.Nombre = NuevoNombre.Trim();
                // Edited values are written onto the existing object before ActualizarAsync runs.
                // The catch restores only FotoPath.
                _accesorioEnEdicion.Marca = NuevaMarca.Trim();
                _accesorioEnEdicion.ModeloCompatible = NuevoModeloCompatible.Trim();
                _accesorioEnEdicion.Categoria = NuevaCategoria;
                _accesorioEnEdicion.PrecioCosto = ParsearDouble(NuevoPrecioCosto);
                _accesorioEnEdicion.PrecioVenta = ParsearDouble(NuevoPrecioVenta);
                // Stock is not edited here; it changes through AgregarStockAsync.
                _accesorioEnEdicion.StockMinimo = ParsearEntero(NuevoStockMinimo);
                _accesorioEnEdicion.Proveedor = NuevoProveedor.Trim();
                _accesorioEnEdicion.Color = NuevoColor.Trim();
                _accesorioEnEdicion.Variante = NuevaVariante.Trim();
                _accesorioEnEdicion.CodigoBarras = NuevoCodigoBarras.Trim();
                _accesorioEnEdicion.Descripcion = NuevaDescripcion.Trim();
                // A new photo takes precedence. Removal applies only when no new photo was chosen.
                if (_fotoNueva is not null)
                {
                    fotoSubida = await _repo.SubirFotoAsync(_fotoNueva);
                    _accesorioEnEdicion.FotoPath = fotoSubida;
                }
                else if (_quitarFoto)
                {
                    _accesorioEnEdicion.FotoPath = null;
                }

                var actualizado = await _repo.ActualizarAsync(_accesorioEnEdicion);
                fotoSubida = null;
                // The old file is deleted only when the path changed. Removing a photo sets the
                // path to null, so the old file is deleted.
                if (fotoAnterior != actualizado.FotoPath)
                    await _repo.BorrarFotoAsync(fotoAnterior);
                // Receives the new bytes, or null when the photo was removed.
                if (fotoAnterior != actualizado.FotoPath)
                    await _repo.SincronizarFotoTiendaAsync(actualizado, _fotoNueva);
                // Replaced by Id because the repository returns its own instance.
                var indice = _todos.FindIndex(a => a.Id == actualizado.Id);
                if (indice >= 0) _todos[indice] = actualizado;
            }
            // Reached only on success. On failure the form stays open with the entered values.
            LimpiarFormulario();
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            // Deletes a photo uploaded during this attempt that no saved record refers to.
            if (fotoSubida is not null) await _repo.BorrarFotoAsync(fotoSubida);
            // Si el guardado falla, se revierte la foto asignada en memoria.
            if (_accesorioEnEdicion is not null)
                _accesorioEnEdicion.FotoPath = fotoAnterior;
            // The message depends on whether an item was being edited.
            ErrorMessage = _accesorioEnEdicion is null
                ? "No se pudo crear el accesorio: " + ex.Message
                : "No se pudo actualizar el accesorio: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Payment state is cleared on every path through the try, including the early return
            // that opens the payment dialog.
            _pagoConfirmado = false;
            _metodoPagoConfirmado = null;
        }
    }

    /// <summary>
    /// Removes the same instance from both lists instead of rebuilding the filtered view.
    /// </summary>
    [RelayCommand]
    private async Task EliminarAsync(Accesorio? accesorio)
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        if (IsBusy || accesorio is null) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _repo.EliminarAsync(accesorio);
            _todos.Remove(accesorio);
            Accesorios.Remove(accesorio);
            RecalcularEstadisticas();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar el accesorio: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AgregarStockAsync(Accesorio? accesorio)
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        if (IsBusy || accesorio is null) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Each call adds exactly one unit through the repository, then replaces the item by Id
            // and refreshes.
            var actualizado = await _repo.AgregarStockAsync(accesorio, 1);
            var indice = _todos.FindIndex(a => a.Id == actualizado.Id);
            if (indice >= 0) _todos[indice] = actualizado;
            RecalcularEstadisticas();
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo agregar stock: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Catálogo estático de categorías.
    public static IReadOnlyList<Opcion> CategoriasOpciones { get; } = new[]
    {
        new Opcion("MICAS", "Micas"), new Opcion("FUNDAS", "Fundas"),
        new Opcion("CARGADORES", "Cargadores"), new Opcion("AUDIFONOS", "Audífonos"),
        new Opcion("CABLES", "Cables"), new Opcion("BATERIAS", "Baterías"), new Opcion("OTROS", "Otros"),
        new Opcion("ELECTRONICOS", "Electrónicos")
    };
    /// <summary>
    /// Prepends the empty value labelled "Todas", which AplicarFiltro treats as no category filter.
    /// </summary>
    public static IReadOnlyList<Opcion> CategoriasFiltroOpciones { get; } =
        new[] { new Opcion("", "Todas") }.Concat(CategoriasOpciones).ToList();
}

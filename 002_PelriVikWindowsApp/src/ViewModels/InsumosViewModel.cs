/*
 * Keeps an in-memory list of supplies loaded from the repository and shows a filtered, sorted copy
 * of it in Insumos, with summary totals taken from the full list. Search text, the low-stock
 * switch and the sort key each rebuild the visible list as soon as they change. The same form
 * handles both creating and editing: _enEdicion tells the two apart, and GuardarAsync writes
 * through the repository and then patches the local list instead of reloading it. A new supply
 * with a payment method also records a cash expense. Commands that touch the repository share the
 * IsBusy flag, so only one of them runs at a time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class InsumosViewModel : ObservableObject, IFormularioDialogo
{
    /// <summary>Unidades sugeridas para un nuevo insumo.</summary>
    public static readonly string[] Unidades = { "pza", "pieza", "paq.", "caja", "litro", "ml", "metro", "kg", "gr", "rollo", "set" };

    private readonly InsumoRepository _repo;
    private readonly CajaRepository _caja;
    /// <summary>
    /// Full cache of every loaded supply. The summary totals and every filter pass start from this
    /// list, and each write patches it so no reload is needed.
    /// </summary>
    private readonly List<Insumo> _todos = new();

    /// <summary>
    /// Visible list bound to the view. It is cleared and refilled on every filter change, so it
    /// only ever holds items that are also in _todos.
    /// </summary>
    public ObservableCollection<Insumo> Insumos { get; } = new();

    public IReadOnlyList<Opcion> OpcionesOrden { get; } = new[]
    {
        new Opcion("NOMBRE_AZ", "Nombre A → Z"),
        new Opcion("NOMBRE_ZA", "Nombre Z → A"),
        new Opcion("STOCK_MAYOR", "Stock: mayor primero"),
        new Opcion("STOCK_MENOR", "Stock: menor primero"),
        new Opcion("COSTO_MAYOR", "Costo: mayor primero"),
        new Opcion("COSTO_MENOR", "Costo: menor primero"),
    };

    /// <summary>Método con el que salió el dinero del surtido (compra): vacío no registra
    /// egreso de caja; los demás registran un egreso en el flujo de caja.</summary>
    public IReadOnlyList<Opcion> MetodosPagoAlta { get; } = new Opcion[] { new("", "No registrar pago") }.Concat(Dialogos.MetodosPago).ToArray();

    public InsumosViewModel(InsumoRepository repo, CajaRepository caja)
    {
        _repo = repo;
        _caja = caja;
    }

    public IReadOnlyList<string> UnidadesOpciones => Unidades;

    public string TituloFormulario => ModoEdicion ? "Editar insumo" : "Nuevo insumo";

    public void CerrarFormulario() => LimpiarFormulario();

    #region Filtros y barra

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _soloStockBajo;
    [ObservableProperty] private string _ordenSeleccionado = "NOMBRE_AZ";

    /// <summary>
    /// These three hooks make any change to the search text, the low-stock switch or the sort key
    /// redraw the list at once.
    /// </summary>
    partial void OnSearchTextChanged(string value) => AplicarFiltro();
    partial void OnSoloStockBajoChanged(bool value) => AplicarFiltro();
    partial void OnOrdenSeleccionadoChanged(string value) => AplicarFiltro();

    /// <summary>Filtra por estado de stock (clic en las tarjetas del resumen):
    /// "todos" o "bajo".</summary>
    [RelayCommand]
    private void FiltrarStock(string? modo) => SoloStockBajo = modo == "bajo";

    /// <summary>
    /// Resets only the search text and the low-stock switch and keeps the current sort. Each
    /// assignment triggers its own refresh.
    /// </summary>
    [RelayCommand]
    private void LimpiarFiltros()
    {
        SearchText = string.Empty;
        SoloStockBajo = false;
    }

    [RelayCommand]
    private Task ExportarRespaldoAsync() => RespaldoUi.ExportarAsync(new[] { Core.Respaldo.ModuloRespaldo.Insumos }, "Insumos");

    [RelayCommand]
    private async Task ImportarRespaldoAsync()
    {
        // Reloads from the repository only when the import reports success.
        if (await RespaldoUi.ImportarAsync(new[] { Core.Respaldo.ModuloRespaldo.Insumos }, false)) await CargarAsync();
    }

    #endregion

    #region Resumen (indicadores)

    [ObservableProperty] private int _totalInsumos;
    [ObservableProperty] private int _insumosStockBajo;
    [ObservableProperty] private double _valorStock;

    #endregion

    #region Estado de la UI

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    #endregion

    #region Formulario (alta / edición)

    [ObservableProperty] private bool _modoEdicion;
    [ObservableProperty] private bool _mostrandoFormulario;

    [ObservableProperty] private string _nuevoNombre = string.Empty;
    [ObservableProperty] private string _nuevaDescripcion = string.Empty;
    [ObservableProperty] private string _nuevaUnidad = "pza";
    [ObservableProperty] private string _nuevoCosto = "0";
    [ObservableProperty] private string _nuevoStock = "0";
    [ObservableProperty] private string _nuevoStockMinimo = "1";
    [ObservableProperty] private string _nuevoProveedor = string.Empty;
    [ObservableProperty] private string _metodoPagoAlta = string.Empty;

    private Insumo? _enEdicion;

    #endregion

    #region Comandos

    /// <summary>
    /// The IsBusy guard drops a call that arrives while another repository operation is still
    /// running, instead of queuing it.
    /// </summary>
    [RelayCommand]
    private async Task CargarAsync()
    {
        if (IsBusy) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var insumos = await _repo.ListarAsync();
            // The cache is replaced only after the fetch succeeds, so a failed load keeps the
            // previous list on screen.
            _todos.Clear();
            _todos.AddRange(insumos);
            Recalcular();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo cargar la lista de insumos: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // El resumen siempre se calcula sobre la lista completa, no sobre lo filtrado.
    private void Recalcular()
    {
        TotalInsumos = _todos.Count;
        // Low stock includes equality: stock 1 with a minimum of 1 counts, and so does stock 0
        // with a minimum of 0.
        InsumosStockBajo = _todos.Count(i => i.Stock <= i.StockMinimo);
        // Inventory value is the sum of stock × unit cost, for example 4 units at 2.5 plus 10
        // units at 1 gives 20.
        ValorStock = _todos.Sum(i => i.Stock * i.CostoUnitario);
        AplicarFiltro();
    }

    private IEnumerable<Insumo> Filtrados()
    {
        // Filters run first and sorting last, so the order applies only to what survives the
        // filters.
        IEnumerable<Insumo> q = _todos;

        if (SoloStockBajo) q = q.Where(i => i.Stock <= i.StockMinimo);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The text is trimmed and matched as a case-insensitive substring of name, description
            // or supplier. A blank or whitespace-only search keeps every item.
            var t = SearchText.Trim();
            q = q.Where(i => i.Nombre.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                             i.Descripcion.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                             i.Proveedor.Contains(t, StringComparison.OrdinalIgnoreCase));
        }

        // "NOMBRE_AZ" and any key not listed fall through to ascending name order.
        q = OrdenSeleccionado switch
        {
            "NOMBRE_ZA" => q.OrderByDescending(i => i.Nombre, StringComparer.OrdinalIgnoreCase),
            "STOCK_MAYOR" => q.OrderByDescending(i => i.Stock),
            "STOCK_MENOR" => q.OrderBy(i => i.Stock),
            "COSTO_MAYOR" => q.OrderByDescending(i => i.CostoUnitario),
            "COSTO_MENOR" => q.OrderBy(i => i.CostoUnitario),
            _ => q.OrderBy(i => i.Nombre, StringComparer.OrdinalIgnoreCase),
        };

        return q;
    }

    private void AplicarFiltro()
    {
        Insumos.Clear();
        foreach (var i in Filtrados()) Insumos.Add(i);
    }

    /// <summary>
    /// Text that cannot be parsed yields 0 rather than an error, so an empty or non-numeric cost or
    /// stock field saves as zero.
    /// </summary>
    private static double ParsearDouble(string? v) => double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    private static int ParsearEntero(string? v) => int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    [RelayCommand]
    private void NuevoRegistro()
    {
        // Both the permission check and the form reset run before the form opens, so a new record
        // never shows values left over from an earlier edit.
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        LimpiarFormulario();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void Editar(Insumo? insumo)
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        if (insumo is null) return;
        // Keeps a reference to the list item itself, which GuardarAsync later overwrites field by
        // field.
        _enEdicion = insumo;
        NuevoNombre = insumo.Nombre;
        NuevaDescripcion = insumo.Descripcion;
        NuevaUnidad = insumo.Unidad;
        NuevoCosto = insumo.CostoUnitario.ToString(CultureInfo.InvariantCulture);
        NuevoStock = insumo.Stock.ToString(CultureInfo.InvariantCulture);
        NuevoStockMinimo = insumo.StockMinimo.ToString(CultureInfo.InvariantCulture);
        NuevoProveedor = insumo.Proveedor;
        // The payment method is cleared because GuardarAsync records a cash expense only when it
        // creates a supply, never when it edits one.
        MetodoPagoAlta = string.Empty;
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarEdicion() => LimpiarFormulario();

    private void LimpiarFormulario()
    {
        _enEdicion = null;
        ModoEdicion = false;
        MostrandoFormulario = false;
        NuevoNombre = string.Empty;
        NuevaDescripcion = string.Empty;
        NuevaUnidad = "pza";
        NuevoCosto = "0";
        NuevoStock = "0";
        NuevoStockMinimo = "1";
        NuevoProveedor = string.Empty;
        MetodoPagoAlta = string.Empty;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (IsBusy) return;

        // Only the name is required. All numeric fields fall back to defaults or zero further
        // down.
        if (string.IsNullOrWhiteSpace(NuevoNombre))
        {
            ErrorMessage = "El nombre es obligatorio.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        var existente = _enEdicion;
        // Captured before the fields are overwritten, because in edit mode the object being
        // changed is the same instance, and its old stock would otherwise be lost before
        // ActualizarAsync receives it.
        var stockAnterior = existente?.Stock;
        try
        {
            var insumo = existente ?? new Insumo();
            insumo.Nombre = NuevoNombre.Trim();
            insumo.Descripcion = NuevaDescripcion.Trim();
            insumo.Unidad = string.IsNullOrWhiteSpace(NuevaUnidad) ? "pza" : NuevaUnidad.Trim();
            insumo.CostoUnitario = ParsearDouble(NuevoCosto);
            // Negative stock and minimum values are clamped to 0, for example "-3" becomes 0. The
            // cost is not clamped.
            insumo.Stock = Math.Max(0, ParsearEntero(NuevoStock));
            insumo.StockMinimo = Math.Max(0, ParsearEntero(NuevoStockMinimo));
            insumo.Proveedor = NuevoProveedor.Trim();

            if (existente is null)
            {
                var nuevo = await _repo.CrearAsync(insumo);
                // The object returned by CrearAsync is cached, not the form-built one.
                _todos.Add(nuevo);
                // Surtido con pago: el stock entrante se registra como egreso de caja.
                var totalSurtido = nuevo.CostoUnitario * nuevo.Stock;
                // Skipped when no method is chosen or the total is zero. A supply with 4 units at
                // 12.5 and a method selected records an expense of 50.
                if (!string.IsNullOrEmpty(MetodoPagoAlta) && totalSurtido > 0)
                {
                    try
                    {
                        await _caja.InsertarMovimientoAsync("EXPENSE", MetodoPagoAlta, totalSurtido,
                            nuevo.Id, nuevo.Nombre, "default");
                    }
                    catch (Exception exCaja)
                    {
                        // The supply already exists, so the form is still cleared below and only the
                        // cash entry is reported as missing.
                        ErrorMessage = "El insumo se creó, pero no se pudo registrar el pago en la caja: " + exCaja.Message;
                    }
                }
            }
            else
            {
                // When the returned Id is missing from the cache, the cache is left as it is.
                var actualizado = await _repo.ActualizarAsync(existente, stockAnterior);
                var idx = _todos.FindIndex(x => x.Id == actualizado.Id);
                if (idx >= 0) _todos[idx] = actualizado;
            }

            // Runs only when the write succeeded, so after an exception the form stays open with
            // what the user typed.
            LimpiarFormulario();
            Recalcular();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo guardar el insumo: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>+1 unidad al stock, desde la fila.</summary>
    [RelayCommand]
    private Task AgregarUnoAsync(Insumo? insumo)
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return Task.CompletedTask;
        // Both row buttons check the permission before calling AjustarAsync.
        return AjustarAsync(insumo, +1);
    }

    /// <summary>−1 unidad del stock, desde la fila; no baja de cero.</summary>
    [RelayCommand]
    private Task QuitarUnoAsync(Insumo? insumo)
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return Task.CompletedTask;
        return AjustarAsync(insumo, -1);
    }

    private async Task AjustarAsync(Insumo? insumo, int delta)
    {
        // Each row click changes stock by one unit. A decrease is ignored when stock is already 0
        // or below, and it never reaches the repository.
        if (IsBusy || insumo is null || (delta < 0 && insumo.Stock <= 0)) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A negative delta is passed as a positive quantity to DescontarStockAsync, so −1
            // becomes a discount of 1.
            var actualizado = delta > 0
                ? await _repo.AgregarStockAsync(insumo, delta)
                : await _repo.DescontarStockAsync(insumo, -delta);

            // The cached entry is swapped by Id for the object the repository returned, then the
            // totals and the view are rebuilt.
            var idx = _todos.FindIndex(x => x.Id == actualizado.Id);
            if (idx >= 0) _todos[idx] = actualizado;
            Recalcular();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo ajustar el stock: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(Insumo? insumo)
    {
        if (!Sesion.Exigir("EDITAR_INVENTARIO")) return;
        if (IsBusy || insumo is null) return;

        // The confirmation dialog opens before IsBusy is set, so the busy state covers only the
        // repository call.
        var resultado = System.Windows.MessageBox.Show(
            $"¿Eliminar el insumo \"{insumo.Nombre}\"? Esta acción no se puede deshacer.",
            "Eliminar insumo",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (resultado != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _repo.EliminarAsync(insumo);
            // The entry is removed from the cache only after the repository delete succeeds.
            _todos.Remove(insumo);
            Recalcular();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo eliminar el insumo: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ExportarCsv()
    {
        // A field containing a comma, a quote or a newline is wrapped in quotes with inner quotes
        // doubled, so Caja "A" becomes "Caja ""A""".
        static string Esc(string s) => s.Contains(',') || s.Contains('"') || s.Contains('\n') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"insumos_{DateTime.Now:yyyyMMdd}.csv", Filter = "CSV|*.csv" };
        if (dlg.ShowDialog() != true) return;

        // Los insumos no tienen código de barras; esa columna se exporta vacía.
        var sb = new StringBuilder();
        sb.AppendLine("Nombre,Código,Categoría,Stock actual,Stock mínimo,Costo,Precio venta,Unidad,Proveedor");
        // Exports the current filtered and sorted view, not the full list. Code, category and sale
        // price are written as fixed placeholder values to fill the shared column layout.
        foreach (var i in Filtrados())
            sb.AppendLine(string.Join(",",
                Esc(i.Nombre), "", "General", i.Stock, i.StockMinimo,
                i.CostoUnitario.ToString("0.00", CultureInfo.InvariantCulture), "0.00",
                Esc(i.Unidad), Esc(i.Proveedor)));

        try
        {
            // Writes UTF-8 with a byte-order mark. A write failure is reported through
            // ErrorMessage, and the folder is not opened.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            Compartir.MostrarEnCarpeta(dlg.FileName);
        }
        catch (Exception e) { ErrorMessage = $"No se pudo exportar: {e.Message}"; }
    }

    #endregion
}

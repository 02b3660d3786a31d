/*
 * Drives a screen that lists delivery notes with unpaid balances, captures new ones and handles
 * their payments, cancellation, PDF and WhatsApp sending. CargarAsync loads every note into the
 * private _todas list. Recalcular derives the KPI totals from that list, and AplicarFiltro copies
 * the matching subset into the bound Remisiones collection. The form builds LineaRemision entries
 * in Lineas from a catalog assembled by CargarCatalogoAsync, and GuardarAsync sends them to the
 * repository and then reloads. Payment, payment-removal and cancel commands replace one row's data
 * with the repository's result and rerun Recalcular, while IsBusy keeps CargarAsync and
 * GuardarAsync from starting while another operation runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;
using MessageBox = System.Windows.MessageBox;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Remisiones: notas de entrega de mercancía aún no cobrada. Los productos salen del inventario
/// al crear la remisión; el dinero entra a caja con cada abono.
/// </summary>
public sealed partial class RemisionesViewModel : ObservableObject, IFormularioDialogo, INotifyPropertyChanged
{
    /// <summary>
    /// Only _repo touches notes; the other repositories feed the form's catalog and the company
    /// header of the PDF.
    /// </summary>
    private readonly RemisionRepository _repo;
    private readonly ClienteRepository _clientes;
    private readonly AccesorioRepository _accesorios;
    private readonly AccesorioVarianteRepository _variantes;
    private readonly PiezaRepository _piezas;
    private readonly EmpresaRepository _empresa;

    public string TituloFormulario => "Nueva remisión";

    /// <summary>
    /// Closing the dialog discards whatever was captured, the same as the cancel command.
    /// </summary>
    public void CerrarFormulario() => LimpiarFormulario();

    /// <summary>
    /// Bound list of rows that pass the current filter and search; AplicarFiltro rebuilds it from
    /// scratch each time.
    /// </summary>
    public ObservableCollection<RemisionFila> Remisiones { get; } = [];
    public ObservableCollection<Cliente> Clientes { get; } = [];
    public ObservableCollection<ProductoTienda> Catalogo { get; } = [];
    public ObservableCollection<LineaRemision> Lineas { get; } = [];

    /// <summary>
    /// Every loaded row, whatever the filter; KPIs and filters read from here, and only CargarAsync
    /// repopulates it.
    /// </summary>
    private readonly List<RemisionFila> _todas = [];

    /// <summary>
    /// Filled by the first DatosEmpresaAsync call and reused for every later PDF.
    /// </summary>
    private EmpresaRemision? _datosEmpresa;

    public RemisionesViewModel(
        RemisionRepository repo, ClienteRepository clientes,
        AccesorioRepository accesorios, AccesorioVarianteRepository variantes,
        PiezaRepository piezas, EmpresaRepository empresa)
    {
        _repo = repo;
        _clientes = clientes;
        _accesorios = accesorios;
        _variantes = variantes;
        _piezas = piezas;
        _empresa = empresa;

        // Any add, remove or clear of lines recomputes subtotal and total, so the form totals
        // follow Lineas without explicit calls.
        Lineas.CollectionChanged += (_, _) => RecalcularForm();
    }

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _mostrandoFormulario;
    [ObservableProperty] private RemisionFila? _seleccionada;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Starts on ABIERTAS, so the first load shows only open notes; a value with no case in
    /// AplicarFiltro shows every note.
    /// </summary>
    [ObservableProperty]
    private string _filtro = "ABIERTAS";

    // KPIs.
    [ObservableProperty] private double _porCobrar;
    /// <summary>
    /// The footer texts are computed from these counts, so they must be re-notified whenever a
    /// count changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PieAbiertas))] private int _abiertas;
    [ObservableProperty] private double _vencidoMonto;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PieVencidas))] private int _vencidas;
    [ObservableProperty] private double _cobradoMes;
    [ObservableProperty] private int _totalRemisiones;

    // Formulario.
    [ObservableProperty] private Cliente? _clienteSeleccionado;
    [ObservableProperty] private string _clienteNombre = string.Empty;
    [ObservableProperty] private string _clienteTelefono = string.Empty;
    /// <summary>
    /// New notes default to a due date 15 days ahead; LimpiarFormulario resets it the same way.
    /// </summary>
    [ObservableProperty] private DateTime? _vence = DateTime.Today.AddDays(15);
    [ObservableProperty] private string _notas = string.Empty;
    [ObservableProperty] private string _descuentoTexto = string.Empty;
    [ObservableProperty] private string _textoProducto = string.Empty;
    [ObservableProperty] private ProductoTienda? _productoSeleccionado;
    /// <summary>
    /// Quantity, price and discount are kept as text and parsed with Num, so unreadable input
    /// counts as zero.
    /// </summary>
    [ObservableProperty] private string _cantidadTexto = "1";
    [ObservableProperty] private string _precioTexto = string.Empty;
    [ObservableProperty] private double _subtotalForm;
    [ObservableProperty] private double _totalForm;

    public string PieAbiertas => Abiertas == 1 ? "1 remisión abierta" : $"{Abiertas} remisiones abiertas";
    public string PieVencidas => Vencidas == 1 ? "1 pasó su fecha límite" : $"{Vencidas} pasaron su fecha límite";

    partial void OnSearchTextChanged(string value) => AplicarFiltro();

    partial void OnFiltroChanged(string value) => AplicarFiltro();

    /// <summary>
    /// A null or empty parameter becomes TODAS, which falls to the default branch of the filter and
    /// shows all notes.
    /// </summary>
    [RelayCommand]
    private void Filtrar(string? filtro) => Filtro = string.IsNullOrEmpty(filtro) ? "TODAS" : filtro;

    [RelayCommand]
    private async Task CargarAsync()
    {
        // A second load while one is running is ignored, not queued.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var filas = await _repo.ListarAsync();
            // The list is cleared only after the fetch succeeds, so a failed load keeps the
            // previous rows.
            _todas.Clear();

            foreach (var remision in filas)
            {
                // Items are copied onto the row so the search can match product names without
                // reading the note again.
                var fila = new RemisionFila(remision);
                foreach (var item in remision.LeerItems())
                    fila.Items.Add(item);
                _todas.Add(fila);
            }

            Recalcular();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudieron cargar las remisiones. " + MensajeError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>KPIs + filtro/búsqueda, en memoria.</summary>
    private void Recalcular()
    {
        // Both KPIs count open notes only. Example: two open notes with balances 100 and 250, only
        // the second past due: Abiertas 2, PorCobrar 350, Vencidas 1, VencidoMonto 250.
        var abiertas = _todas.Where(f => f.Abierta).ToList();
        Abiertas = abiertas.Count;
        PorCobrar = abiertas.Sum(f => f.Saldo);

        var vencidas = abiertas.Where(f => f.Vencida).ToList();
        Vencidas = vencidas.Count;
        VencidoMonto = vencidas.Sum(f => f.Saldo);

        TotalRemisiones = _todas.Count;
        // Started without awaiting, so the monthly total can appear after the list; its own catch
        // sets it to 0 on failure.
        _ = CargarCobradoMesAsync();
        AplicarFiltro();
    }

    /// <summary>"Cobrado este mes": lo abonado desde el día 1 del mes en curso.</summary>
    private async Task CargarCobradoMesAsync()
    {
        try
        {
            // Midnight on day 1 of the current local month; anything paid from then on counts.
            var inicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            CobradoMes = await _repo.CobradoDesdeAsync(inicio);
        }
        catch
        {
            CobradoMes = 0;
        }
    }

    private void AplicarFiltro()
    {
        var q = SearchText.Trim();

        IEnumerable<RemisionFila> ver = Filtro switch
        {
            "ABIERTAS" => _todas.Where(f => f.Abierta),
            "VENCIDAS" => _todas.Where(f => f.Vencida),
            "PAGADAS" => _todas.Where(f => f.Remision.Estado == "PAGADA"),
            "CANCELADAS" => _todas.Where(f => f.Cancelada),
            _ => _todas
        };

        // Besides text matches, a numeric query matches the folio number after leading zeros are
        // dropped: "0042" matches folio 42.
        if (q.Length > 0)
            ver = ver.Where(f =>
                f.Cliente.Contains(q, StringComparison.OrdinalIgnoreCase)
                || f.Folio.Contains(q, StringComparison.OrdinalIgnoreCase)
                || f.Remision.Folio.ToString() == q.TrimStart('0')
                || f.Items.Any(i => i.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)));

        // The selection is restored by Id after the rebuild; if the filter now hides that note,
        // the selection becomes null.
        var anterior = Seleccionada?.Remision.Id;
        Remisiones.Clear();
        foreach (var fila in ver)
            Remisiones.Add(fila);

        Seleccionada = Remisiones.FirstOrDefault(f => f.Remision.Id == anterior);
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        SearchText = string.Empty;
        Filtro = "TODAS";
    }

    /// <summary>Los abonos se cargan al abrir la nota (o antes de imprimirla).</summary>
    partial void OnSeleccionadaChanged(RemisionFila? value)
    {
        // Payments load lazily, once per row, and without awaiting, so the detail can show before
        // they arrive.
        if (value != null && !value.AbonosCargados)
            _ = CargarAbonosAsync(value);
    }

    private async Task CargarAbonosAsync(RemisionFila fila)
    {
        try
        {
            // The row is assumed to be a saved note with an Id.
            var abonos = await _repo.AbonosAsync(fila.Remision.Id!.Value);
            fila.Abonos.Clear();
            foreach (var abono in abonos)
                fila.Abonos.Add(new AbonoFila { Abono = abono });
            // Set only after a successful load, so a failure leaves the flag false and the next
            // selection tries again.
            fila.AbonosCargados = true;
        }
        catch
        {
            // Se reintenta la próxima vez que se abra la nota.
        }
    }

    // ------------------------------------------------------------------
    // Formulario.
    // ------------------------------------------------------------------

    /// <summary>El cliente de la lista llena el nombre y el teléfono.</summary>
    partial void OnClienteSeleccionadoChanged(Cliente? value)
    {
        // Clearing the client choice keeps whatever name and phone were typed.
        if (value == null) return;
        ClienteNombre = value.Nombre;
        ClienteTelefono = value.Telefono;
    }

    partial void OnDescuentoTextoChanged(string value) => RecalcularForm();

    /// <summary>Al elegir un producto se ofrece su precio de venta.</summary>
    partial void OnProductoSeleccionadoChanged(ProductoTienda? value)
    {
        // Written with the invariant culture so Num reads it back unchanged: 1234.5 becomes
        // "1234.50".
        if (value != null)
            PrecioTexto = value.PrecioVenta.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private void RecalcularForm()
    {
        // Example: line amounts summing to 399.90 with discount "50" give a total of 349.90; a
        // discount above the subtotal clamps the total to 0.
        SubtotalForm = Math.Round(Lineas.Sum(l => l.Importe), 2);
        TotalForm = Math.Max(0, Math.Round(SubtotalForm - Num(DescuentoTexto), 2));
    }

    /// <summary>Carga el catálogo (inventario) y abre el formulario.</summary>
    [RelayCommand]
    private async Task NuevaAsync()
    {
        // Without the CREAR_VENTAS permission the form does not open.
        if (!Sesion.Exigir("CREAR_VENTAS")) return;

        // The form is cleared first and stays hidden if the catalog fails to load.
        LimpiarFormulario();
        ErrorMessage = null;
        try
        {
            await CargarCatalogoAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar el inventario. " + MensajeError(ex);
            return;
        }

        MostrandoFormulario = true;
    }

    private async Task CargarCatalogoAsync()
    {
        var clientes = await _clientes.ListarAsync();
        Clientes.Clear();
        foreach (var cliente in clientes.OrderBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase))
            Clientes.Add(cliente);

        var accesorios = (await _accesorios.ListarAsync()).Where(a => a.Activo).ToList();

        var variantes = new List<AccesorioVariante>();
        // Only a variant load failure is tolerated here; client, accessory or part failures reach
        // NuevaAsync and stop the form.
        try
        {
            variantes = (await _variantes.ListarAsync()).Where(v => v.Activo).ToList();
        }
        catch
        {
            // Sin variantes, los accesorios se ofrecen solos.
        }

        var piezas = (await _piezas.ListarAsync()).Where(p => p.Activa).ToList();

        var catalogo = new List<ProductoTienda>();

        foreach (var accesorio in accesorios)
        {
            var deEste = variantes.Where(v => v.AccesorioId == accesorio.Id).ToList();
            // An accessory with TieneVariantes and at least one active variant is offered once per
            // variant and never on its own; otherwise it is offered once without a variant.
            if (accesorio.TieneVariantes && deEste.Count > 0)
                catalogo.AddRange(deEste.Select(v => new ProductoTienda { Accesorio = accesorio, Variante = v }));
            else
                catalogo.Add(new ProductoTienda { Accesorio = accesorio });
        }

        catalogo.AddRange(piezas.Select(p => new ProductoTienda { Pieza = p }));

        Catalogo.Clear();
        foreach (var producto in catalogo.OrderBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase))
            Catalogo.Add(producto);
    }

    [RelayCommand]
    private void AgregarLinea()
    {
        ErrorMessage = null;

        // The quantity is rounded with .NET's default to-even rule: "2.6" gives 3, "2.5" gives 2,
        // "abc" gives 0 and is rejected.
        var cantidad = (int)Math.Round(Num(CantidadTexto));
        var precio = Math.Round(Num(PrecioTexto), 2);

        if (cantidad <= 0)
        {
            ErrorMessage = "La cantidad debe ser mayor a cero.";
            return;
        }

        var texto = TextoProducto.Trim();
        // A catalog product is used only while the typed text still equals its name, ignoring
        // case; once the text is edited, the line becomes a free-text concept.
        var producto = ProductoSeleccionado is { } sel
                       && string.Equals(sel.Nombre, texto, StringComparison.OrdinalIgnoreCase)
            ? sel
            : null;

        if (producto == null && texto.Length == 0)
        {
            ErrorMessage = "Elige un producto o escribe el concepto.";
            return;
        }

        // Free-text concepts need a price above zero; catalog products may be added at any price,
        // zero included.
        if (producto == null && precio <= 0)
        {
            ErrorMessage = "Escribe el precio del concepto.";
            return;
        }

        RemisionItem item;

        if (producto == null)
        {
            item = new RemisionItem
            {
                Tipo = "CONCEPTO",
                Nombre = texto,
                Cantidad = cantidad,
                Precio = precio
            };
        }
        else
        {
            // Si ya estaba, la nueva línea suma y reemplaza a la vieja.
            var existente = Lineas.FirstOrDefault(l => l.Producto?.Clave == producto.Clave
                                                       && Math.Abs(l.Precio - precio) < 0.005);
            // Lines merge only for the same Clave at a price within half a cent. Example: 2 at
            // 100, then 3 at 100, leave one line of 5; 3 at 90 adds a separate line.
            if (existente != null)
            {
                cantidad += existente.Cantidad;
                Lineas.Remove(existente);
            }

            // El stock real se valida al guardar; aquí solo se avisa.
            if (cantidad > producto.Stock)
                ErrorMessage = $"Ojo: \"{producto.Nombre}\" solo tiene {producto.Stock} en stock.";

            // The stock warning does not stop the line; the line keeps the product's cost and the
            // id of an accessory, variant or part, depending on EsPieza.
            item = new RemisionItem
            {
                Tipo = producto.EsPieza ? "PIEZA" : "ACCESORIO",
                AccesorioId = producto.EsPieza ? null : producto.Accesorio!.Id,
                VarianteId = producto.Variante?.Id,
                PiezaId = producto.EsPieza ? producto.Pieza!.Id : null,
                Nombre = producto.Nombre,
                Cantidad = cantidad,
                Precio = precio,
                Costo = producto.PrecioCosto
            };
        }

        // Adding the line fires CollectionChanged, which updates the form totals.
        Lineas.Add(new LineaRemision { Item = item, Producto = producto });

        // Deja la captura lista para la siguiente línea.
        ProductoSeleccionado = null;
        TextoProducto = string.Empty;
        CantidadTexto = "1";
        PrecioTexto = string.Empty;
    }

    [RelayCommand]
    private void QuitarLinea(LineaRemision? linea)
    {
        if (linea != null)
            Lineas.Remove(linea);
    }

    [RelayCommand]
    private void CancelarFormulario() => LimpiarFormulario();

    private void LimpiarFormulario()
    {
        // Clearing Lineas here also zeroes the totals through the CollectionChanged handler.
        MostrandoFormulario = false;
        Lineas.Clear();
        ClienteSeleccionado = null;
        ClienteNombre = string.Empty;
        ClienteTelefono = string.Empty;
        Vence = DateTime.Today.AddDays(15);
        Notas = string.Empty;
        DescuentoTexto = string.Empty;
        ProductoSeleccionado = null;
        TextoProducto = string.Empty;
        CantidadTexto = "1";
        PrecioTexto = string.Empty;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        // The permission is checked again on save, and a save while busy is ignored.
        if (!Sesion.Exigir("CREAR_VENTAS") || IsBusy) return;

        ErrorMessage = null;

        if (ClienteNombre.Trim().Length == 0)
        {
            ErrorMessage = "Escribe o elige el cliente que recibe la mercancía.";
            return;
        }

        if (Lineas.Count == 0)
        {
            ErrorMessage = "Agrega al menos un artículo o concepto.";
            return;
        }

        var descuento = Math.Round(Num(DescuentoTexto), 2);
        // A discount equal to the subtotal is allowed: subtotal 300 with discount 300 saves with a
        // total of 0.
        if (descuento < 0 || descuento > SubtotalForm)
        {
            ErrorMessage = "El descuento no puede ser mayor que el subtotal.";
            return;
        }

        // Only the first line over stock is shown; answering Yes lets the whole note through.
        var sinStock = Lineas.FirstOrDefault(l => l.Producto is { } p && l.Cantidad > p.Stock);
        if (sinStock != null
            && MessageBox.Show(
                   $"\"{sinStock.Nombre}\" solo tiene {sinStock.Producto!.Stock} en stock. ¿Entregar de todos modos?",
                   "Stock insuficiente", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Last confirmation; the total is formatted as currency in the current culture.
        if (MessageBox.Show(
                $"Cliente: {ClienteNombre.Trim()}\nTotal: {TotalForm:C2}\n\n"
                + "Los productos salen del inventario ahora. El dinero entra a caja cuando registres los abonos.",
                "Crear remisión", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            // ClienteId is kept only if the chosen client's name still matches the field exactly,
            // otherwise the note carries the name alone. The due date is stored as local noon
            // converted to UTC in round-trip ISO format, so any UTC offset within 12 hours keeps
            // the chosen calendar day.
            var remision = new Remision
            {
                ClienteId = ClienteSeleccionado is { } c && c.Nombre == ClienteNombre ? c.Id : null,
                ClienteNombre = ClienteNombre.Trim(),
                ClienteTelefono = ClienteTelefono.Trim(),
                Vence = Vence is { } f ? f.Date.AddHours(12).ToUniversalTime().ToString("o") : null,
                Descuento = descuento,
                Notas = Notas.Trim()
            };

            var creada = await _repo.CrearAsync(remision, Lineas.Select(l => l.Item).ToList());

            LimpiarFormulario();
            // IsBusy is cleared before reloading because CargarAsync returns at once while IsBusy
            // is true; the new note would otherwise be missing from the list.
            IsBusy = false;
            await CargarAsync();

            // If the current filter hides the new note, nothing ends up selected.
            Seleccionada = Remisiones.FirstOrDefault(f => f.Remision.Id == creada.Id);
            Toast.Mostrar("Remisión " + creada.FolioTexto + " creada.", TipoToast.Success);

            // A new note has no payments yet, so the PDF is built with an empty list.
            if (MessageBox.Show(
                    "Remisión " + creada.FolioTexto + " creada.\n\n¿Abrir el PDF para imprimirla y firmar de recibido?",
                    "Remisión", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                await AbrirPdfAsync(creada, []);
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo crear la remisión. " + MensajeError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------
    // Abonos, cancelación, PDF y envío.
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task AbonarAsync(RemisionFila? fila)
    {
        if (fila == null || !Sesion.Exigir("CREAR_VENTAS")) return;

        if (!fila.Abierta)
        {
            Toast.Mostrar("Esta remisión no tiene saldo pendiente.", TipoToast.Info);
            return;
        }

        // A null result means the dialog was dismissed, and nothing is recorded.
        var datos = Dialogos.PedirCobro(fila.Folio + " · " + fila.Cliente, fila.Saldo);
        if (datos is not { } cobro) return;

        // Half a cent of tolerance: with a balance of 100, 100.004 passes and 100.01 is rejected.
        if (cobro.Monto > fila.Saldo + 0.005)
        {
            Toast.Mostrar($"El abono no puede ser mayor que el saldo ({fila.Saldo:C2}).", TipoToast.Error);
            return;
        }

        IsBusy = true;
        try
        {
            var actualizada = await _repo.AbonarAsync(fila.Remision, cobro.Monto, cobro.Metodo, string.Empty);

            // The row takes the repository's updated note, then its payments reload so the new one
            // is listed and printed.
            fila.Actualizar(actualizada);
            fila.AbonosCargados = false;
            await CargarAbonosAsync(fila); // el nuevo aparece al pie del PDF

            // A note that becomes fully paid drops out of the ABIERTAS view here.
            Recalcular();
            Toast.Mostrar(
                actualizada.Estado == "PAGADA"
                    ? fila.Folio + " quedó pagada."
                    : $"Abono registrado. Saldo: {actualizada.Saldo:C2}",
                TipoToast.Success);
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo registrar el abono. " + MensajeError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Quita un pago mal capturado y devuelve el saldo.</summary>
    [RelayCommand]
    private async Task QuitarAbonoAsync(AbonoFila? abonoFila)
    {
        // The owning row is the one whose loaded payments hold this exact entry; payments of rows
        // never opened cannot match.
        var fila = _todas.FirstOrDefault(f => abonoFila != null && f.Abonos.Contains(abonoFila));
        if (abonoFila == null || fila == null || !Sesion.Exigir("CREAR_VENTAS"))
            return;

        var abono = abonoFila.Abono;

        if (MessageBox.Show(
                $"¿Quitar el abono de {abono.Monto:C2} del {RemisionPdf.FechaLocal(abono.Fecha)}?\n\n"
                + "El dinero sale de caja y de Finanzas.",
                "Quitar abono", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        try
        {
            // The row's balance and state come from the repository's returned note, not from local
            // arithmetic.
            var actualizada = await _repo.QuitarAbonoAsync(fila.Remision, abono);

            fila.Actualizar(actualizada);
            await CargarAbonosAsync(fila);

            Recalcular();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo quitar el abono. " + MensajeError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CancelarRemisionAsync(RemisionFila? fila)
    {
        // Notes already canceled are ignored.
        if (fila == null || fila.Cancelada || !Sesion.Exigir("CREAR_VENTAS")) return;

        // Payments of half a cent or less are treated as none.
        var aviso = fila.Pagado > 0.005
            ? $"Se regresan los productos al inventario y se quitan de caja los abonos ({fila.Pagado:C2})."
            : "Se regresan los productos al inventario.";

        var motivo = Dialogos.PedirTexto(
            "Cancelar remisión", $"{fila.Folio} · {fila.Cliente}\n\n{aviso}\n\nMotivo (opcional):", "", false,
            "Cancelar remisión");
        // Only a dismissed dialog stops here; an empty reason still cancels.
        if (motivo == null) return;

        IsBusy = true;
        try
        {
            var actualizada = await _repo.CancelarAsync(fila.Remision, motivo);

            fila.Actualizar(actualizada);
            // Payments are cleared without resetting AbonosCargados, so a row whose payments were
            // loaded shows none afterwards.
            fila.Abonos.Clear();

            Recalcular();
            Toast.Mostrar(fila.Folio + " cancelada.", TipoToast.Success);
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cancelar la remisión. " + MensajeError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Genera el PDF de la remisión con sus abonos y lo abre en el visor del sistema.</summary>
    [RelayCommand]
    private async Task ImprimirAsync(RemisionFila? fila)
    {
        if (fila == null) return;

        try
        {
            // CargarAbonosAsync swallows its errors, so if loading fails the PDF is built from
            // whatever payments the row already holds.
            if (!fila.AbonosCargados)
                await CargarAbonosAsync(fila);

            await AbrirPdfAsync(fila.Remision, fila.Abonos.Select(a => a.Abono).ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo generar el PDF. " + MensajeError(ex);
        }
    }

    /// <summary>WhatsApp: copia el PDF al portapapeles y abre el chat.</summary>
    [RelayCommand]
    private async Task EnviarAsync(RemisionFila? fila)
    {
        if (fila == null) return;

        // Sending needs the client's phone; notes without one are refused here.
        if (string.IsNullOrWhiteSpace(fila.Telefono))
        {
            Toast.Mostrar("Esta remisión no tiene teléfono del cliente.", TipoToast.Error);
            return;
        }

        try
        {
            if (!fila.AbonosCargados)
                await CargarAbonosAsync(fila);

            var r = fila.Remision;
            var abonos = fila.Abonos.Select(a => a.Abono).ToList();

            var empresa = await DatosEmpresaAsync();
            var pdf = RemisionPdf.Generar(r, abonos, empresa);

            // The PDF is copied first, then the chat opens so the user can paste it in.
            Compartir.CopiarArchivo(pdf);

            // The pending balance is mentioned only when it is above half a cent.
            var aviso = fila.Saldo > 0.005 ? $" Saldo pendiente: {fila.Saldo:C2}." : string.Empty;
            Compartir.WhatsApp(fila.Telefono, "Hola, te comparto la nota de remisión " + fila.Folio + "." + aviso);

            Toast.Mostrar("PDF copiado: pégalo en el chat de WhatsApp (Ctrl+V).", TipoToast.Info, 6);
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo preparar el envío. " + MensajeError(ex);
        }
    }

    private async Task AbrirPdfAsync(Remision r, IReadOnlyList<RemisionAbono> abonos)
    {
        var pdf = RemisionPdf.Generar(r, abonos, await DatosEmpresaAsync());
        Compartir.Abrir(pdf);
    }

    /// <summary>Nombre, RFC y logo de la empresa para la remisión. Se carga una sola vez.</summary>
    private async Task<EmpresaRemision> DatosEmpresaAsync()
    {
        // Cached after the first call, including when the logo could not be loaded, so later PDFs
        // do not retry it.
        if (_datosEmpresa != null)
            return _datosEmpresa;

        var config = await _empresa.ObtenerConfigAsync();

        // El logo se reduce para no inflar el PDF; si falla, sale sin logo.
        byte[]? logo = null;
        try
        {
            // Any failure downloading or converting the logo leaves it null, and the PDF is built
            // without it.
            var png = await _empresa.DescargarLogoAsync(config?.LogoPath);
            logo = ImagenHelper.APng(png, 300, false);
        }
        catch
        {
            // PDF sin logo.
        }

        // Without company settings, the name falls back to "PelriVik" and the other fields to
        // empty strings.
        _datosEmpresa = new EmpresaRemision(
            config?.Nombre ?? "PelriVik",
            config?.RazonSocial ?? string.Empty,
            config?.Rfc ?? string.Empty,
            config?.Direccion ?? string.Empty,
            config?.TelefonoEmpresa ?? string.Empty,
            config?.CorreoEmpresa ?? string.Empty,
            logo);

        return _datosEmpresa;
    }

    /// <summary>
    /// Removes "$" and commas before parsing with the invariant culture: "$1,234.50" gives 1234.5,
    /// while "12,5" becomes 125. Anything unreadable gives 0.
    /// </summary>
    private static double Num(string texto) =>
        double.TryParse((texto ?? string.Empty).Replace("$", string.Empty).Replace(",", string.Empty).Trim(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n
            : 0;

    /// <summary>Mensaje amable según el tipo de error.</summary>
    private static string MensajeError(Exception ex)
    {
        // InvalidOperationException messages are shown to the user as they are.
        if (ex is InvalidOperationException io)
            return io.Message;

        if (Core.Offline.MonitorConexion.EsErrorDeRed(ex))
            return "Revisa tu conexión a internet.";

        // 42P01 is PostgreSQL's code for an undefined table, reported here as the remisiones
        // tables not existing yet.
        if (ex.Message.Contains("relation", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("42P01"))
            return "El servidor aún no tiene las tablas de remisiones.";

        return "Inténtalo de nuevo.";
    }
}

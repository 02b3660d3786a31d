/*
 * Backs a supplier screen: it loads suppliers and purchases, works out monthly and per-supplier
 * totals, and shows a filtered, sorted view in Proveedores. A single form handles both creating
 * and editing a supplier, and keeps a pending logo change until the form is saved. _todos is the
 * full list that every other step reads. Loading, saving and deactivating each change _todos and
 * then call AplicarFiltro to rebuild the visible collection, so the view only changes through that
 * call. Logos are fetched in the background after the list appears, and commands that modify data
 * first check Sesion.Exigir("CREAR_COMPRAS").
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;
using Microsoft.Win32;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Proveedores con tarjeta (logo), filtro por categoría y alta/edición.
/// </summary>
public sealed partial class ProveedoresViewModel : ObservableObject, IFormularioDialogo
{
    /// <summary>
    /// Fixed category list used in three places: the form choices, the filter options after the
    /// "all" entry, and as the fallback "General" when the form category is blank.
    /// </summary>
    public static readonly string[] Categorias =
    [
        "General", "Pantallas", "Baterías", "Herramientas", "Conectores", "Carcasas",
        "Refacciones genéricas", "Otro",
    ];

    private readonly ProveedorRepository _repo;
    private readonly CompraRepository _compras;
    /// <summary>
    /// Holds every supplier loaded, including inactive ones. Proveedores only ever holds the subset
    /// that AplicarFiltro selects from this list.
    /// </summary>
    private readonly List<ProveedorItem> _todos = [];
    /// <summary>
    /// Null while creating a new supplier. While editing, it is the same Proveedor instance held by
    /// an item in _todos, so GuardarAsync changes that object in place.
    /// </summary>
    private Proveedor? _proveedorEnEdicion;
    /// <summary>
    /// Compressed image bytes that have been chosen but not yet uploaded. GuardarAsync uploads them
    /// only when the form is saved.
    /// </summary>
    private byte[]? _logoNuevoWebp;
    /// <summary>
    /// Marks that the user asked to remove the logo. It is only acted on when _logoNuevoWebp is
    /// null, because a newly chosen image takes precedence.
    /// </summary>
    private bool _quitarLogo;

    public ObservableCollection<ProveedorItem> Proveedores { get; } = [];
    public IReadOnlyList<Opcion> OpcionesOrden { get; } = new[]
    {
        new Opcion(OrdenNombre, "Nombre A-Z"),
        new Opcion(OrdenReciente, "Recientes"),
        new Opcion(OrdenTotal, "Mayor comprado"),
        new Opcion(OrdenCredito, "Mayor crédito"),
    };
    /// <summary>
    /// The first entry has an empty key. An empty CategoriaFiltro is treated by AplicarFiltro as
    /// "no category filter".
    /// </summary>
    public IReadOnlyList<Opcion> OpcionesCategoria { get; } = new[] { new Opcion(string.Empty, "Todas las categorías") }
        .Concat(Categorias.Select(c => new Opcion(c, c))).ToArray();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _modoEdicion;
    [ObservableProperty] private bool _mostrandoFormulario;
    [ObservableProperty] private bool _mostrarInactivos;
    /// <summary>
    /// Holds one of the Orden* constants declared at the end of the class. Any unknown value falls
    /// back to sorting by name.
    /// </summary>
    [ObservableProperty] private string _ordenSeleccionado = OrdenNombre;
    [ObservableProperty] private string _categoriaFiltro = string.Empty;
    [ObservableProperty] private int _totalActivos;
    [ObservableProperty] private double _totalCompradoMes;
    [ObservableProperty] private double _creditoPendienteTotal;
    [ObservableProperty] private int _ordenesMes;

    // Campos del formulario (para alta y edición).
    [ObservableProperty] private string _nuevoNombre = string.Empty;
    [ObservableProperty] private string _nuevoTelefono = string.Empty;
    [ObservableProperty] private string _nuevoCorreo = string.Empty;
    [ObservableProperty] private string _nuevoSitioWeb = string.Empty;
    [ObservableProperty] private string _nuevaDireccion = string.Empty;
    [ObservableProperty] private bool _nuevoSoloEnLinea;
    [ObservableProperty] private string _nuevaCategoria = "General";
    [ObservableProperty] private string _nuevasNotas = string.Empty;
    /// <summary>
    /// Preview image shown in the form. Setting it also raises the change notification for
    /// TieneLogoFormulario.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TieneLogoFormulario))] private ImageSource? _logoFormulario;

    public ProveedoresViewModel(ProveedorRepository repo, CompraRepository compras)
    {
        _repo = repo;
        _compras = compras;
    }

    public IReadOnlyList<string> CategoriasFormulario => Categorias;
    public string TituloFormulario => ModoEdicion ? "Editar proveedor" : "Nuevo proveedor";

    /// <summary>El cuadro de formulario se abre y cierra solo: limpia el estado al cerrarse.</summary>
    public void CerrarFormulario() => LimpiarFormulario();

    public bool TieneLogoFormulario => LogoFormulario is not null;

    [RelayCommand]
    private void LimpiarFiltros()
    {
        SearchText = string.Empty;
        CategoriaFiltro = string.Empty;
        MostrarInactivos = false;
    }

    [RelayCommand]
    private Task ExportarRespaldoAsync()
        => RespaldoUi.ExportarAsync([Core.Respaldo.ModuloRespaldo.Proveedores], "Proveedores");

    [RelayCommand]
    private async Task ImportarRespaldoAsync()
    {
        if (await RespaldoUi.ImportarAsync([Core.Respaldo.ModuloRespaldo.Proveedores], false))
            await CargarAsync();
    }

    /// <summary>
    /// Reloads everything from the repositories. A call made while IsBusy is true returns without
    /// doing anything, and this also blocks saving and deactivating during a reload.
    /// </summary>
    [RelayCommand]
    private async Task CargarAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var proveedores = await _repo.ListarAsync();
            _todos.Clear();
            _todos.AddRange(proveedores.Select(p => new ProveedorItem(p)));
            // A failure while listing purchases is swallowed on purpose, so the supplier list
            // still loads. In that case the summary figures keep their previous values.
            try { CalcularTotales(await _compras.ListarAsync()); }
            catch { }
            TotalActivos = _todos.Count(p => p.Proveedor.Activo);
            AplicarFiltro();
            // Not awaited, so the list appears before the logos arrive. It works on a copy, so
            // clearing _todos on a later reload does not disturb the loop.
            _ = CargarLogosAsync(_todos.ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo cargar la lista de proveedores: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Example: this month a paid purchase of 100 and an unpaid credited purchase of 50, plus a
    /// paid purchase of 30 last month. That gives TotalCompradoMes 150, OrdenesMes 2 and
    /// CreditoPendienteTotal 50. The pending credit ignores the month.
    /// </summary>
    private void CalcularTotales(List<Compra> compras)
    {
        var inicioMes = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        var delMes = compras.Where(c => FechaLocal(c.Fecha) >= inicioMes).ToList();
        TotalCompradoMes = delMes.Sum(c => c.Total);
        OrdenesMes = delMes.Count;
        CreditoPendienteTotal = compras.Where(c => c.EsCreditado && !c.EsPagado).Sum(c => c.Total);

        // Per-supplier spend counts only purchases that are not on credit, or that are on credit
        // but already paid. Unpaid credit goes into creditoPorProveedor instead, so no purchase is
        // counted in both.
        var totalPorProveedor = compras
            .Where(c => c.ProveedorId is not null && (!c.EsCreditado || c.EsPagado))
            .GroupBy(c => c.ProveedorId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Total));
        var creditoPorProveedor = compras
            .Where(c => c.ProveedorId is not null && c.EsCreditado && !c.EsPagado)
            .GroupBy(c => c.ProveedorId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Total));
        foreach (var item in _todos)
        {
            // A supplier with no Id looks up -1. No purchase is grouped under that key, so it gets
            // 0 in both totals.
            var id = item.Proveedor.Id ?? -1;
            item.TotalComprado = totalPorProveedor.GetValueOrDefault(id);
            item.CreditoPendiente = creditoPorProveedor.GetValueOrDefault(id);
        }
    }

    /// <summary>La fecha guardada (hora del servidor) en hora local del PC, para agrupar "el mes".</summary>
    private static DateTime FechaLocal(string fecha) => DateTime.TryParse(fecha,
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var v)
        ? (v.Kind == DateTimeKind.Utc ? v.ToLocalTime() : v)
        : DateTime.MinValue;

    private async Task CargarLogosAsync(List<ProveedorItem> items)
    {
        // Suppliers with no LogoPath are skipped. The rest are fetched one at a time, and each
        // item's Logo is set as soon as its data arrives.
        foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(i.Proveedor.LogoPath)))
        {
            var data = await _repo.ObtenerLogoAsync(item.Proveedor.LogoPath!);
            item.Logo = ImagenHelper.ABitmapImage(ImagenHelper.APng(data));
        }
    }

    /// <summary>
    /// Applies the filters in order: inactive suppliers, then text search, then exact category,
    /// then sorting. The visible collection is then cleared and refilled rather than updated item
    /// by item.
    /// </summary>
    private void AplicarFiltro()
    {
        IEnumerable<ProveedorItem> q = _todos;
        if (!MostrarInactivos) q = q.Where(i => i.Proveedor.Activo);
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var texto = SearchText.Trim();
            // The trimmed search text matches name, category or phone as a case-insensitive
            // substring. For example, "pan" matches the category "Pantallas".
            q = q.Where(i => i.Proveedor.Nombre.Contains(texto, StringComparison.OrdinalIgnoreCase)
                          || i.Proveedor.Categoria.Contains(texto, StringComparison.OrdinalIgnoreCase)
                          || i.Proveedor.Telefono.Contains(texto, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrEmpty(CategoriaFiltro))
            q = q.Where(i => i.Proveedor.Categoria == CategoriaFiltro);

        q = OrdenSeleccionado switch
        {
            OrdenReciente => q.OrderByDescending(i => i.Proveedor.FechaCreacion, StringComparer.Ordinal),
            OrdenTotal => q.OrderByDescending(i => i.TotalComprado),
            OrdenCredito => q.OrderByDescending(i => i.CreditoPendiente),
            _ => q.OrderBy(i => i.Proveedor.Nombre, StringComparer.OrdinalIgnoreCase),
        };

        Proveedores.Clear();
        foreach (var item in q) Proveedores.Add(item);
    }

    [RelayCommand]
    private void AbrirWhatsApp(ProveedorItem? item)
    {
        // A null item, or a phone that Compartir.TelefonoParaWhatsApp turns into an empty string,
        // opens nothing.
        var telefono = item is null ? string.Empty : Compartir.TelefonoParaWhatsApp(item.Proveedor.Telefono);
        if (telefono.Length > 0) AbrirUrl($"https://wa.me/{telefono}");
    }

    [RelayCommand]
    private void EnviarCorreo(ProveedorItem? item)
    {
        if (item is not null && !string.IsNullOrWhiteSpace(item.Proveedor.Correo))
            AbrirUrl($"mailto:{item.Proveedor.Correo.Trim()}");
    }

    [RelayCommand]
    private void AbrirSitioWeb(ProveedorItem? item)
    {
        var url = item?.Proveedor.SitioWeb.Trim();
        if (!string.IsNullOrEmpty(url))
            AbrirUrl(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : $"https://{url}");
    }

    private static void AbrirUrl(string url)
    {
        // UseShellExecute hands the URL to the system's default handler, which lets mailto: and
        // https: links open in the associated app.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            // No hay navegador/app por defecto o la URL es inválida: solo se pierde la acción, no es
            // un fallo del sistema, así que no se reporta al visor de diagnóstico.
            System.Diagnostics.Debug.WriteLine($"No se pudo abrir {url}: {ex.Message}");
        }
    }

    [RelayCommand]
    private void SeleccionarLogo()
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        var dialogo = new OpenFileDialog
        {
            Title = "Seleccionar logo del proveedor",
            Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.webp;*.bmp|Todos los archivos|*.*",
        };
        if (dialogo.ShowDialog() != true) return;
        try
        {
            // Compresses the chosen file with maxLado 512. The preview is built from those same
            // bytes, so it shows what will actually be uploaded.
            _logoNuevoWebp = ImagenHelper.ComprimirWebp(dialogo.FileName, maxLado: 512);
            // A new image overrides any earlier "remove logo" request made in the same form
            // session.
            _quitarLogo = false;
            LogoFormulario = ImagenHelper.ABitmapImage(ImagenHelper.APng(_logoNuevoWebp));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo leer la imagen: {ex.Message}";
        }
    }

    [RelayCommand]
    private void QuitarLogo()
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        // Only marks the logo for removal. The stored image is deleted in GuardarAsync, and only
        // after the update succeeds.
        _logoNuevoWebp = null;
        _quitarLogo = true;
        LogoFormulario = null;
    }

    [RelayCommand]
    private void EditarProveedor(ProveedorItem? item)
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        if (item is null) return;
        var p = item.Proveedor;
        // Copies the supplier's current values into the form fields. The edits are written back to
        // this object only when saving.
        _proveedorEnEdicion = p;
        NuevoNombre = p.Nombre;
        NuevoTelefono = p.Telefono;
        NuevoCorreo = p.Correo;
        NuevoSitioWeb = p.SitioWeb;
        NuevaDireccion = p.Direccion;
        NuevoSoloEnLinea = p.SoloEnLinea;
        NuevaCategoria = p.Categoria;
        NuevasNotas = p.Notas;
        _logoNuevoWebp = null;
        _quitarLogo = false;
        // Reuses the item's already-loaded logo as the preview, so nothing is downloaded again. If
        // background loading has not finished, this is still null.
        LogoFormulario = item.Logo;
        ModoEdicion = true;
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void NuevoRegistro()
    {
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        LimpiarFormulario();
        ErrorMessage = null;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarEdicion() => LimpiarFormulario();

    private void LimpiarFormulario()
    {
        _proveedorEnEdicion = null;
        ModoEdicion = false;
        MostrandoFormulario = false;
        NuevoNombre = string.Empty;
        NuevoTelefono = string.Empty;
        NuevoCorreo = string.Empty;
        NuevoSitioWeb = string.Empty;
        NuevaDireccion = string.Empty;
        NuevoSoloEnLinea = false;
        NuevaCategoria = "General";
        NuevasNotas = string.Empty;
        _logoNuevoWebp = null;
        _quitarLogo = false;
        LogoFormulario = null;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        // A blank name returns silently, without setting an error message.
        if (IsBusy || string.IsNullOrWhiteSpace(NuevoNombre)) return;
        IsBusy = true;
        ErrorMessage = null;
        // Captured once, so the edit/create branch and the wording of the error message both refer
        // to the same target.
        var enEdicion = _proveedorEnEdicion;
        try
        {
            // The new logo is uploaded before the supplier is created or updated, so the returned
            // path can be stored in the record.
            string? logoPath = _logoNuevoWebp is null ? null : await _repo.SubirLogoAsync(_logoNuevoWebp);
            var logoPreview = LogoFormulario;
            if (enEdicion is null)
            {
                var nuevo = new Proveedor
                {
                    Nombre = NuevoNombre.Trim(),
                    Telefono = NuevoTelefono.Trim(),
                    Correo = NuevoCorreo.Trim(),
                    SitioWeb = NuevoSitioWeb.Trim(),
                    Direccion = NuevaDireccion.Trim(),
                    SoloEnLinea = NuevoSoloEnLinea,
                    Categoria = string.IsNullOrWhiteSpace(NuevaCategoria) ? "General" : NuevaCategoria.Trim(),
                    Notas = NuevasNotas.Trim(),
                    LogoPath = logoPath,
                };
                var creado = await _repo.CrearAsync(nuevo);
                // The new item is added with the preview already loaded. Its purchase totals are
                // not recalculated until the next CargarAsync.
                _todos.Add(new ProveedorItem(creado) { Logo = logoPreview });
            }
            else
            {
                var logoAnterior = enEdicion.LogoPath;
                var uriAnterior = enEdicion.LogoUri;
                // Snapshot of the fields before editing. If ActualizarAsync throws, the shared
                // object is restored so the list does not show values that were never saved.
                var (nombreAnt, telefonoAnt, correoAnt, sitioAnt, direccionAnt, soloAnt, categoriaAnt, notasAnt) =
                    (enEdicion.Nombre, enEdicion.Telefono, enEdicion.Correo, enEdicion.SitioWeb,
                     enEdicion.Direccion, enEdicion.SoloEnLinea, enEdicion.Categoria, enEdicion.Notas);
                enEdicion.Nombre = NuevoNombre.Trim();
                enEdicion.Telefono = NuevoTelefono.Trim();
                enEdicion.Correo = NuevoCorreo.Trim();
                enEdicion.SitioWeb = NuevoSitioWeb.Trim();
                enEdicion.Direccion = NuevaDireccion.Trim();
                enEdicion.SoloEnLinea = NuevoSoloEnLinea;
                enEdicion.Categoria = string.IsNullOrWhiteSpace(NuevaCategoria) ? "General" : NuevaCategoria.Trim();
                enEdicion.Notas = NuevasNotas.Trim();
                // Logo outcome: a new upload replaces the path, a removal request clears it, and
                // otherwise the existing path and URI stay unchanged.
                if (logoPath is not null)
                {
                    enEdicion.LogoPath = logoPath;
                    enEdicion.LogoUri = null;
                }
                else if (_quitarLogo)
                {
                    enEdicion.LogoPath = null;
                    enEdicion.LogoUri = null;
                }
                Proveedor actualizado;
                try { actualizado = await _repo.ActualizarAsync(enEdicion); }
                catch
                {
                    enEdicion.Nombre = nombreAnt;
                    enEdicion.Telefono = telefonoAnt;
                    enEdicion.Correo = correoAnt;
                    enEdicion.SitioWeb = sitioAnt;
                    enEdicion.Direccion = direccionAnt;
                    enEdicion.SoloEnLinea = soloAnt;
                    enEdicion.Categoria = categoriaAnt;
                    enEdicion.Notas = notasAnt;
                    enEdicion.LogoPath = logoAnterior;
                    enEdicion.LogoUri = uriAnterior;
                    // Rethrown so the outer catch reports the failure and the form stays open with
                    // the user's input.
                    throw;
                }
                // The previous image is deleted only after a successful update, and only if the
                // saved path differs from it. Keeping the same logo never deletes it.
                if (!string.IsNullOrWhiteSpace(logoAnterior) && logoAnterior != actualizado.LogoPath)
                    await _repo.BorrarLogoAsync(logoAnterior);
                var idx = _todos.FindIndex(i => i.Proveedor.Id == actualizado.Id);
                if (idx >= 0)
                {
                    var previo = _todos[idx];
                    // The item is replaced with one built from the server's result. It carries
                    // over the purchase totals, because the update does not recalculate them.
                    _todos[idx] = new ProveedorItem(actualizado)
                    {
                        Logo = string.IsNullOrWhiteSpace(actualizado.LogoPath) ? null : logoPreview,
                        TotalComprado = previo.TotalComprado,
                        CreditoPendiente = previo.CreditoPendiente,
                    };
                }
            }
            // Clearing the form only happens on success, which also closes it. After a failure the
            // form keeps its fields.
            LimpiarFormulario();
            TotalActivos = _todos.Count(p => p.Proveedor.Activo);
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = enEdicion is null
                ? $"No se pudo crear el proveedor: {ex.Message}"
                : $"No se pudo actualizar el proveedor: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DesactivarAsync(ProveedorItem? item)
    {
        // The permission check comes before the busy check. That way a denied user is handled by
        // Sesion.Exigir even while a load is running.
        if (!Sesion.Exigir("CREAR_COMPRAS")) return;
        if (IsBusy || item is null) return;

        var mensaje = $"¿Eliminar al proveedor \"{item.Proveedor.Nombre}\"? Dejará de aparecer en la lista (su historial de compras se conserva).";
        // Nothing is sent to the repository unless the user confirms with Yes.
        if (MessageBox.Show(mensaje, "Eliminar proveedor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _repo.DesactivarAsync(item.Proveedor);
            // The count and the list are recomputed from _todos without reloading. The item drops
            // out of view only if its Proveedor.Activo is false after the repository call.
            TotalActivos = _todos.Count(p => p.Proveedor.Activo);
            AplicarFiltro();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"No se pudo eliminar el proveedor: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private const string OrdenNombre = "NOMBRE";
    private const string OrdenReciente = "RECIENTE";
    private const string OrdenTotal = "TOTAL_COMPRADO";
    private const string OrdenCredito = "CREDITO";

    /// <summary>
    /// Each filter or sort change rebuilds the visible list immediately. This includes changes made
    /// by LimpiarFiltros, which triggers up to three rebuilds.
    /// </summary>
    partial void OnSearchTextChanged(string value) => AplicarFiltro();
    partial void OnMostrarInactivosChanged(bool value) => AplicarFiltro();
    partial void OnOrdenSeleccionadoChanged(string value) => AplicarFiltro();
    partial void OnCategoriaFiltroChanged(string value) => AplicarFiltro();
    /// <summary>
    /// Switching to online-only clears the address. Switching back off does not restore it.
    /// </summary>
    partial void OnNuevoSoloEnLineaChanged(bool value)
    {
        if (value) NuevaDireccion = string.Empty;
    }
}

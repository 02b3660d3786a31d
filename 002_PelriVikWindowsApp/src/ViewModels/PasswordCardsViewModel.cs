/*
 * Manages one client's password cards: it lists card records, reveals passwords on demand, edits
 * them in an inline form, and exports the checked cards to the printer, a PDF or PNG files. Card
 * metadata lives in _repo, while each password is stored apart in _secretos under the card's Id,
 * so creating, updating and deleting each touch both stores in a fixed order. CargarAsync must run
 * first, because the Cliente it sets scopes both the list and any new card. Passwords fetched once
 * are cached on each PasswordCardItem and reused by the form, the preview and every export. The
 * print panel tracks checked cards through PropertyChanged handlers attached when it opens, and
 * redraws a single preview image whenever the format, colour mode or selection changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Helpers;
using PelriVik.Windows.App.Services;
using SkiaSharp;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class PasswordCardsViewModel : ObservableObject, IFormularioDialogo
{
    /// <summary>
    /// Card records (service, user, notes) go through _repo; the password itself is read, written
    /// and deleted through _secretos by card Id; _empresa only supplies the company name printed on
    /// the cards.
    /// </summary>
    private readonly PasswordCardRepository _repo;
    private readonly SecretoRpcRepository _secretos;
    private readonly EmpresaRepository _empresa;
    /// <summary>
    /// Card currently open in the form; null means GuardarAsync creates a new card instead of
    /// updating this one.
    /// </summary>
    private PasswordCardItem? _itemEnEdicion;
    /// <summary>
    /// Card shown in the print preview: the last one whose check changed, or the one the panel was
    /// opened from.
    /// </summary>
    private PasswordCardItem? _enVista;

    /// <summary>
    /// Its Id, read as 0 when null, scopes the listing and becomes the ClienteId of new cards.
    /// </summary>
    [ObservableProperty]
    private Cliente _cliente = new();

    /// <summary>
    /// Set while loading, saving or deleting; GuardarAsync and EliminarAsync refuse to start while
    /// it is true.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _mostrandoFormulario;

    [ObservableProperty]
    private bool _formEsEdicion;

    /// <summary>
    /// Kept in step with the repositories after each save or delete without reloading the whole
    /// list.
    /// </summary>
    public ObservableCollection<PasswordCardItem> Tarjetas { get; } = new();

    // ----- Formulario -----

    [ObservableProperty]
    private ServicioCuentaInfo _servicioSeleccionado = ServicioCuentaInfo.Todos[0];

    [ObservableProperty]
    private string _formUsuario = string.Empty;

    /// <summary>
    /// Saved as typed, unlike FormUsuario and FormNotas, which are trimmed before saving.
    /// </summary>
    [ObservableProperty]
    private string _formContrasena = string.Empty;

    [ObservableProperty]
    private string _formNotas = string.Empty;

    public PasswordCardsViewModel(
        PasswordCardRepository repo,
        SecretoRpcRepository secretos,
        EmpresaRepository empresa)
    {
        _repo = repo;
        _secretos = secretos;
        _empresa = empresa;
    }

    /// <summary>
    /// The first entry of this list is the service preselected by AbrirNuevo.
    /// </summary>
    public static IReadOnlyList<ServicioCuentaInfo> Servicios => ServicioCuentaInfo.Todos;

    public string TituloFormulario => FormEsEdicion ? "Editar credencial" : "Nueva credencial";

    /// <summary>
    /// Closing the dialog discards the form's edits, the same as cancelling.
    /// </summary>
    public void CerrarFormulario() => CancelarFormulario();

    public async Task CargarAsync(Cliente cliente)
    {
        Cliente = cliente;
        // Raised explicitly so bindings refresh even when the same client instance is passed
        // again, which the generated setter would not announce.
        OnPropertyChanged(nameof(Cliente));
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var lista = await _repo.ListarPorClienteAsync(cliente.Id.GetValueOrDefault());
            // The list is only cleared after the fetch succeeds, so on failure the cards already
            // shown stay in place.
            Tarjetas.Clear();
            foreach (var tarjeta in lista)
            {
                Tarjetas.Add(new PasswordCardItem(tarjeta));
            }
            // HayTarjetas is computed from Tarjetas and raises no change notification of its own.
            OnPropertyChanged(nameof(HayTarjetas));
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar las contraseñas: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public event EventHandler? VolverSolicitado;

    [RelayCommand]
    private async Task RevelarContrasenaAsync(PasswordCardItem? item)
    {
        if (item == null)
        {
            return;
        }

        if (item.MostrandoContrasena)
        {
            item.MostrandoContrasena = false;
            return;
        }

        // Hiding leaves ContrasenaRevelada filled, so only the first reveal reaches _secretos.
        if (item.ContrasenaRevelada == null)
        {
            item.CargandoContrasena = true;
            try
            {
                var secreto = await _secretos.ObtenerAsync(item.Card.Id.GetValueOrDefault());
                // A missing secret is shown, and cached, as the placeholder text rather than an
                // empty string.
                item.ContrasenaRevelada = secreto?.password ?? "(sin datos)";
            }
            catch (Exception ex)
            {
                ErrorMessage = "No se pudo obtener la contraseña: " + ex.Message;
                // On failure the password stays hidden; the finally block still clears the loading
                // flag.
                return;
            }
            finally
            {
                item.CargandoContrasena = false;
            }
        }

        item.MostrandoContrasena = true;
    }

    [RelayCommand]
    private void AbrirNuevo()
    {
        // The permission check runs before any form state is touched; a false result leaves the
        // form closed.
        if (!Sesion.Exigir("EDITAR_CLIENTES"))
        {
            return;
        }

        // A null _itemEnEdicion makes GuardarAsync take the create path.
        _itemEnEdicion = null;
        FormEsEdicion = false;
        ServicioSeleccionado = ServicioCuentaInfo.Todos[0];
        FormUsuario = string.Empty;
        FormContrasena = string.Empty;
        FormNotas = string.Empty;
        MostrandoFormulario = true;
    }

    [RelayCommand]
    private async Task AbrirEditarAsync(PasswordCardItem? item)
    {
        if (!Sesion.Exigir("EDITAR_CLIENTES"))
        {
            return;
        }

        if (item == null)
        {
            return;
        }

        _itemEnEdicion = item;
        FormEsEdicion = true;
        ServicioSeleccionado = item.Servicio;
        FormUsuario = item.Card.Usuario;
        FormNotas = item.Card.Notas;
        FormContrasena = item.ContrasenaRevelada ?? string.Empty;

        // Si la contraseña no estaba revelada, la cargo desde el servidor para editar
        if (string.IsNullOrEmpty(FormContrasena))
        {
            try
            {
                var secreto = await _secretos.ObtenerAsync(item.Card.Id.GetValueOrDefault());
                FormContrasena = secreto?.password ?? string.Empty;
            }
            catch (Exception ex)
            {
                // The form still opens, with an empty password, and GuardarAsync then refuses to
                // save until one is typed.
                ErrorMessage = "No se pudo cargar la contraseña actual: " + ex.Message;
            }
        }

        MostrandoFormulario = true;
    }

    [RelayCommand]
    private void CancelarFormulario()
    {
        MostrandoFormulario = false;
        // Form fields are left as they are; the next AbrirNuevo or AbrirEditarAsync overwrites
        // them.
        _itemEnEdicion = null;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(FormUsuario) || string.IsNullOrWhiteSpace(FormContrasena))
        {
            ErrorMessage = "Usuario y contraseña son obligatorios.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            PasswordCard guardada;
            if (_itemEnEdicion == null)
            {
                // The record is created first because the secret is stored under the Id, SyncId
                // and EmpresaId that CrearAsync returns.
                var nuevo = new PasswordCard
                {
                    ClienteId = Cliente.Id.GetValueOrDefault(),
                    Servicio = ServicioSeleccionado.Name,
                    Usuario = FormUsuario.Trim(),
                    Notas = FormNotas.Trim(),
                };
                guardada = await _repo.CrearAsync(nuevo);
                await _secretos.GuardarAsync(guardada.Id.GetValueOrDefault(), FormUsuario.Trim(), FormContrasena, guardada.SyncId, guardada.EmpresaId);
                // The new item is seeded with the typed password so revealing or exporting it
                // needs no fetch.
                Tarjetas.Add(new PasswordCardItem(guardada) { ContrasenaRevelada = FormContrasena });
                OnPropertyChanged(nameof(HayTarjetas));
            }
            else
            {
                // The existing Card object is changed in place, then replaced by the instance
                // ActualizarAsync returns.
                var card = _itemEnEdicion.Card;
                card.Servicio = ServicioSeleccionado.Name;
                card.Usuario = FormUsuario.Trim();
                card.Notas = FormNotas.Trim();
                guardada = await _repo.ActualizarAsync(card);
                await _secretos.GuardarAsync(guardada.Id.GetValueOrDefault(), FormUsuario.Trim(), FormContrasena, guardada.SyncId, guardada.EmpresaId);
                _itemEnEdicion.Card = guardada;
                _itemEnEdicion.ContrasenaRevelada = FormContrasena;
                _itemEnEdicion.NotificarServicioCambiado();
            }

            // The form closes only when both saves succeed; on failure it stays open with the
            // user's entries.
            MostrandoFormulario = false;
            _itemEnEdicion = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo guardar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarAsync(PasswordCardItem? item)
    {
        if (!Sesion.Exigir("EDITAR_CLIENTES"))
        {
            return;
        }

        if (IsBusy || item == null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The secret is deleted before the record, and the item leaves Tarjetas only after
            // both calls succeed.
            await _secretos.EliminarAsync(item.Card.Id.GetValueOrDefault());
            await _repo.EliminarAsync(item.Card);
            Tarjetas.Remove(item);
            OnPropertyChanged(nameof(HayTarjetas));
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo eliminar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Volver()
    {
        // Only raises the event; the subscriber decides where to navigate.
        VolverSolicitado?.Invoke(this, EventArgs.Empty);
    }

    // ================= Impresión / exportación de tarjetas =================

    public bool HayTarjetas => Tarjetas.Count > 0;

    /// <summary>
    /// Preview height for a 300-wide preview, keeping the card's proportions: for a card of 86 × 54
    /// the height is 300 × 54 / 86 ≈ 188.4.
    /// </summary>
    public double AltoVistaTarjeta
    {
        get
        {
            var (w, h) = TarjetaContrasena.Medidas(FormatoTarjeta);
            return 300.0 * h / w;
        }
    }

    private int MargenMm
    {
        // "5" gives 5, "12" is clamped to 8, "-3" to 0, and text that is not a number falls back
        // to 2.
        get => int.TryParse(MargenImpresion, out var m) ? Math.Clamp(m, 0, 8) : 2;
    }

    [ObservableProperty]
    private bool _mostrandoImpresion;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapImage? _vistaTarjeta;

    /// <summary>
    /// The format, colour mode and margin start from the local settings, and DatosElegidasAsync
    /// writes them back on every export.
    /// </summary>
    [ObservableProperty]
    private FormatoTarjetaContrasena _formatoTarjeta = ConfiguracionLocal.TarjetaContrasenaFormato;

    [ObservableProperty]
    private bool _tarjetaBlancoNegro = ConfiguracionLocal.TarjetaContrasenaBlancoNegro;

    [ObservableProperty]
    private string _margenImpresion = ConfiguracionLocal.TarjetaContrasenaMargen.ToString();

    [ObservableProperty]
    private string _textoSeleccion = string.Empty;

    [ObservableProperty]
    private string? _mensajeImpresion;

    /// <summary>
    /// A new format changes the preview's proportions, so the height is announced before the image
    /// is redrawn.
    /// </summary>
    partial void OnFormatoTarjetaChanged(FormatoTarjetaContrasena value)
    {
        OnPropertyChanged(nameof(AltoVistaTarjeta));
        _ = ActualizarVistaAsync();
    }

    partial void OnTarjetaBlancoNegroChanged(bool value)
    {
        _ = ActualizarVistaAsync();
    }

    /// <summary>
    /// Built again on each read, so it always reflects the current checks.
    /// </summary>
    private List<PasswordCardItem> Elegidas => Tarjetas.Where(t => t.Seleccionada).ToList();

    private void ActualizarTextoSeleccion()
    {
        TextoSeleccion = $"{Elegidas.Count} de {Tarjetas.Count} seleccionadas";
        // The three export commands use HayElegidas as their CanExecute, so they must be told
        // whenever the selection changes.
        ImprimirTarjetasCommand.NotifyCanExecuteChanged();
        TarjetasPdfCommand.NotifyCanExecuteChanged();
        TarjetasPngCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Abre el panel de impresión. Con un <paramref name="preferido"/> (la
    /// de la fila pulsada) arranca solo con esa; con null, con todas.</summary>
    [RelayCommand]
    private async Task AbrirImpresionAsync(PasswordCardItem? preferido)
    {
        if (Tarjetas.Count == 0)
        {
            return;
        }

        // The handler is removed while Seleccionada is set so TarjetaCambio does not fire once per
        // card, and removing it before adding keeps a single subscription even when the panel is
        // opened many times.
        foreach (var tarjeta in Tarjetas)
        {
            tarjeta.PropertyChanged -= TarjetaCambio;
            tarjeta.Seleccionada = preferido == null || ReferenceEquals(tarjeta, preferido);
            tarjeta.PropertyChanged += TarjetaCambio;
        }

        // La tarjeta que se muestra en la vista
        _enVista = preferido ?? Tarjetas[0];

        MensajeImpresion = null;

        // Nombre de la empresa para la etiqueta de la tarjeta
        try
        {
            // Only a non-blank company name replaces the current one; any failure keeps the value
            // _nombreEmpresa already holds.
            var config = await _empresa.ObtenerConfigAsync();
            if (!string.IsNullOrWhiteSpace(config?.Nombre))
            {
                // Only a non-blank company name replaces the current one; any failure keeps
                // whatever value _nombreEmpresa already holds, "PelriVik" on first use.
                _nombreEmpresa = config.Nombre.Trim();
            }
        }
        catch
        {
            // se queda el 'PelriVik' por defecto
        }

        ActualizarTextoSeleccion();
        MostrandoImpresion = true;
        await ActualizarVistaAsync();
    }

    private string _nombreEmpresa = "PelriVik";

    /// <summary>Al cambiar 'Seleccionada' de una tarjeta, esa pasa a la vista y se
    /// actualiza el texto de la selección.</summary>
    private void TarjetaCambio(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Checking and unchecking both move the preview to that card.
        if (e.PropertyName != nameof(PasswordCardItem.Seleccionada) || sender is not PasswordCardItem tarjeta)
        {
            return;
        }

        _enVista = tarjeta;
        ActualizarTextoSeleccion();
        _ = ActualizarVistaAsync();
    }

    [RelayCommand]
    private void CerrarImpresion()
    {
        // Handlers stay attached after closing, but ActualizarVistaAsync returns early while the
        // panel is hidden.
        MostrandoImpresion = false;
        VistaTarjeta = null;
    }

    [RelayCommand]
    private void AlternarTodas()
    {
        // With 2 of 3 cards checked, all 3 become checked; only when every card is already checked
        // are they all unchecked.
        var todas = Tarjetas.All(t => t.Seleccionada);
        foreach (var tarjeta in Tarjetas)
        {
            tarjeta.PropertyChanged -= TarjetaCambio;
            tarjeta.Seleccionada = !todas;
            tarjeta.PropertyChanged += TarjetaCambio;
        }
        ActualizarTextoSeleccion();
        _ = ActualizarVistaAsync();
    }

    /// <summary>La contraseña de un item, traída del servidor al primer uso.</summary>
    private async Task<string> ContrasenaAsync(PasswordCardItem item)
    {
        // Fetched at most once per item; a missing secret is cached as an empty string, and a
        // failed fetch propagates to the caller.
        item.ContrasenaRevelada ??= (await _secretos.ObtenerAsync(item.Card.Id.GetValueOrDefault()))?.password ?? string.Empty;
        return item.ContrasenaRevelada;
    }

    private async Task<DatosTarjetaContrasena> DatosAsync(PasswordCardItem item)
    {
        var servicio = item.Servicio;
        // The brand colour is rebuilt from its RGB parts, which gives an opaque SKColor; null
        // notes and client names become empty strings.
        return new DatosTarjetaContrasena(
            servicio.DisplayName,
            new SKColor(servicio.BrandColor.R, servicio.BrandColor.G, servicio.BrandColor.B),
            item.Card.Usuario,
            await ContrasenaAsync(item),
            item.Card.Notas ?? string.Empty,
            Cliente.Nombre ?? string.Empty,
            _nombreEmpresa);
    }

    /// <summary>La vista muestra una sola tarjeta: la última que se tocó.</summary>
    private async Task ActualizarVistaAsync()
    {
        if (!MostrandoImpresion)
        {
            return;
        }

        // Si esa ya no está en la lista, cae a la primera tildada
        var item = _enVista != null && Tarjetas.Contains(_enVista)
            ? _enVista
            : Elegidas.FirstOrDefault() ?? Tarjetas.FirstOrDefault();
        if (item == null)
        {
            VistaTarjeta = null;
            return;
        }

        try
        {
            // A failed password fetch leaves the previous preview image in place and shows the
            // message instead.
            VistaTarjeta = ImagenHelper.ABitmapImage(TarjetaContrasena.Png(await DatosAsync(item), FormatoTarjeta, TarjetaBlancoNegro, 220));
        }
        catch (Exception ex)
        {
            MensajeImpresion = "No se pudo obtener la contraseña: " + Errores.Amigable(ex);
        }
    }

    private bool HayElegidas() => Tarjetas.Any(t => t.Seleccionada);

    private string NombreArchivo()
    {
        // Non-alphanumeric characters become underscores and the name is cut to 30 characters:
        // "Ana María" gives "tarjetas_Ana_María".
        var segura = new string((Cliente.Nombre ?? "cliente").Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').Take(30).ToArray());
        return "tarjetas_" + segura;
    }

    /// <summary>Las tarjetas tildadas con la config vigente; pide lo que falta y guarda el
    /// formato, para no repetirlo la próxima vez.</summary>
    private async Task<List<DatosTarjetaContrasena>> DatosElegidasAsync()
    {
        ConfiguracionLocal.GuardarTarjetaContrasena(FormatoTarjeta, TarjetaBlancoNegro, MargenMm);

        var lista = new List<DatosTarjetaContrasena>();
        // Passwords are fetched one card at a time, and the first failure aborts the whole export.
        foreach (var item in Elegidas)
        {
            lista.Add(await DatosAsync(item));
        }
        return lista;
    }

    [RelayCommand(CanExecute = nameof(HayElegidas))]
    private async Task ImprimirTarjetasAsync()
    {
        try
        {
            // Data is gathered before the dialog opens, so a fetch failure stops the job before
            // the user picks a printer.
            var datos = await DatosElegidasAsync();

            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // La página tiene el tamaño de la tarjeta; la imagen se centra en el área
            // que la impresora puede escribir.
            var (ancho, alto) = TarjetaContrasena.Medidas(FormatoTarjeta);
            // Millimetres are converted to 96-per-inch units: 86 mm gives 86 / 25.4 × 96 ≈ 325.0.
            var w = ancho / 25.4 * 96.0;
            var h = alto / 25.4 * 96.0;
            dlg.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(w, h);
            dlg.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;

            var (areaAncho, areaAlto, origenX, origenY) = AreaImprimible(dlg, w, h);

            // El margen elegido se descuenta del área imprimible (96 px = 1 pulgada).
            var margenMm = MargenMm / 25.4 * 96.0;
            areaAncho -= 2 * margenMm;
            areaAlto -= 2 * margenMm;
            origenX += margenMm;
            origenY += margenMm;

            // Se achica para que entre por ancho y por alto, y se centra.
            var escala = Math.Min(1.0, Math.Min(areaAncho / w, areaAlto / h));
            var dibujo = w * escala;
            var dibujoAlto = h * escala;

            var fd = new System.Windows.Documents.FixedDocument();
            fd.DocumentPaginator.PageSize = new System.Windows.Size(w, h);

            foreach (var dato in datos)
            {
                var pagina = new System.Windows.Documents.FixedPage
                {
                    Width = w,
                    Height = h,
                    Background = System.Windows.Media.Brushes.White,
                };
                var img = new System.Windows.Controls.Image
                {
                    Source = ImagenHelper.ABitmapImage(TarjetaContrasena.Png(dato, FormatoTarjeta, TarjetaBlancoNegro, 300)),
                    Width = dibujo,
                    Height = dibujoAlto,
                    Stretch = System.Windows.Media.Stretch.Fill,
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                // Centres the image inside the printable area after the margin, so any leftover
                // space splits evenly on both sides.
                System.Windows.Documents.FixedPage.SetLeft(img, origenX + (areaAncho - dibujo) / 2);
                System.Windows.Documents.FixedPage.SetTop(img, origenY + (areaAlto - dibujoAlto) / 2);
                pagina.Children.Add(img);

                var content = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(pagina);
                fd.Pages.Add(content);
            }

            dlg.PrintDocument(fd.DocumentPaginator, "Tarjetas de " + Cliente.Nombre);
            MensajeImpresion = $"{datos.Count} tarjeta(s) enviadas a la impresora.";
        }
        catch (Exception ex)
        {
            MensajeImpresion = "No se pudo imprimir: " + Errores.Amigable(ex);
        }
    }

    /// <summary>Tamaño y desplazamiento imprimibles de la página elegida (en píxeles
    /// a 96 ppi): la impresora no escribe todo el papel, este lo descuenta.</summary>
    private static (double Ancho, double Alto, double OrigenX, double OrigenY) AreaImprimible(
        System.Windows.Controls.PrintDialog dlg, double w, double h)
    {
        try
        {
            var area = dlg.PrintQueue.GetPrintCapabilities(dlg.PrintTicket).PageImageableArea;
            if (area == null || area.ExtentWidth <= 0 || area.ExtentHeight <= 0)
            {
                return (w, h, 0, 0);
            }

            var ancho = area.ExtentWidth;
            var alto = area.ExtentHeight;
            var origenX = area.OriginWidth;
            var origenY = area.OriginHeight;

            // Se usa el rectángulo del área imprimible con la misma orientación que
            // la página, no importa cuál devuelva el driver.
            if ((ancho >= alto) != (w >= h))
            {
                (ancho, alto) = (alto, ancho);
                (origenX, origenY) = (origenY, origenX);
            }

            // Clips the area so that it never runs past the page edge from its origin.
            ancho = Math.Min(ancho, w - origenX);
            alto = Math.Min(alto, h - origenY);
            return ancho > 0 && alto > 0 ? (ancho, alto, origenX, origenY) : (w, h, 0, 0);
        }
        catch
        {
            return (w, h, 0, 0);   // capacidades del driver: sin ellas, la página entera
        }
    }

    [RelayCommand(CanExecute = nameof(HayElegidas))]
    private async Task TarjetasPdfAsync()
    {
        try
        {
            var datos = await DatosElegidasAsync();
            // The PDF comes from the same data and settings as the print job, and the file at the
            // returned path is then opened.
            var ruta = TarjetaContrasena.Pdf(datos, FormatoTarjeta, TarjetaBlancoNegro, NombreArchivo());
            Compartir.Abrir(ruta);
            MensajeImpresion = "PDF listo: una página por tarjeta.";
        }
        catch (Exception ex)
        {
            MensajeImpresion = "No se pudo generar el PDF: " + Errores.Amigable(ex);
        }
    }

    [RelayCommand(CanExecute = nameof(HayElegidas))]
    private async Task TarjetasPngAsync()
    {
        try
        {
            var datos = await DatosElegidasAsync();
            var carpeta = TarjetaContrasena.GuardarPngs(datos, FormatoTarjeta, TarjetaBlancoNegro, NombreArchivo());
            // The folder path is quoted so that paths containing spaces reach Explorer as one
            // argument.
            System.Diagnostics.Process.Start("explorer.exe", $"\"{carpeta}\"");
            MensajeImpresion = $"{datos.Count} imagen(es) guardadas en {carpeta}";
        }
        catch (Exception ex)
        {
            MensajeImpresion = "No se pudieron generar las imágenes: " + Errores.Amigable(ex);
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Helpers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Media;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// VM del panel que muestra la vista previa del cliente seleccionado
/// y su historial de celulares (órdenes de reparación).
/// </summary>
public sealed partial class ClienteDetalleViewModel : ObservableObject
{
    private readonly DispositivoRepository _dispositivoRepo;
    private readonly ClienteRepository _clienteRepo;
    private readonly CajaRepository _cajaRepo;
    private readonly PiezaOrdenRepository _piezaOrdenRepo;
    private readonly EmpresaRepository _empresaRepo;
    private EmpresaConfig? _config;

    [ObservableProperty] private bool _mostrandoHistorialPuntos;
    [ObservableProperty] private string? _mensajeHistorialPuntos;

    /// <summary>Últimos movimientos de puntos del cliente, para el panel de historial.</summary>
    public ObservableCollection<PuntoMovimiento> HistorialPuntos { get; } = [];

    [ObservableProperty] private Cliente _cliente = new();
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _mensajeOk;
    [ObservableProperty] private double _totalAnticipo;
    /// <summary>
    /// Liquidado depends on this and must be notified whenever TotalCobrado changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Liquidado))] private double _totalCobrado;

    /// <summary>Historial mostrado en el panel derecho.</summary>
    public ObservableCollection<Dispositivo> Dispositivos { get; } = new();

    public ClienteDetalleViewModel(
        DispositivoRepository dispositivoRepo,
        ClienteRepository clienteRepo,
        CajaRepository cajaRepo,
        PiezaOrdenRepository piezaOrdenRepo,
        EmpresaRepository empresaRepo)
    {
        _dispositivoRepo = dispositivoRepo;
        _clienteRepo = clienteRepo;
        _cajaRepo = cajaRepo;
        _piezaOrdenRepo = piezaOrdenRepo;
        _empresaRepo = empresaRepo;
    }

    /// <summary>Si la empresa tiene el programa de puntos prendido.</summary>
    public bool PuntosActivos => _config is { PuntosActivo: true };

    /// <summary>Saldo vigente en puntos.</summary>
    public double PuntosVigentes => Core.Puntos.Vigentes(Cliente);

    public string TextoPuntos => $"{PuntosVigentes:N0} pts";

    /// <summary>Los puntos como su valor en pesos (informativo).</summary>
    public string TextoPuntosDinero =>
        $"= {Converters.MonedaMxConverter.Formatear(Core.Puntos.Dinero(_config, PuntosVigentes))} · se reinician el 31/12/{Core.Puntos.AnioActual}";

    /// <summary>Si el cliente ya tiene una tarjeta vinculada.</summary>
    public bool TieneTarjeta => !string.IsNullOrWhiteSpace(Cliente.TarjetaCodigo);

    public string TarjetaTexto => TieneTarjeta ? Cliente.TarjetaCodigo! : "Sin tarjeta vinculada";

    [RelayCommand]
    private async Task AjustarPuntosAsync()
    {
        // Requires the permission and a saved client (one with an Id).
        if (!Services.Sesion.Exigir("EDITAR_CLIENTES") || Cliente.Id is not long id) return;

        var fila = Services.Dialogos.ElegirOpcion(
            "Ajustar puntos",
            $"Saldo actual: {PuntosVigentes:N0} puntos",
            ["Restar puntos", "Sumar puntos"],
            "Aceptar");
        if (fila is null) return;

        var cantidadTexto = Services.Dialogos.PedirTexto(fila == 0 ? "Restar puntos" : "Sumar puntos", "Cantidad de puntos:", btnOk: "Aceptar");
        // Rejects empty, unparsable, zero and negative amounts; the direction comes only from the
        // chosen option. Parsing uses the current culture.
        if (!double.TryParse(cantidadTexto?.Trim(), out var cantidad) || cantidad <= 0) return;

        var motivo = Services.Dialogos.PedirTexto("Motivo del ajuste", "Motivo (opcional), queda en el historial:", btnOk: "Aceptar") ?? "";

        try
        {
            // Option 0 ("Restar puntos") sends the amount negative. The session keeps whatever
            // client the repository returns; if it returns null, the current one stays.
            var actualizado = await _clienteRepo.AjustarPuntosAsync(id, fila == 0 ? -cantidad : cantidad, "AJUSTE", "", motivo.Trim());
            if (actualizado is not null) Cliente = actualizado;
            NotificarPuntos();
            MensajeOk = "Puntos actualizados.";
        }
        catch (Exception ex) { ErrorMessage = "No se pudieron ajustar los puntos: " + Services.Errores.Amigable(ex); }
    }

    [RelayCommand]
    private async Task VerHistorialPuntosAsync()
    {
        if (Cliente.Id is not long id) return;
        HistorialPuntos.Clear();
        MensajeHistorialPuntos = "Cargando…";
        MostrandoHistorialPuntos = true;
        try
        {
            // Asks for at most 100 movements.
            foreach (var m in await _clienteRepo.HistorialPuntosAsync(id, 100))
                HistorialPuntos.Add(m);
            // A null message hides the status text once there are rows.
            MensajeHistorialPuntos = HistorialPuntos.Count == 0 ? "Todavía no hay movimientos de puntos." : null;
        }
        catch (Exception ex) { MensajeHistorialPuntos = "No se pudo cargar el historial: " + Services.Errores.Amigable(ex); }
    }

    [RelayCommand]
    private void CerrarHistorialPuntos() => MostrandoHistorialPuntos = false;

    [RelayCommand]
    private async Task VincularTarjetaAsync()
    {
        if (!Services.Sesion.Exigir("EDITAR_CLIENTES")) return;

        // La caja ya viene con el folio actual o el prefijo sugerido.
        var sugerido = TieneTarjeta ? Cliente.TarjetaCodigo : (_config?.TarjetaPrefijo ?? "CLI-");
        var codigo = Services.Dialogos.PedirTexto(
            "Tarjeta de cliente",
            "Escanea la tarjeta o escribe su folio (ej. CLI-000001):",
            sugerido, btnOk: "Vincular");
        if (string.IsNullOrWhiteSpace(codigo)) return;
        await GuardarTarjetaAsync(codigo);
    }

    [RelayCommand]
    private async Task QuitarTarjetaAsync()
    {
        if (!Services.Sesion.Exigir("EDITAR_CLIENTES") || !TieneTarjeta) return;
        // An empty code is how a card is unlinked, and GuardarTarjetaAsync uses its length to pick
        // the message.
        await GuardarTarjetaAsync(string.Empty);
    }

    private async Task GuardarTarjetaAsync(string codigo)
    {
        try
        {
            // A non-null result is the client that already owns the code, and nothing is shown as
            // saved. Cliente is not reassigned here, so the card properties are refreshed on the
            // assumption that the repository changed this same instance.
            var duena = await _clienteRepo.VincularTarjetaAsync(Cliente, codigo);
            if (duena is not null)
            {
                ErrorMessage = $"Esa tarjeta ya es de {duena.Nombre}.";
                return;
            }
            NotificarPuntos();
            MensajeOk = codigo.Length == 0 ? "Tarjeta quitada." : "Tarjeta vinculada.";
        }
        catch (Exception ex) { ErrorMessage = "No se pudo guardar la tarjeta: " + Services.Errores.Amigable(ex); }
    }

    private void NotificarPuntos()
    {
        OnPropertyChanged(nameof(PuntosActivos));
        OnPropertyChanged(nameof(PuntosVigentes));
        OnPropertyChanged(nameof(TextoPuntos));
        OnPropertyChanged(nameof(TextoPuntosDinero));
        OnPropertyChanged(nameof(TieneTarjeta));
        OnPropertyChanged(nameof(TarjetaTexto));
    }

    /// <summary>
    /// Pide a la vista volver atrás.
    /// </summary>
    public event EventHandler? VolverSolicitado;

    /// <summary>
    /// El usuario pidió ver las contraseñas de este cliente; la vista abre su diálogo.
    /// </summary>
    public event EventHandler<Cliente>? VerContrasenasSolicitado;

    public System.Windows.Media.Brush AvatarBrush => AvatarHelper.BrushFor(Cliente.Nombre);
    public string Iniciales => AvatarHelper.Initials(Cliente.Nombre);

    // Cada propiedad deriva del modelo Cliente: NotificarCambioCliente las
    // refresca todas de una vez tras un cargado o edición.
    // Las Tiene*: alimentan la visibilidad de los bloques de contacto y
    // registro, para no mostrar espacios vacíos cuando el cliente no tiene
    // ese dato aún (ej. cliente creado sin teléfono).
    public bool TieneTelefono => !string.IsNullOrWhiteSpace(Cliente.Telefono);
    public bool TieneCorreo => !string.IsNullOrWhiteSpace(Cliente.Correo);
    public bool TieneDireccion => !string.IsNullOrWhiteSpace(Cliente.Direccion);
    public bool TieneTelefonoAlterno => !string.IsNullOrWhiteSpace(Cliente.TelefonoAlterno);
    public bool TieneNotas => !string.IsNullOrWhiteSpace(Cliente.Notas);
    public bool TieneCumpleanos => FechaCumpleanosFormateada is not null;

    // Visibilidad derivada del saldo: centralizadas para no
    // repetir la comparación con 0 en cada binding del XAML.
    public bool EsTipoEspecial => Cliente.TipoCliente != "NORMAL";
    /// <summary>
    /// Above zero only; a negative debt is neither debt nor liquidated.
    /// </summary>
    public bool TieneDeuda => Cliente.DeudaActual > 0;
    public bool TieneSaldoFavor => Cliente.SaldoAbonado > 0;

    /// <summary>
    /// Cliente con cobros registrados y sin saldo pendiente, para
    /// distinguirlo del cliente sin historial que tampoco tiene deuda.
    /// </summary>
    public bool Liquidado => TotalCobrado > 0 && !TieneDeuda;

    /// <summary>
    /// Texto del chip que indica el tipo de cliente.
    /// </summary>
    public string TipoClienteLabel => Cliente.TipoCliente switch
    {
        "FRECUENTE" => "Frecuente",
        "MAYORISTA" => "Mayorista",
        "GARANTIA_PENDIENTE" => "Garantía pendiente",
        _ => "Normal"
    };

    /// <summary>
    /// Any unrecognised or empty channel is shown as WhatsApp.
    /// </summary>
    public string CanalPreferidoLabel => Cliente.CanalPreferido switch
    {
        "LLAMADA" => "Llamada",
        "SMS" => "SMS",
        "EMAIL" => "Email",
        _ => "WhatsApp"
    };

    /// <summary>
    /// Fecha de cumpleaños en formato legible, o null si el cliente no la
    /// tiene capturada, para ocultar el bloque en vez de mostrar un renglón vacío.
    /// </summary>
    public string? FechaCumpleanosFormateada => FormatearFecha(Cliente.FechaCumpleanos);

    /// <summary>"Miembro desde" formateado, nunca null.</summary>
    public string MiembroDesdeFormateado => FormatearFecha(Cliente.FechaCreacion) ?? "—";

    private static string? FormatearFecha(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Dates without a zone are read as UTC and shown in local time. An unreadable text gives
        // null, just like an empty one.
        var fecha = DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dt)
            ? dt
            : (DateTime?)null;
        // es-MX gives Spanish month abbreviations, e.g. "05 mar. 2024".
        return fecha?.ToString("dd MMM yyyy", new CultureInfo("es-MX"));
    }

    /// <summary>
    /// Every derived property must be listed here; one left out goes stale after loading or a
    /// balance change.
    /// </summary>
    public void NotificarCambioCliente()
    {
        OnPropertyChanged(nameof(Cliente));
        OnPropertyChanged(nameof(AvatarBrush));
        OnPropertyChanged(nameof(Iniciales));
        OnPropertyChanged(nameof(TieneTelefono));
        OnPropertyChanged(nameof(TieneCorreo));
        OnPropertyChanged(nameof(TieneDireccion));
        OnPropertyChanged(nameof(TieneTelefonoAlterno));
        OnPropertyChanged(nameof(TieneNotas));
        OnPropertyChanged(nameof(TieneCumpleanos));
        OnPropertyChanged(nameof(EsTipoEspecial));
        OnPropertyChanged(nameof(TieneDeuda));
        OnPropertyChanged(nameof(TieneSaldoFavor));
        OnPropertyChanged(nameof(Liquidado));
        OnPropertyChanged(nameof(TipoClienteLabel));
        OnPropertyChanged(nameof(CanalPreferidoLabel));
        OnPropertyChanged(nameof(FechaCumpleanosFormateada));
        OnPropertyChanged(nameof(MiembroDesdeFormateado));
    }

    /// <summary>
    /// Carga los dispositivos del cliente (historial + estado actual).
    /// </summary>
    public async Task CargarAsync(Cliente cliente)
    {
        Cliente = cliente;
        NotificarCambioCliente();

        // Any failure to read the config leaves _config as it was, and the points are shown as off
        // or with the previous config. It never stops the device history from loading.
        try { _config = await _empresaRepo.ObtenerConfigAsync(); } catch { /* sin configuración, los puntos se muestran apagados */ }
        NotificarPuntos();

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // A client with no Id queries with 0.
            var id = cliente.Id.GetValueOrDefault();

            var historial = await _dispositivoRepo.ListarPorClienteAsync(id);

            Dispositivos.Clear();
            foreach (var d in historial) Dispositivos.Add(d);

            // The advance total includes devices in every state, not just delivered ones.
            TotalAnticipo = historial.Sum(d => d.Anticipo);

            double totalCobrado = 0;
            // Only delivered orders count as charged: repair cost plus price × quantity of each
            // part. Example: 300 repair + 2 parts at 150 = 600.
            foreach (var d in historial.Where(d => d.Estado == "ENTREGADO"))
            {
                totalCobrado += d.CostoReparacion;
                // One query per delivered device, so loading time grows with the number of
                // delivered orders.
                var piezas = await _piezaOrdenRepo.ListarAsync(d.Id.GetValueOrDefault());
                totalCobrado += piezas.Sum(p => p.PrecioVenta * p.Cantidad);
            }
            TotalCobrado = totalCobrado;
        }
        catch (Exception ex)
        {
            // Shows the raw exception message, unlike the other commands, which go through
            // Errores.Amigable.
            ErrorMessage = "No se pudo cargar el historial de dispositivos: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Llamar()
    {
        // Keeps digits only, so "+52 (55) 1234-5678" becomes "525512345678". If nothing is left,
        // nothing is opened.
        var digitos = new string(Cliente.Telefono.Where(char.IsDigit).ToArray());
        if (digitos.Length == 0) return;
        AbrirUrl($"tel:{digitos}");
    }

    // Quita cualquier carácter no dígito del teléfono (incluido el "+" y el
    // guion) y abre wa.me/{digitos}, el formato que reconoce WhatsApp.
    [RelayCommand]
    private void AbrirWhatsApp()
    {
        var digitos = new string(Cliente.Telefono.Where(char.IsDigit).ToArray());
        if (digitos.Length == 0) return;
        AbrirUrl($"https://wa.me/{digitos}");
    }

    private static void AbrirUrl(string url)
    {
        // The shell opens the tel: or https: URI with whatever app is registered for it; if none
        // is, the error is swallowed and nothing happens.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* sin handler configurado */ }
    }

    [RelayCommand]
    private void VerContrasenas() => VerContrasenasSolicitado?.Invoke(this, Cliente);

    [RelayCommand]
    private void Volver() => VolverSolicitado?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task CobrarAsync()
    {
        var pago = Services.Dialogos.PedirCobro(Cliente.Nombre, Cliente.DeudaActual);
        // A null result from the dialog means it was cancelled.
        if (pago is not var (monto, metodoPago)) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Global debt goes down first, then the per-device debts, then the cash movement.
            // These steps are not in one transaction, so a failure at any step leaves the earlier
            // ones in place.
            await _clienteRepo.ReducirDeudaAsync(Cliente, monto);

            // El cobro reduce también la parte de cada entregado que todavía
            // se debe, más vieja primero, para que el saldo pendiente por
            // equipo baje junto con la deuda global.
            await AplicarPagoDeudaEntregaAsync(monto);

            // A SALE with no concept; the cash register sees the charge only if this call is
            // reached.
            await _cajaRepo.InsertarMovimientoAsync(
                "SALE",
                metodoPago,
                monto,
                Cliente.Id,
                nota: null,
                "default");

            NotificarCambioCliente();
            MensajeOk = "Se registró el cobro de " + Converters.MonedaMxConverter.Formatear(monto) + ".";
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo registrar el cobro: " + Services.Errores.Amigable(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reduce la DeudaEntrega de los equipos entregados del cliente por el
    /// monto que se le acaba de cobrar. Va del más antiguo al más reciente
    /// (FIFO): la primera entrega pendiente recibe primero el pago. Un
    /// cobro puede cubrir más de una entrega entera o solo una parte de
    /// la siguiente.
    /// </summary>
    private async Task AplicarPagoDeudaEntregaAsync(double monto)
    {
        if (Cliente.Id is not long idCliente) return;

        // Only delivered devices with more than half a cent owed take part; smaller leftovers
        // count as paid so rounding noise never absorbs a payment.
        var entregados = (await _dispositivoRepo.ListarPorClienteAsync(idCliente))
            .Where(d => d.Estado == "ENTREGADO" && d.DeudaEntrega > 0.005)
            .OrderBy(d => d.FechaEntrega ?? d.FechaUltimaActualizacion, StringComparer.Ordinal)
            .ToList();

        double restante = monto;
        foreach (var d in entregados)
        {
            // Stops once less than half a cent is left, so a float remainder such as 0.0000001
            // doesn't trigger another write.
            if (restante <= 0.005) break;
            // Example: paying 500 against debts of 300 and 400 leaves the first at 0 and the
            // second at 200. Any surplus beyond all debts is not applied to any device.
            var aplicado = Math.Min(restante, d.DeudaEntrega);
            // Rounds to cents so repeated subtraction doesn't leave values like 99.99999999 that
            // would stay above the threshold.
            d.DeudaEntrega = Math.Round(d.DeudaEntrega - aplicado, 2);
            restante -= aplicado;
            // Each device is saved as soon as its share is applied; if a save fails partway, the
            // devices before it are already updated while the cash movement is never inserted.
            await _dispositivoRepo.ActualizarAsync(d);
        }
    }

    [RelayCommand]
    private async Task RegistrarAnticipoAsync()
    {
        var anticipo = Services.Dialogos.PedirAnticipo(Cliente.Nombre);
        if (anticipo is not var (monto, metodoPago, concepto)) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The advance adds to the balance in favour before the cash movement is inserted. If
            // the second call fails, the balance is already raised with no movement.
            await _clienteRepo.AgregarAbonoAsync(Cliente, monto);
            await _cajaRepo.InsertarMovimientoAsync(
                "ANTICIPO",
                metodoPago,
                monto,
                Cliente.Id,
                nota: concepto ?? "Anticipo",
                "default");

            NotificarCambioCliente();
            MensajeOk = "Se registró el anticipo de " + Converters.MonedaMxConverter.Formatear(monto) + ".";
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo registrar el anticipo: " + Services.Errores.Amigable(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Corrige a mano el saldo a favor del cliente.
    /// </summary>
    [RelayCommand]
    private async Task CorregirSaldoFavorAsync()
    {
        if (!Services.Sesion.Exigir("EDITAR_CLIENTES")) return;

        var nuevoSaldo = Services.Dialogos.PedirCorreccionSaldo(Cliente.SaldoAbonado);
        if (nuevoSaldo is not double valor) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Overwrites the balance in favour with the entered value. No cash movement is
            // recorded for the difference.
            await _clienteRepo.CorregirSaldoAbonadoAsync(Cliente, valor);
            NotificarCambioCliente();
            MensajeOk = "Saldo a favor corregido.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo corregir el saldo: " + Services.Errores.Amigable(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}

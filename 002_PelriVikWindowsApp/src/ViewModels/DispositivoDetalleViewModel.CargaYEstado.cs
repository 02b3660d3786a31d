using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class DispositivoDetalleViewModel : ObservableObject
{
    public async Task CargarAsync(long dispositivoId)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var d = await _dispositivos.ObtenerPorIdAsync(dispositivoId)
                    ?? throw new InvalidOperationException("La orden ya no existe.");
            var c = await _clientes.ObtenerPorIdAsync(d.ClienteId)
                    ?? new Cliente { Nombre = "(cliente eliminado)" };

            Cliente = c;
            Dispositivo = d;
            _config ??= await _empresa.ObtenerConfigAsync();
            OnPropertyChanged(nameof(PuedeFacturar));
            // Vincula la tienda con esta sucursal (se guarda en local).
            if (!string.IsNullOrWhiteSpace(_config?.TiendaStoreUrl))
                ConfiguracionLocal.TiendaStoreUrl = _config.TiendaStoreUrl;

            // The signature is loaded after the others because a legacy migration may save the
            // order, and that save replaces Dispositivo.
            await Task.WhenAll(CargarPiezasAsync(), CargarHistorialAsync(), CargarCredencialAsync(false), CargarFotosAsync());
            await CargarFirmaAsync();
            IniciarAutoRefresco();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo cargar la orden: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CargarPiezasAsync()
    {
        var piezas = await _piezasOrden.ListarAsync(Dispositivo!.Id!.Value);
        Piezas.Clear();
        foreach (var p in piezas) Piezas.Add(p);
        RecalcularCotizacion();
    }

    private async Task CargarHistorialAsync()
    {
        var historial = await _historial.ListarPorDispositivoAsync(Dispositivo!.Id!.Value);
        Historial.Clear();
        foreach (var h in historial)
            Historial.Add(new HistorialItem(
                ParsearFecha(h.Fecha)?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? h.Fecha,
                DocumentosOrden.EtiquetasEstado.GetValueOrDefault(h.EstadoAnterior, h.EstadoAnterior),
                DocumentosOrden.EtiquetasEstado.GetValueOrDefault(h.EstadoNuevo, h.EstadoNuevo),
                h.Observacion));
    }

    private async Task CargarCredencialAsync(bool soloSiCambio = false)
    {
        string tipo, valor;
        try
        {
            var cred = await _credenciales.ObtenerAsync(Dispositivo!.Id!.Value);
            tipo = cred?.Tipo ?? "NINGUNO";
            valor = cred?.Valor ?? string.Empty;
        }
        catch
        {
            if (soloSiCambio) return;
            tipo = "NINGUNO";
            valor = string.Empty;
        }
        // During auto-refresh the credential is only rebuilt when its type or value actually
        // changed. That keeps MostrarCredencial from being reset to hidden while the user is
        // viewing it. A failed read is ignored in this mode instead of clearing the credential.
        if (soloSiCambio && tipo == TipoBloqueo && valor == ValorCredencial) return;

        TipoBloqueo = tipo;
        ValorCredencial = valor;
        MostrarCredencial = false;

        CeldasPatron.Clear();
        if (EsPatron)
        {
            // Each entry in the pattern is the index of a grid cell from 0 to 8, in the order it
            // was drawn. Anything that is not a number becomes -1, so it never matches a cell.
            var orden = ValorCredencial!.Replace("PATRON:", string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(s, out var n) ? n : -1).ToList();
            for (var i = 0; i < 9; i++)
            {
                // A cell's label is its 1-based position in the drawing order. Cells not in the
                // pattern stay blank.
                var secuencia = orden.IndexOf(i);
                CeldasPatron.Add(new CeldaPatron(
                    secuencia >= 0 ? (secuencia + 1).ToString() : string.Empty,
                    secuencia >= 0));
            }
        }

        foreach (var n in new[] { nameof(TieneCredencial), nameof(EsPatron), nameof(TipoBloqueoEtiqueta), nameof(CredencialMostrada) })
            OnPropertyChanged(n);
    }

    /// <summary>Lista las fotos de la orden; las miniaturas se cargan en segundo plano.</summary>
    private async Task CargarFotosAsync()
    {
        var fotos = await _fotos.ListarAsync(Dispositivo!.Id!.Value);
        Fotos.Clear();
        foreach (var foto in fotos)
        {
            var item = new FotoItem(foto);
            Fotos.Add(item); // Aparece al instante; la imagen se llena después
            // Thumbnails are started without waiting, so the list appears at once. Any failure
            // inside them goes unobserved.
            _ = CargarMiniaturaAsync(item);
        }
    }

    private async Task CargarMiniaturaAsync(FotoItem item)
    {
        var ruta = await _fotos.ObtenerArchivoLocalAsync(item.Foto);
        if (ruta is null) return;
        item.RutaLocal = ruta;
        // The PNG conversion runs on a background thread. Building the bitmap happens after the
        // await, back on the calling context.
        var png = await Task.Run(() => ImagenHelper.APng(File.ReadAllBytes(ruta), 360));
        item.Imagen = ImagenHelper.ABitmapImage(png);
    }

    /// <summary>La firma vive en la nube.
    /// Si encuentra la firma vieja guardada en el PC, la sube a la nube y la borra de aquí.</summary>
    private async Task CargarFirmaAsync()
    {
        byte[]? png = null;
        if (FotoDispositivoRepository.EsFirmaRemota(Dispositivo!.FirmaUri))
        {
            png = await _fotos.ObtenerFirmaAsync(Dispositivo.FirmaUri);
        }
        else if (RutaFirmaLegada is { } legada && File.Exists(legada) && !FirmaLegadaObsoleta(legada))
        {
            // Migración: formato antiguo, guardado en el PC
            png = await File.ReadAllBytesAsync(legada);
            try
            {
                // The order is saved with the new cloud URI before the local file is deleted. If
                // the upload or the save fails, the file stays and the migration is tried on the
                // next load.
                Dispositivo.FirmaUri = await _fotos.SubirFirmaAsync(png);
                await GuardarDispositivoAsync(Dispositivo);
                File.Delete(legada);
            }
            catch { /* si falla, queda como local hasta el próximo intento */ }
        }
        else if (RutaFirmaLegada is { } d && File.Exists(d))
        {
            // Firma local obsoleta: limpiar el archivo viejo del PC
            try { File.Delete(d); } catch { }
        }
        FirmaPng = png;
        FirmaImagen = png is null ? null : ImagenHelper.ABitmapImage(png);
    }

    /// <summary>¿La firma en el PC es de una versión anterior de la orden? (no migrar, cargar la nube)</summary>
    private bool FirmaLegadaObsoleta(string ruta)
    {
        var motor = ParsearFecha(Dispositivo!.UpdatedAt ?? Dispositivo.FechaUltimaActualizacion);
        // The local signature is treated as obsolete when the order was updated more than one
        // minute after the file was last written. The minute absorbs the time between saving the
        // file and saving the order.
        return motor is { } m && m > File.GetLastWriteTimeUtc(ruta).AddMinutes(1);
    }

    private void IniciarAutoRefresco()
    {
        // Only one timer is created per view model, so reloading the order does not stack up
        // ticks.
        if (_refresco is not null) return;
        _refresco = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _refresco.Tick += async (_, _) => await RefrescarRemotoAsync();
        _refresco.Start();
    }

    private bool HayDialogoAbierto =>
        MostrandoEntrega || MostrandoSinReparacion || MostrandoDevolverAnticipo || MostrandoFirma
        || MostrandoConfirmacion || MostrandoCotizacion || MostrandoAgregarPieza || MostrandoQr;

    private void DetenerAutoRefresco()
    {
        _refresco?.Stop();
        _refresco = null;
    }

    /// <summary>
    /// Revisa la nube y repinta solo si cambió la orden, el historial, las fotos,
    /// la firma o la credencial — así puedo dejar el equipo abierto mientras sucede el
    /// proceso de reparación.
    /// </summary>
    private async Task RefrescarRemotoAsync()
    {
        // Refresh is skipped while another refresh is running, while a command is busy, or while
        // any dialog is open. This way a remote reload never replaces the order underneath a
        // half-filled form.
        if (_refrescando || IsBusy || Dispositivo?.Id is not { } id || HayDialogoAbierto) return;
        _refrescando = true;
        try
        {
            var remoto = await _dispositivos.ObtenerPorIdAsync(id);
            if (remoto is null) return;

            var firmaAntes = Dispositivo!.FirmaUri ?? string.Empty;

            // The order, its parts and its history reload only when UpdatedAt differs. The photos
            // and the credential are compared on every tick because changing them may not touch
            // the order itself.
            if (remoto.UpdatedAt != Dispositivo.UpdatedAt)
            {
                Dispositivo = remoto;
                await Task.WhenAll(CargarPiezasAsync(), CargarHistorialAsync());
            }

            if ((remoto.FirmaUri ?? string.Empty) != firmaAntes)
                await CargarFirmaAsync();

            // Both ID lists are sorted before comparing, so a different ordering of the same
            // photos does not trigger a reload.
            var remotas = (await _fotos.ListarAsync(id)).Select(f => f.Id).OrderBy(x => x).ToList();
            var visibles = Fotos.Select(f => f.Foto.Id).OrderBy(x => x).ToList();
            if (!remotas.SequenceEqual(visibles))
                await CargarFotosAsync();

            await CargarCredencialAsync(true);
        }
        catch { /* sin señal: se intenta en el próximo ciclo */ }
        finally { _refrescando = false; }
    }
    private void RecalcularCotizacion()
    {
        FilasCotizacion.Clear();
        var dev = Dispositivo!;
        var sim = Simbolo;
        string M(double v) => sim + v.ToString("0.00", CultureInfo.InvariantCulture);

        var totalPiezasCliente = Piezas.Sum(p => p.PrecioVenta * p.Cantidad);
        var costoPiezas = Piezas.Sum(p => p.CostoUnitario * p.Cantidad);
        // Costo de reparación e impuesto son separados: se calcula el impuesto sobre la suma
        // de mano de obra + piezas al cliente, no sobre cada rubro por aparte.
        var taxRes = TaxCalculator.Calcular(dev.CostoReparacion + totalPiezasCliente, _config?.ImpuestoPorcentaje ?? string.Empty, _config?.PreciosIncluyenImpuesto ?? false);
        var nomImp = string.IsNullOrWhiteSpace(_config?.ImpuestoNombre) ? "Impuesto" : _config!.ImpuestoNombre;
        // Lo abonado: en entregados es el anticipo guardado en la orden;
        // en activos es el saldo a favor vigente del cliente.
        var anticipo = EsEntregado ? dev.Anticipo : Cliente!.SaldoAbonado;
        // The pending balance is floored at 0, so a credit larger than the total never shows as a
        // negative amount owed.
        var saldo = Math.Max(0, taxRes.Total - anticipo);
        var mgPiezas = totalPiezasCliente - costoPiezas;
        // The repair cost is counted entirely as profit. Only the parts have a cost subtracted.
        var mgReal = dev.CostoReparacion + mgPiezas;
        FilasCotizacion.Add(new("Costo de reparación", M(dev.CostoReparacion), "#1F2937", Negrita: false, Separador: false));
        if (totalPiezasCliente > 0) FilasCotizacion.Add(new("Piezas al cliente", M(totalPiezasCliente), "#1F2937", Negrita: false, Separador: false));
        if (TaxCalculator.Activo(_config?.ImpuestoPorcentaje ?? string.Empty) && taxRes.Impuesto > 0)
        {
            FilasCotizacion.Add(new("Subtotal", M(taxRes.Subtotal), "#1F2937", Negrita: false, Separador: true));
            FilasCotizacion.Add(new(nomImp, M(taxRes.Impuesto), "#6B7280", Negrita: false, Separador: false));
        }
        FilasCotizacion.Add(new("Total al cliente", M(taxRes.Total), "#1F2937", Negrita: true, Separador: true));
        if (anticipo > 0) FilasCotizacion.Add(new("Anticipo / saldo a favor", "-" + M(anticipo), "#16A34A", Negrita: false, Separador: false));
        FilasCotizacion.Add(new("Saldo pendiente", M(saldo), "#1F2937", Negrita: true, Separador: true));
        if (costoPiezas > 0) FilasCotizacion.Add(new("Costo de piezas", M(costoPiezas), "#DC2626", Negrita: false, Separador: true));
        if (dev.CostoReparacion > 0) FilasCotizacion.Add(new("Ganancia mano de obra", M(dev.CostoReparacion), "#2563EB", Negrita: false, Separador: false));
        if (totalPiezasCliente > 0) FilasCotizacion.Add(new("Ganancia piezas", M(mgPiezas), mgPiezas >= 0 ? "#16A34A" : "#DC2626", Negrita: false, Separador: false));
        FilasCotizacion.Add(new("Ganancia estimada", M(mgReal), mgReal >= 0 ? "#16A34A" : "#DC2626", Negrita: true, Separador: true));
        // Siempre se calcula; pintarlo o no depende de la vista.
        SaldoPendienteEntrega = Math.Max(0, dev.CostoReparacion + totalPiezasCliente - Cliente!.SaldoAbonado);
        OnPropertyChanged(nameof(Simbolo));
    }

    /// <summary>Tipo + color + IMEI + estado + accesorios.</summary>
    private IReadOnlyList<FilaDato> ConstruirDatosEquipo()
    {
        var d = Dispositivo!;
        var filas = new List<FilaDato> { new("Tipo", d.Tipo) };
        if (!string.IsNullOrWhiteSpace(d.Color)) filas.Add(new("Color", d.Color));
        if (!string.IsNullOrWhiteSpace(d.ImeiSerie)) filas.Add(new("IMEI / Serie", d.ImeiSerie));
        if (!string.IsNullOrWhiteSpace(d.EstadoFisicoInicial)) filas.Add(new("Estado físico", d.EstadoFisicoInicial));
        if (!string.IsNullOrWhiteSpace(d.ListaAccesorios)) filas.Add(new("Accesorios", d.ListaAccesorios.Replace(";", ", ")));
        return filas;
    }

    /// <summary>Falla, técnico, fechas, tiempo, garantía, desbloqueo y notas de la orden.</summary>
    private IReadOnlyList<FilaDato> ConstruirDatosOrden()
    {
        var d = Dispositivo!;
        var filas = new List<FilaDato>();
        void Fila(string etiqueta, string? v) { if (!string.IsNullOrWhiteSpace(v)) filas.Add(new(etiqueta, v)); }
        Fila("Falla", d.FallaReportada);
        Fila("Técnico", d.TecnicoAsignado);
        Fila("Fecha prometida", ParsearFecha(d.FechaPrometida)?.ToString("dd/MM/yyyy"));
        if (d.TiempoEstimadoHoras > 0) Fila("Tiempo estimado", $"{d.TiempoEstimadoHoras} h");
        Fila("Tipo de garantía", d.GarantiaTipo);
        if (d.DiasGarantia > 0) Fila("Días de garantía", d.DiasGarantia.ToString());
        Fila("Desbloqueo de red", d.DesbloqueoRed);
        Fila(d.Estado == "SIN_REPARACION" ? "Motivo sin reparación" : "Observaciones", d.Observaciones);
        Fila("Notas internas", d.NotasInternas);
        Fila("Cotización aprox.", d.CotizacionAproximada);
        Fila("Fecha est. entrega", ParsearFecha(d.FechaEstimadaEntrega)?.ToString("dd/MM/yyyy"));
        return filas;
    }

    /// <summary>Parsea una fecha ISO que debe tratarse como UTC, aunque venga sin sufijo Z.
    /// Devuelve nulo si está vacía o no es una fecha válida.</summary>
    private static DateTime? ParsearFecha(string? iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
            ? dt
            : null;

    /// <summary>Parsea un importe con punto o coma decimal. Nulo/inválido → 0.</summary>
    private static double ParsearDouble(string? valor) =>
        double.TryParse((valor ?? string.Empty).Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private async Task EjecutarAsync(Func<Task> accion, string error)
    {
        // Only one action runs at a time. A second command while busy is ignored silently, not
        // queued.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try { await accion(); }
        catch (Exception ex) { ErrorMessage = error + ": " + Errores.Amigable(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Guarda la orden. Si el resultado es el mismo objeto, solo se avisa del cambio;
    /// si no, se sustituye Dispositivo por el resultado.
    /// </summary>
    private async Task GuardarDispositivoAsync(Dispositivo d)
    {
        var guardado = await _dispositivos.ActualizarAsync(d);
        // Depending on whether the repository returns the same instance, the setter may not raise
        // change notifications, so the change is announced and the change handler is called by
        // hand.
        if (ReferenceEquals(Dispositivo, guardado))
        {
            OnPropertyChanged(nameof(Dispositivo));
            OnDispositivoChanged(guardado);
        }
        else Dispositivo = guardado;
        DispositivoCambiado?.Invoke(this, guardado);
    }

    // ---- Acciones de la orden ----------------------------------------------

    [RelayCommand]
    private async Task CambiarEstadoAsync(string? nuevo)
    {
        // Choosing SIN_REPARACION or ENTREGADO only opens its dialog. The status itself is changed
        // later, when that dialog is confirmed.
        if (nuevo is null || nuevo == Dispositivo!.Estado) return;
        if (nuevo == "SIN_REPARACION")
        {
            MotivoSinReparacion = string.Empty;
            MostrandoSinReparacion = true;
            return;
        }

        if (nuevo == "ENTREGADO")
        {
            // Antes de abrir el panel de cobro se consulta el saldo vigente del cliente.
            await EjecutarAsync(async () =>
            {
                var fresco = await _clientes.ObtenerPorIdAsync(Dispositivo!.ClienteId);
                // If the client can no longer be found, the copy already loaded is kept so the
                // payment panel still has a balance to show.
                Cliente = fresco ?? Cliente;
                MontoEfectivo = string.Empty;
                MontoDigital = string.Empty;
                await PrepararPuntosEntregaAsync();
                RecalcularCobro();
                MostrandoEntrega = true;
            }, "No se pudo preparar la entrega");
            return;
        }

        await EjecutarAsync(() => AplicarCambioEstadoAsync(nuevo), "No se pudo cambiar el estado");
    }

    private async Task AplicarCambioEstadoAsync(string nuevo)
    {
        var d = Dispositivo!;
        var id = d.Id!.Value;
        await _historial.RegistrarAsync(id, d.Estado, nuevo, string.Empty);

        // Undoing a delivery reverses what the ENTREGADO branch below did: the cash income, the
        // points earned, the points redeemed, the deposit taken from the client's credit and the
        // debt added. Each reversal reads the values stored on the order, so those fields are
        // zeroed afterwards to keep a second undo from applying them twice.
        if (d.Estado == "ENTREGADO")
        {
            // Deshacer la entrega: se revierte el ingreso en caja y se quita el abono.
            if (await _caja.HayIngresoPorDispositivoAsync(id))
                await _caja.RevertirIngresoDispositivoAsync(id);

            // Deshacer los puntos que se dieron al entregar (si había), para no darlos dos veces.
            if (!d.EsGarantia) await QuitarPuntosReparacionAsync(d);

            // Devolver el canje al cliente (la reparación ya no se entregó).
            if (d.DescuentoPuntos > 0)
            {
                try { await _clientes.AjustarPuntosAsync(d.ClienteId, d.PuntosCanjeados, "REVERSION", "Orden " + d.NumeroOrden, "Canje devuelto"); } catch { /* sin red */ }
                // Redeemed points had lowered the repair cost, so the discount is added back
                // before it is cleared. For example, a cost of 80 with a discount of 20 returns to
                // 100.
                d.CostoReparacion += d.DescuentoPuntos;
                d.DescuentoPuntos = 0;
                d.PuntosCanjeados = 0;
            }

            var c = await _clientes.ObtenerPorIdAsync(d.ClienteId);
            if (c is not null && (d.Anticipo > 0 || d.DeudaEntrega > 0))
            {
                // The stored deposit goes back to the client's credit, and only the debt this
                // delivery created is subtracted. Debt is floored at 0, so older debt that was
                // paid since then does not turn negative.
                if (d.Anticipo > 0) c.SaldoAbonado += d.Anticipo; // devolver el abono guardado
                if (d.DeudaEntrega > 0) c.DeudaActual = Math.Max(0, c.DeudaActual - d.DeudaEntrega); // quitar la deuda nueva
                Cliente = await _clientes.ActualizarAsync(c);
            }
            d.Anticipo = 0;
            d.DeudaEntrega = 0;
            d.FechaEntrega = null;
        }
        else if (nuevo == "ENTREGADO")
        {
            d.FechaEntrega = DateTime.UtcNow.ToString("o");
            if (!d.EsGarantia)
            {
                // Cierra la cuenta de la reparación: lo abonado cubre reparación + piezas;
                // el saldo a favor baja solo por lo que se usó y lo que falta queda como deuda.
                var fresco = await _clientes.ObtenerPorIdAsync(d.ClienteId) ?? Cliente;
                var total = d.CostoReparacion + Piezas.Sum(p => p.PrecioVenta * p.Cantidad);
                var totalCliente = TotalCliente(total);
                // The deposit used is the client's credit capped at the total and never below 0.
                // For example, a total of 150 with a credit of 200 uses 150 and leaves no debt; a
                // credit of 50 uses 50 and adds 100 of debt.
                var anticipo = Math.Max(0, Math.Min(fresco!.SaldoAbonado, totalCliente));
                var deuda = Math.Max(0, totalCliente - anticipo);
                d.Anticipo = anticipo;
                d.DeudaEntrega = deuda;
                d.EfectivoEntregado = 0;
                d.CambioEntregado = 0;
                if (anticipo > 0 || deuda > 0)
                {
                    if (anticipo > 0) fresco.SaldoAbonado = Math.Max(0, fresco.SaldoAbonado - anticipo);
                    if (deuda > 0) fresco.DeudaActual += deuda;
                    Cliente = await _clientes.ActualizarAsync(fresco);
                }
                // Points are figured from the total before tax, so the undo path
                // can recompute the same amount from the order and its parts.
                await DarPuntosReparacionAsync(d, total);
            }
        }

        // The status is set and saved only after every balance adjustment. The history entry above
        // is written first, so it keeps the old and new states even if a later step throws.
        d.Estado = nuevo;
        await GuardarDispositivoAsync(d);
        await CargarHistorialAsync();
    }

    /// <summary>Da los puntos por una reparación entregada (si el programa lo tiene prendido y el
    /// importe alcanza el mínimo). Es best-effort: si falla (p. ej. sin red), no afecta el cambio de estado.</summary>
    private async Task DarPuntosReparacionAsync(Dispositivo d, double total)
    {
        try
        {
            _config ??= await _empresa.ObtenerConfigAsync();
            var puntos = Puntos.PorReparacion(_config, total);
            if (puntos <= 0) return;
            var actualizado = await _clientes.AjustarPuntosAsync(d.ClienteId, puntos, "REPARACION", "Orden " + d.NumeroOrden, string.Empty);
            if (actualizado is not null) Cliente = actualizado;
        }
        catch { /* no afecta la entrega */ }
    }

    /// <summary>Devuelve (quita) los puntos que se dieron al entregar la orden — al revertir la entrega.</summary>
    private async Task QuitarPuntosReparacionAsync(Dispositivo d)
    {
        try
        {
            _config ??= await _empresa.ObtenerConfigAsync();
            // The points to remove are recalculated from the current cost and parts, not from a
            // stored amount. They only match the points given if the cost, the parts and the
            // configuration are unchanged since delivery.
            var total = d.CostoReparacion + Piezas.Sum(p => p.PrecioVenta * p.Cantidad);
            var puntos = Puntos.PorReparacion(_config, total);
            if (puntos > 0)
                await _clientes.AjustarPuntosAsync(d.ClienteId, -puntos, "REVERSION", "Orden " + d.NumeroOrden, "Entrega deshecha");
        }
        catch { /* no afecta */ }
    }

    /// <summary>Confirma "Sin reparación". Si el cliente tenía anticipo guardado,
    /// se le pregunta si se le devuelve o se queda como crédito. Si no había
    /// anticipo, se cierra como si dijera que no se devuelve.</summary>
    [RelayCommand]
    private async Task ConfirmarSinReparacionAsync()
    {
        if (string.IsNullOrWhiteSpace(MotivoSinReparacion)) return;
        MostrandoSinReparacion = false;
        Cliente? fresco;
        try
        {
            fresco = await _clientes.ObtenerPorIdAsync(Dispositivo!.ClienteId) ?? Cliente;
        }
        catch { fresco = Cliente; }
        // The 0.009 threshold treats leftover floating-point amounts below one cent as having no
        // deposit.
        if (fresco!.SaldoAbonado > 0.009)
        {
            AnticipoDisponible = fresco.SaldoAbonado;
            DevolverSi = DevolverNo = false;
            DevolverEnEfectivo = true;
            // Whole amounts are shown without decimals. For example, 50 shows as "50" and 50.5
            // shows as "50.50".
            MontoDevolucion = AnticipoDisponible.ToString(AnticipoDisponible % 1 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
            MostrandoDevolverAnticipo = true;
            return;
        }
        await AplicarSinReparacionAsync(0, "CASH");
    }

    /// <summary>Devolución por medio digital (lo contrario de efectivo).</summary>
    public bool DevolverEnDigital
    {
        get => !DevolverEnEfectivo;
        set => DevolverEnEfectivo = !value;
    }
    public string TextoAnticipoDisponible => Simbolo + AnticipoDisponible.ToString("0.00", CultureInfo.InvariantCulture);
    public string TextoAnticipoDe => "Anticipo de " + Cliente!.Nombre;

    /// <summary>
    /// A 0.001 tolerance lets a typed amount equal to the full deposit pass despite rounding in the
    /// double.
    /// </summary>
    private bool MontoDevolucionValido => ParsearDouble(MontoDevolucion) is var m && m > 0 && m <= AnticipoDisponible + 0.001;
    public string AyudaMontoDevolucion => MontoDevolucionValido
        ? (DevolverEnEfectivo ? "Se descontará de la caja de efectivo" : "Se descontará de la caja digital")
        : "Debe ser mayor a 0 y máximo " + TextoAnticipoDisponible;
    public bool MontoDevolucionInvalido => !MontoDevolucionValido;

    public bool PuedeConfirmarDevolucion => DevolverNo || (DevolverSi && MontoDevolucionValido);

    public string TextoBotonDevolucion => DevolverSi
        ? "Devolver " + Simbolo + ParsearDouble(MontoDevolucion).ToString("0.##", CultureInfo.InvariantCulture)
        : DevolverNo ? "Continuar sin devolver" : "Elige una opción";

    private void RefrescarDevolucion()
    {
        OnPropertyChanged(nameof(AyudaMontoDevolucion));
        OnPropertyChanged(nameof(MontoDevolucionInvalido));
        OnPropertyChanged(nameof(PuedeConfirmarDevolucion));
        OnPropertyChanged(nameof(TextoBotonDevolucion));
    }

    [RelayCommand]
    private void CancelarDevolucionAnticipo() => MostrandoDevolverAnticipo = false;

    [RelayCommand]
    private async Task ConfirmarDevolucionAnticipoAsync()
    {
        if (!PuedeConfirmarDevolucion) return;
        MostrandoDevolverAnticipo = false;
        // The amount is capped at the available deposit again, because the validity check allowed
        // the small tolerance above it.
        var monto = DevolverSi ? Math.Min(ParsearDouble(MontoDevolucion), AnticipoDisponible) : 0;
        await AplicarSinReparacionAsync(monto, DevolverEnEfectivo ? "CASH" : "TRANSFER");
    }
}

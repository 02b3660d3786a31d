/*
 * Action handlers for an order's detail screen: marking it unrepairable with an optional refund,
 * charging and delivering with points, advance and debt, parts, photos, signature, tracking link,
 * invoicing and printing. Most handlers wrap their work in EjecutarAsync with an error text,
 * change the shared Dispositivo, save it with GuardarDispositivoAsync, then update the client,
 * cash movements and history. Delivery needs a set order: PrepararPuntosEntregaAsync sets
 * _descuentoPuntosMax, RecalcularCobro turns it into _descuentoPuntosEntrega, and
 * CobrarYEntregarAsync uses that value. Confirmar holds one pending action, which
 * AceptarConfirmacion runs and CancelarConfirmacion drops.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using System.Globalization;
using System.IO;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

public sealed partial class DispositivoDetalleViewModel : ObservableObject
{
    /// <summary>
    /// Marks the order unrepairable, saves it, then refunds part of the client's advance and logs
    /// the refund as a cash withdrawal from the chosen box.
    /// </summary>
    private Task AplicarSinReparacionAsync(double devolucion, string metodo) =>
        EjecutarAsync(async () =>
        {
            var d = Dispositivo;
            var motivo = MotivoSinReparacion.Trim();

            // The history entry is written while d.Estado still holds the old state, so it records
            // the transition; moving it below the next line would log SIN_REPARACION to
            // SIN_REPARACION.
            await _historial.RegistrarAsync(d.Id!.Value, d.Estado, "SIN_REPARACION");
            d.Estado = "SIN_REPARACION";
            d.Observaciones = motivo;
            await GuardarDispositivoAsync(d);

            var cliente = await _clientes.ObtenerPorIdAsync(d.ClienteId);
            if (cliente is not null)
            {
                // The refund cannot exceed the client's advance or go below zero: with devolucion
                // 300 and SaldoAbonado 200 the refund is 200; with -5 it is 0.
                var monto = Math.Clamp(devolucion, 0, cliente.SaldoAbonado);
                var nota = $"[Sin reparación OT {d.NumeroOrden}] {motivo}";
                // A blank note field gets the new note alone; otherwise it is appended on a new
                // line.
                cliente.Notas = string.IsNullOrWhiteSpace(cliente.Notas) ? nota : $"{cliente.Notas}\n{nota}";

                if (monto > 0)
                {
                    cliente.Notas +=
                        $"\n[Anticipo devuelto OT {d.NumeroOrden}] " +
                        $"{monto.ToString("0.00", CultureInfo.InvariantCulture)}" +
                        (metodo == "CASH" ? " (efectivo)" : " (digital)");
                    // Max keeps the advance from going negative.
                    cliente.SaldoAbonado = Math.Max(0, cliente.SaldoAbonado - monto);
                }

                // The stored result replaces Cliente, so bindings show the updated notes and
                // balance.
                Cliente = await _clientes.ActualizarAsync(cliente);

                // A withdrawal is written only for a positive refund; metodo names the box, and
                // any value other than "CASH" is described to the user as digital.
                if (monto > 0)
                {
                    // Egreso contable: la devolución sale de la caja correspondiente.
                    await _caja.InsertarMovimientoAsync(
                        "WITHDRAWAL", metodo, monto,
                        d.ClienteId, $"Devolución de anticipo — OT {d.NumeroOrden}");

                    Mensaje = $"Anticipo devuelto: {Simbolo}" +
                              monto.ToString("0.00", CultureInfo.InvariantCulture) +
                              (metodo == "CASH"
                                  ? " de la caja de efectivo."
                                  : " de la caja digital.");
                }
            }

            // Reloads history so the new SIN_REPARACION entry appears.
            await CargarHistorialAsync();
        }, "No se pudo marcar sin reparación");
    /// <summary>
    /// Works out how much the client's points may discount at delivery. Flags are reset first, so
    /// ineligibility or an error leaves the option hidden. Config is read once and cached in
    /// _config. Example: points worth 150 with labour 100 give a maximum of 100. Warranty orders
    /// and a disabled program or zero point value keep it at 0, and any exception is swallowed with
    /// the same result.
    /// </summary>
    private async Task PrepararPuntosEntregaAsync()
    {
        UsarPuntosEntrega = false;
        _descuentoPuntosMax = 0;
        try
        {
            _config ??= await _empresa.ObtenerConfigAsync();
            if (_config is { PuntosActivo: true, PuntosValor: > 0 } && !Dispositivo.EsGarantia)
            {
                var vigentes = Puntos.Vigentes(Cliente);
                var dinero = Puntos.Dinero(_config, vigentes);
                // Los puntos cubren hasta la mano de obra.
                _descuentoPuntosMax = Math.Max(0, Math.Min(dinero, Dispositivo.CostoReparacion));
                TextoPuntosEntrega = $"{vigentes:N0} puntos = {Simbolo}" +
                    dinero.ToString("0.00", CultureInfo.InvariantCulture) +
                    " (cubren hasta la mano de obra)";
            }
        }
        catch { }
        // The points section is shown only when some discount is possible.
        PuntosEntregaVisibles = _descuentoPuntosMax > 0;
    }
    /// <summary>
    /// Computed property with no backing field; RecalcularCobro raises its change notification
    /// itself.
    /// </summary>
    public string TextoSaldoAFavor => Cliente.SaldoAbonado > 0
        ? "Anticipo / saldo a favor: " +
          Simbolo + Cliente.SaldoAbonado.ToString("0.00", CultureInfo.InvariantCulture)
        : string.Empty;

    /// <summary>
    /// Rebuilds the delivery charge texts from labour, parts, points, advance and the amounts typed
    /// in; call it again whenever any of these change.
    /// </summary>
    private void RecalcularCobro()
    {
        var total = Dispositivo.CostoReparacion + Piezas.Sum(p => p.PrecioVenta * p.Cantidad);
        // The discount applies only when the user ticks it, and never exceeds the order total.
        _descuentoPuntosEntrega = UsarPuntosEntrega ? Math.Min(_descuentoPuntosMax, total) : 0;
        // Pending balance is total minus the points discount, with tax as configured, minus the
        // client's advance, never negative. Example without tax: total 500, points 50, advance 100 gives 350.
        SaldoPendienteEntrega = Math.Max(0, TotalCliente(total - _descuentoPuntosEntrega) - Cliente.SaldoAbonado);

        var simbolo = Simbolo;
        var recibido = ParsearDouble(MontoEfectivo);
        var digital = ParsearDouble(MontoDigital);

        TextoCobro = "Total a cobrar: " +
                     simbolo + SaldoPendienteEntrega.ToString("0.00", CultureInfo.InvariantCulture);

        TextoCambio = string.Empty;
        // Change or shortfall is shown only once some cash is entered; digital-only entries show
        // nothing, and an exact match leaves the text empty. Example: pending 350, cash 200,
        // digital 200 gives change 50.
        if (recibido > 0)
        {
            var delta = recibido + digital - SaldoPendienteEntrega;
            if (delta > 0)
                TextoCambio = "Cambio: " + simbolo + delta.ToString("0.00", CultureInfo.InvariantCulture);
            else if (delta < 0)
                TextoCambio = "Faltan: " + simbolo + (-delta).ToString("0.00", CultureInfo.InvariantCulture);
        }

        // The button shows the sum entered, or the pending balance if nothing was entered, rounded
        // to whole units.
        var total_a_cobrar = recibido + digital;
        TextoBotonCobrar = "Cobrar " + simbolo +
            (total_a_cobrar > 0 ? total_a_cobrar : SaldoPendienteEntrega).ToString("0", CultureInfo.InvariantCulture);
        // TextoSaldoAFavor depends on Cliente, so it is refreshed here by hand.
        OnPropertyChanged(nameof(TextoSaldoAFavor));
    }

    /// <summary>
    /// Records delivery with payment. The typed amounts are parsed before the work starts, and the
    /// advance is saved in saldoAbonado before any client update so later steps use the value from
    /// before delivery.
    /// </summary>
    [RelayCommand]
    private async Task CobrarYEntregarAsync()
    {
        MostrandoEntrega = false;
        var efectivo = ParsearDouble(MontoEfectivo);
        var digital = ParsearDouble(MontoDigital);
        await EjecutarAsync(async () =>
        {
            var d = Dispositivo;
            var id = d.Id!.Value;
            var saldoAbonado = Cliente.SaldoAbonado;
            await _historial.RegistrarAsync(id, d.Estado, "ENTREGADO");

            // Puntos canjeados: descuento + puntos usados + total real.
            var puntosDescuento = d.EsGarantia ? 0 : Math.Min(_descuentoPuntosEntrega, d.CostoReparacion);
            // Points used are the discount divided by the point value: a discount of 50 at 0.5 per
            // point uses 100 points.
            var puntosUsados = puntosDescuento > 0 && _config?.PuntosValor > 0
                ? puntosDescuento / _config.PuntosValor : 0;
            // Labour cost is stored net of the discount, so every later total and the saved order
            // already include it.
            if (puntosUsados > 0)
            {
                d.CostoReparacion -= puntosDescuento;
                d.DescuentoPuntos = puntosDescuento;
                d.PuntosCanjeados = puntosUsados;
            }

            // Example, if TotalCliente adds nothing: net labour 250 plus parts 200 gives 450;
            // advance 100 leaves 350 pending; digital 100 and cash 300 apply 100 and 250, so no
            // debt and 50 in change.
            var totalCompleto = d.CostoReparacion + Piezas.Sum(p => p.PrecioVenta * p.Cantidad);
            var totalCliente = TotalCliente(totalCompleto);
            var saldoConsumido = Math.Min(saldoAbonado, totalCliente);
            var saldoPendiente = totalCliente - saldoConsumido;
            var netDigital = Math.Min(digital, saldoPendiente);
            var netEfectivo = Math.Min(efectivo, Math.Max(0, saldoPendiente - netDigital));
            // If nothing was typed, the order counts as paid in full, so no debt arises.
            var recibidoTotal = (efectivo > 0 || digital > 0) ? netEfectivo + netDigital : saldoPendiente;
            // Debt is any pending balance not covered: pending 350 with only 200 cash gives debt
            // 150.
            var deudaGenerada = Math.Max(0, saldoPendiente - recibidoTotal);

            d.Estado = "ENTREGADO";
            d.Anticipo = saldoConsumido;
            d.DeudaEntrega = deudaGenerada;
            // Delivery time is stored as a UTC ISO 8601 round-trip string.
            d.FechaEntrega = DateTime.UtcNow.ToString("o");
            d.EfectivoEntregado = efectivo > 0 ? efectivo : 0;
            // Change is the cash handed over beyond the part applied to the order.
            d.CambioEntregado = efectivo > 0 ? Math.Max(0, efectivo - netEfectivo) : 0;
            await GuardarDispositivoAsync(d);

            // Cobro registrado en la caja correspondiente (efectivo y/o digital).
            // Garantía no cobra.
            if (!d.EsGarantia)
            {
                // Each payment type goes to its own box; digital payments are logged as TRANSFER.
                if (netEfectivo > 0)
                    await _caja.InsertarMovimientoAsync("SALE", "CASH",
                        netEfectivo, id);
                if (netDigital > 0)
                    await _caja.InsertarMovimientoAsync("SALE", "TRANSFER",
                        netDigital, id);
                // Matches the paid-in-full rule above: with no amounts typed, the whole pending
                // balance is logged as a cash sale.
                if (netEfectivo <= 0 && netDigital <= 0 && saldoPendiente > 0)
                    await _caja.InsertarMovimientoAsync("SALE", "CASH",
                        saldoPendiente, id);

                // El cliente pagó la orden completa: el anticipo se aplica y,
                // si se cobró menos, lo faltante queda registrado como deuda.
                if (saldoConsumido > 0 || deudaGenerada > 0)
                {
                    // The client is re-read from the store, falling back to the in-memory copy if
                    // none is found.
                    var cliente = await _clientes.ObtenerPorIdAsync(d.ClienteId) ?? Cliente;
                    if (saldoConsumido > 0)
                        cliente.SaldoAbonado = Math.Max(0, saldoAbonado - saldoConsumido);
                    if (deudaGenerada > 0)
                        cliente.DeudaActual += deudaGenerada;
                    Cliente = await _clientes.ActualizarAsync(cliente);
                }

                // Points are deducted in their own try block; a failure is ignored and the
                // delivery stays recorded.
                if (puntosUsados > 0)
                {
                    try
                    {
                        var actualizado = await _clientes.AjustarPuntosAsync(d.ClienteId, -puntosUsados,
                            "CANJE_REPARACION", $"Orden {d.NumeroOrden}");
                        if (actualizado is not null) Cliente = actualizado;
                    }
                    catch { }
                }

                // New points are awarded on the full total after the points discount.
                await DarPuntosReparacionAsync(d, totalCompleto);
            }

            await CargarHistorialAsync();
            RecalcularCotizacion();
        }, "No se pudo registrar la entrega");
    }

    [RelayCommand]
    private async Task SoloEntregarAsync()
    {
        MostrandoEntrega = false;
        // Delivers without charging: no cash movements, advance or debt changes.
        await EjecutarAsync(() => AplicarCambioEstadoAsync("ENTREGADO"), "No se pudo entregar");
    }

    [RelayCommand]
    private void CancelarEntrega() => MostrandoEntrega = false;

    [RelayCommand]
    private void CancelarSinReparacion() => MostrandoSinReparacion = false;

    [RelayCommand]
    private async Task GuardarFechaEntregaAsync()
    {
        // Only a delivered order with a chosen date can have its delivery date changed.
        if (FechaEntregaReal is not { } fecha || !EsEntregado) return;
        await EjecutarAsync(async () =>
        {
            var d = Dispositivo;
            // The date is pinned to local noon before conversion, so the UTC date part stays on
            // the chosen day whenever the UTC offset is under 12 hours.
            d.FechaEntrega = DateTime.SpecifyKind(fecha.Date.AddHours(12), DateTimeKind.Local)
                .ToUniversalTime().ToString("o");
            await GuardarDispositivoAsync(d);
            Mensaje = "Fecha de entrega actualizada.";
        }, "No se pudo actualizar la fecha de entrega");
    }

    [RelayCommand]
    private void EditarOrden()
    {
        // The permission check runs first; the edit event fires only if the order is editable.
        if (!Sesion.Exigir("EDITAR_ORDENES")) return;
        if (PuedeEditar) EditarSolicitado?.Invoke(this, Dispositivo);
    }

    [RelayCommand]
    private void AlternarCredencial() => MostrarCredencial = !MostrarCredencial;

    [RelayCommand]
    private void EnviarWhatsApp()
    {
        if (string.IsNullOrWhiteSpace(Cliente.Telefono)) { ErrorMessage = "El cliente no tiene teléfono registrado."; return; }
        var d = Dispositivo;
        var refacciones = Piezas.Sum(p => p.PrecioVenta * p.Cantidad);
        // Delivered orders use the advance applied at delivery; open orders use the client's
        // current balance.
        var pagado = EsEntregado ? d.Anticipo : Cliente.SaldoAbonado;
        var total = TotalCliente(d.CostoReparacion + refacciones);
        var saldo = Math.Max(0, total - pagado);
        var texto = $"Hola {Cliente.Nombre}, tu equipo {d.Marca} {d.Modelo} (orden {d.NumeroOrden}) está en estado {EstadoEtiqueta}. " +
                    $"Saldo: {Simbolo}{saldo.ToString("0.00", CultureInfo.InvariantCulture)}.";
        Compartir.WhatsApp(Cliente.Telefono, texto);
    }

    /// <summary>
    /// Only one action can be pending; a second call replaces the first.
    /// </summary>
    private void Confirmar(string titulo, string texto, Action accion)
    {
        TituloConfirmacion = titulo;
        TextoConfirmacion = texto;
        _accionConfirmada = accion;
        MostrandoConfirmacion = true;
    }

    [RelayCommand]
    private void AceptarConfirmacion()
    {
        MostrandoConfirmacion = false;
        // The slot is cleared before the action runs, so an action that calls Confirmar again
        // keeps its new pending action.
        var accion = _accionConfirmada;
        _accionConfirmada = null;
        accion?.Invoke();
    }

    [RelayCommand]
    private void CancelarConfirmacion()
    {
        MostrandoConfirmacion = false;
        _accionConfirmada = null;
    }

    [RelayCommand]
    private void EliminarOrden()
    {
        // The permission check happens before the dialog, so unauthorised users never see it.
        if (!Sesion.Exigir("ELIMINAR_ORDENES")) return;
        Confirmar(
            "Eliminar orden",
            $"¿Eliminar la orden {Dispositivo.NumeroOrden}? Esta acción no se puede deshacer.",
            () => EjecutarAsync(async () =>
            {
                // After deletion, the events let the list drop the order and the view close.
                var d = Dispositivo;
                await _dispositivos.EliminarAsync(d);
                DispositivoEliminado?.Invoke(this, d);
                CerrarSolicitado?.Invoke(this, EventArgs.Empty);
            }, "No se pudo eliminar la orden"));
    }

    [RelayCommand]
    private void AbrirGarantia() => Confirmar(
        "Abrir garantía",
        $"Se creará una orden de garantía para {Dispositivo.Marca} {Dispositivo.Modelo} vinculada a la orden {Dispositivo.NumeroOrden}.",
        () => EjecutarAsync(async () =>
        {
            // Creates a linked warranty order: it copies the device data and tracking code, starts
            // at RECIBIDO with zero labour and advance, and points back to the original.
            var original = Dispositivo;
            var nuevo = new Dispositivo
            {
                ClienteId = original.ClienteId,
                Tipo = original.Tipo,
                Marca = original.Marca,
                Modelo = original.Modelo,
                ImeiSerie = original.ImeiSerie,
                FallaReportada = original.FallaReportada,
                Estado = "RECIBIDO",
                CostoReparacion = 0,
                CostoMateriales = original.CostoMateriales,
                Anticipo = 0,
                Color = original.Color,
                EstadoFisicoInicial = original.EstadoFisicoInicial,
                TecnicoAsignado = original.TecnicoAsignado,
                FechaPrometida = original.FechaPrometida,
                GarantiaTipo = original.GarantiaTipo,
                TiempoEstimadoHoras = original.TiempoEstimadoHoras,
                DesbloqueoRed = original.DesbloqueoRed,
                EsGarantia = true,
                OtOrigenId = original.Id,
                OtOrigenNumero = original.NumeroOrden,
                ListaAccesorios = original.ListaAccesorios,
                NotasInternas = original.NotasInternas,
                CotizacionAproximada = original.CotizacionAproximada,
                FechaEstimadaEntrega = original.FechaEstimadaEntrega,
                DiasGarantia = original.DiasGarantia,
                CodigoSeguimiento = original.CodigoSeguimiento
            };
            // The new order is created first because copying parts and credentials needs its Id.
            var creada = await _dispositivos.CrearAsync(nuevo);
            await _piezasOrden.CopiarAOrdenAsync(Piezas, creada.Id!.Value);
            if (TieneCredencial)
                await _credenciales.GuardarAsync(creada.Id!.Value, TipoBloqueo, ValorCredencial);
            DispositivoCambiado?.Invoke(this, creada);
            // The screen then loads the new warranty order instead of the original.
            await CargarAsync(creada.Id!.Value);
            Mensaje = $"Orden de garantía {creada.NumeroOrden} creada.";
        }, "No se pudo abrir la garantía"));

    // -------- Piezas / refacciones --------

    [RelayCommand]
    private async Task AbrirAgregarPiezaAsync()
    {
        // Does nothing for orders that cannot be edited.
        if (!PuedeEditar) return;
        await EjecutarAsync(async () =>
        {
            // The inventory is fetched again on each open, and the form is reset to one unit from
            // inventory.
            var inventario = await _piezas.ListarAsync();
            PiezasInventario.Clear();
            foreach (var p in inventario) PiezasInventario.Add(p);

            PiezaSeleccionada = null;
            CantidadPieza = "1";
            NombrePiezaComprada = string.Empty;
            CostoPiezaComprada = "0";
            PrecioPiezaComprada = "0";
            AgregarPiezaAlInventario = false;
            PiezaDelInventario = true;
            MostrandoAgregarPieza = true;
        }, "No se pudo cargar el inventario");
    }

    [RelayCommand]
    private void CancelarAgregarPieza() => MostrandoAgregarPieza = false;

    [RelayCommand]
    private async Task ConfirmarAgregarPiezaAsync()
    {
        // Quantity is cut down to a whole number ("2.7" gives 2); zero or less aborts silently
        // with the dialog still open.
        var cantidad = (int)ParsearDouble(CantidadPieza);
        if (cantidad <= 0) return;

        if (PiezaDelInventario)
        {
            if (PiezaSeleccionada is null) return;
            // Stock is checked only for inventory parts; a purchased part needs just a name.
            if (PiezaSeleccionada.StockActual < cantidad)
            {
                ErrorMessage = $"Stock insuficiente: solo hay {PiezaSeleccionada.StockActual} de {PiezaSeleccionada.Nombre}.";
                return;
            }
        }
        else if (string.IsNullOrWhiteSpace(NombrePiezaComprada))
            return;

        // The dialog closes only after validation passes, so invalid input leaves it open for
        // correction.
        MostrandoAgregarPieza = false;

        await EjecutarAsync(async () =>
        {
            var id = Dispositivo.Id!.Value;
            // A purchased part carries its own cost and price and can also be added to inventory
            // when the flag is set.
            if (PiezaDelInventario)
                await _piezasOrden.AgregarDelInventarioAsync(id, PiezaSeleccionada!, cantidad, Dispositivo.NumeroOrden);
            else
                await _piezasOrden.AgregarCompradaAsync(id, NombrePiezaComprada.Trim(), cantidad,
                    ParsearDouble(CostoPiezaComprada), ParsearDouble(PrecioPiezaComprada), AgregarPiezaAlInventario);
            await CargarPiezasAsync();
            // Tells listeners the order changed so its totals and lists refresh.
            DispositivoCambiado?.Invoke(this, Dispositivo);
        }, "No se pudo agregar la pieza");
    }

    /// <summary>
    /// Each file is compressed to WebP off the UI thread, uploaded in turn and added to Fotos; an
    /// exception on one file ends the loop, so later files are not uploaded.
    /// </summary>
    public async Task AgregarFotosAsync(IEnumerable<string> archivos)
    {
        await EjecutarAsync(async () =>
        {
            foreach (var archivo in archivos)
            {
                var rutaUri = await _fotos.SubirAsync(Dispositivo.Id!.Value,
                    await Task.Run(() => ImagenHelper.ComprimirWebp(archivo)));
                var item = new FotoItem(rutaUri);
                Fotos.Add(item);
                // The thumbnail load is not awaited and fills in later.
                CargarMiniaturaAsync(item);
            }
        }, "No se pudo subir la foto");
    }

    [RelayCommand]
    private void AbrirFoto(FotoItem item)
    {
        // Photos with no local copy cannot be opened.
        if (item?.RutaLocal is null) return;
        // Si es .webp, se ofrece la versión PNG para que cualquier visor la abra.
        var datos = ImagenHelper.APng(File.ReadAllBytes(item.RutaLocal));
        // Nothing opens if conversion returns null.
        if (datos is null) return;
        // The temp name comes from the local file name, so reopening a photo overwrites the same
        // file.
        var temp = Path.Combine(Path.GetTempPath(), "pelrivik_" + Path.GetFileNameWithoutExtension(item.RutaLocal) + ".png");
        File.WriteAllBytes(temp, datos);
        Compartir.Abrir(temp);
    }

    [RelayCommand]
    private void EliminarFoto(FotoItem item)
    {
        if (item is null) return;
        Confirmar("Eliminar foto", "¿Eliminar esta foto de la orden?",
            () => EjecutarAsync(async () =>
            {
                // The stored photo is deleted first; it leaves the list only after that succeeds.
                await _fotos.EliminarAsync(item.Foto);
                Fotos.Remove(item);
            }, "No se pudo eliminar la foto"));
    }

    // -------- Firma de recepción --------

    [RelayCommand]
    private void CapturarFirma() => MostrandoFirma = true;

    [RelayCommand]
    private void CancelarFirma() => MostrandoFirma = false;

    /// <summary>
    /// Called by the view with the drawn PNG. The pad closes first; local state changes only after
    /// the upload and order save succeed.
    /// </summary>
    public async void GuardarFirma(byte[] png)
    {
        MostrandoFirma = false;
        await EjecutarAsync(async () =>
        {
            var rutaUri = await _fotos.SubirFirmaAsync(png);
            await CambiarFirmaAsync(rutaUri);
            FirmaPng = png;
            FirmaImagen = ImagenHelper.ABitmapImage(png);
            Mensaje = "Firma guardada.";
        }, "No se pudo guardar la firma");
    }

    [RelayCommand]
    private async Task BorrarFirmaAsync()
    {
        await EjecutarAsync(async () =>
        {
            await CambiarFirmaAsync(null);
            FirmaPng = null;
            FirmaImagen = null;
        }, "No se pudo borrar la firma");
    }

    /// <summary>
    /// Saves the new signature reference before deleting the old file, so a failed save never loses
    /// the current signature; null clears it.
    /// </summary>
    private async Task CambiarFirmaAsync(string? nueva)
    {
        var d = Dispositivo;
        var anterior = d.FirmaUri;
        d.FirmaUri = nueva;
        await GuardarDispositivoAsync(d);

        // The old file is removed only when it exists and differs from the new one.
        if (anterior != nueva && anterior is not null)
            await _fotos.EliminarFirmaAsync(anterior);

        var legada = RutaFirmaLegada; // firma antigua en disco local
        // Any signature kept on local disk is also removed.
        if (legada is not null && File.Exists(legada)) File.Delete(legada);
    }

    // -------- Código de seguimiento --------

    private string? EnlaceActual() => TieneCodigoSeguimiento
        ? CodigoSeguimientoGenerator.Enlace(ConfiguracionLocal.TiendaStoreUrl,
              _config?.SyncId, Dispositivo.CodigoSeguimiento, _config?.TiendaActiva == true)
        : null;

    [RelayCommand]
    private void VerCodigoSeguimiento()
    {
        // Requires permission and an existing code; the edit field starts with the stored store
        // URL.
        if (!Sesion.Exigir("COMPARTIR_CODIGO_SEGUIMIENTO")) return;
        if (!TieneCodigoSeguimiento) return;
        StoreUrlEdicion = ConfiguracionLocal.TiendaStoreUrl;
        ActualizarEnlace();
        MostrandoCodigo = true;
    }

    /// <summary>
    /// Rebuilds the tracking link from the store URL, sync id, code and store flag; with no link
    /// the QR image is cleared.
    /// </summary>
    private void ActualizarEnlace()
    {
        EnlaceSeguimiento = EnlaceActual();
        QrSeguimiento = EnlaceSeguimiento is null
            ? null
            : ImagenHelper.ABitmapImage(ImagenHelper.QrPng(EnlaceSeguimiento));
    }

    [RelayCommand]
    private async Task GuardarStoreUrl()
    {
        // Whitespace and trailing slashes are removed: "  tienda/  " becomes "tienda".
        var url = StoreUrlEdicion.Trim().TrimEnd('/');
        ConfiguracionLocal.TiendaStoreUrl = url;     // copia local de respaldo
        if (_config is not null) _config.TiendaStoreUrl = url;   // campo del modelo
        // The link is refreshed before the cloud save, so the dialog shows the new URL even if the
        // upload fails.
        ActualizarEnlace();
        try
        {
            await _empresa.GuardarTiendaStoreUrlAsync(url);      // nube
        }
        catch
        {
            Mensaje = "La URL se guardó en esta computadora, pero no se pudo subir a la nube.";
        }
    }

    public bool PuedeFacturar => DatosFactura.Disponible(_config);

    [RelayCommand]
    private async Task FacturarOrdenAsync()
    {
        var d = Dispositivo;
        // Config is loaded on first use if not yet cached.
        _config ??= await _empresa.ObtenerConfigAsync();
        var equipo = Titulo;
        // Example: equipo "Moto G", order 15 gives " de Moto G (orden 15)"; an empty title drops
        // the " de" part.
        var nota = (equipo.Length > 0 ? $" de {equipo}" : "") + $" (orden {d.NumeroOrden})";

        var mano = Math.Max(0, d.CostoReparacion);
        // Parts with zero price or quantity are left off the invoice.
        var piezas = Piezas.Where(p => p.PrecioVenta > 0 && p.Cantidad > 0).ToList();

        var texto = new List<DatosFactura.Concepto>();
        // An itemised invoice is the default when config or the flag is missing.
        if (_config?.TicketCotizacionDesglosada ?? true)
        {
            // The labour line appears only for a positive cost.
            if (mano > 0)
                texto.Add(new DatosFactura.Concepto("Servicio de reparación" + nota, 1, mano, true));
            texto.AddRange(piezas.Select(p =>
                new DatosFactura.Concepto(p.Nombre, p.Cantidad, p.PrecioVenta, false)));
        }
        else
        {
            // Non-itemised mode sums labour and parts into a single line.
            var total = mano + piezas.Sum(p => p.PrecioVenta * p.Cantidad);
            texto.Add(new DatosFactura.Concepto(
                "Servicio de reparación" + (piezas.Count > 0 ? " con refacciones" : "") + nota, 1, total, true));
        }

        // Uses the delivery date if set, otherwise now; the client is passed only if it has an Id.
        await DatosFactura.AbrirAsync("Orden " + d.NumeroOrden, FechaEntregaReal ?? DateTime.Now, texto, 0,
            Cliente.Id is null ? null : Cliente, _config,
            SaldoPendienteEntrega > 0);
    }

    [RelayCommand]
    private void CopiarCodigo()
    {
        if (!Sesion.Exigir("COMPARTIR_CODIGO_SEGUIMIENTO")) return;
        // Copies the full link if there is one, else the bare code, else an empty string.
        Compartir.CopiarTexto(EnlaceSeguimiento ?? Dispositivo.CodigoSeguimiento ?? "");
        Mensaje = "Copiado al portapapeles.";
    }

    [RelayCommand]
    private void CodigoPorWhatsApp()
    {
        if (!Sesion.Exigir("COMPARTIR_CODIGO_SEGUIMIENTO")) return;
        var d = Dispositivo;
        // Brand and model are joined, skipping blank parts.
        var equipo = string.Join(" ", new[] { d.Marca, d.Modelo }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The greeting leaves out the name when it is blank; the link is added only if one was
        // built.
        var texto = $"Hola{(string.IsNullOrWhiteSpace(Cliente.Nombre) ? "" : " " + Cliente.Nombre)}, " +
                    $"puedes seguir el estado de tu {equipo} con el código {d.CodigoSeguimiento}.";
        if (EnlaceSeguimiento is not null) texto += $" Consúltalo aquí: {EnlaceSeguimiento}";
        Compartir.WhatsApp(Cliente.Telefono, texto);
    }

    [RelayCommand]
    private void CerrarCodigo() => MostrandoCodigo = false;

    // -------- Documentos e impresión del ticket --------

    private void MostrarDocumento(string ruta, string titulo)
    {
        // Stores the document shown in the viewer and whether ImpresionTicket can print it.
        RutaDocumento = ruta;
        TituloDocumento = titulo;
        DocumentoImprimible = ImpresionTicket.Disponible(ruta);
        MostrandoDocumento = true;
    }

    [RelayCommand]
    private void ImprimirDocumento()
    {
        if (RutaDocumento is null) return;
        try
        {
            // A success message appears only when Imprimir returns true; exceptions become an
            // error message.
            if (ImpresionTicket.Imprimir(RutaDocumento, TituloDocumento))
                Mensaje = "Enviado a la impresora.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo imprimir: " + Errores.Amigable(ex);
        }
    }
}

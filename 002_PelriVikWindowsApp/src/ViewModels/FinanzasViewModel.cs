/*
 * Backs the finance screen: it loads a period's summary, the previous period's summary, chart
 * points, the real balance, the list of cash cuts and the active cash session, and exposes them as
 * observable properties and collections. Changing the period, or either date while in Rango mode,
 * starts CargarAsync. Each successful save, delete, withdrawal or cut also ends by calling it, so
 * the view is refreshed from the repositories. Overlapping loads share the _cargaVersion counter,
 * so only the newest one writes its results. The dialog forms for manual income, expenses,
 * withdrawals and the cash cut keep their own fields, which are reset each time their dialog
 * opens.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>ViewModel de Finanzas. Carga toda la información en paralelo y calcula los márgenes.</summary>
public sealed partial class FinanzasViewModel : ObservableObject
{
    private readonly FinanzasRepository _finanzas;
    private readonly CajaRepository _caja;
    private readonly GastoRepository _gastos;
    private readonly IngresoManualRepository _ingresos;
    private readonly CorteCajaRepository _cortes;
    /// <summary>
    /// Incremented at the start of each CargarAsync. A load or cash refresh whose captured value no
    /// longer matches this counter has been overtaken by a newer load and discards its results.
    /// </summary>
    private int _cargaVersion;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Starting at Mes means the first load uses a preset window, whose start comes from
    /// FinanzasRepository.CalcularInicio and which has no explicit end.
    /// </summary>
    [ObservableProperty] private PeriodoFinanzas _periodo = PeriodoFinanzas.Mes;
    [ObservableProperty] private string _tabActiva = "Resumen";
    /// <summary>
    /// The default range is the last seven days counting today; opening on the 10th gives the 4th
    /// through the 10th.
    /// </summary>
    [ObservableProperty] private DateTime? _rangoDesde = DateTime.Today.AddDays(-6);
    [ObservableProperty] private DateTime? _rangoHasta  = DateTime.Today;

    /// <summary>True sólo cuando el dropdown de periodo está en "Rango" — habilita los date pickers en la vista.</summary>
    public bool EsRango => Periodo == PeriodoFinanzas.Rango;

    /// <summary>
    /// Raises EsRango because it is computed from Periodo, then starts a reload without awaiting
    /// it; CargarAsync reports its own failures through ErrorMessage.
    /// </summary>
    partial void OnPeriodoChanged(PeriodoFinanzas value)
    {
        OnPropertyChanged(nameof(EsRango));
        _ = CargarAsync();
    }

    /// <summary>
    /// Date edits only reload while Rango is selected. Under a preset the dates are kept and take
    /// effect once Rango is chosen, and that choice reloads through OnPeriodoChanged.
    /// </summary>
    partial void OnRangoDesdeChanged(DateTime? value)
    {
        if (EsRango) _ = CargarAsync();
    }

    partial void OnRangoHastaChanged(DateTime? value)
    {
        if (EsRango) _ = CargarAsync();
    }

    /// <summary>Calcula la ventana [inicio, finExclusivo?) según el periodo seleccionado y las fechas del rango si está activo.</summary>
    private (DateTime inicio, DateTime? finExclusivo) VentanaActual()
    {
        // The explicit window is used only when Rango is active and both dates are set. If either
        // picker is empty, the method falls back to CalcularInicio with the current Periodo.
        if (EsRango && RangoDesde is { } d && RangoHasta is { } h)
        {
            // Dates entered in reverse order are swapped. Desde on the 10th and Hasta on the 3rd
            // give a window from the 3rd up to, but excluding, midnight of the 11th; adding one
            // day makes the last chosen day fully included.
            var ini = d.Date <= h.Date ? d.Date : h.Date;
            var fin = d.Date <= h.Date ? h.Date : d.Date;
            // El picker entrega DateTime en Kind.Local (medianoche local); se convierte a UTC
            // antes de pasarlo al repositorio.
            return (DateTime.SpecifyKind(ini, DateTimeKind.Local).ToUniversalTime(),
                    DateTime.SpecifyKind(fin.AddDays(1), DateTimeKind.Local).ToUniversalTime());
        }
        // A null end marks a preset window. CargarAsync tests for that null to choose the preset
        // variants of the previous-period and chart queries.
        var inicio = FinanzasRepository.CalcularInicio(Periodo);
        return (inicio, null);
    }
    /// <summary>
    /// Replaced whole on each load. The Pct properties read both this and ResumenAnterior, so they
    /// are re-announced through NotificarPorcentajes only after both are set.
    /// </summary>
    [ObservableProperty] private ResumenFinanzas _resumen = new();
    [ObservableProperty] private ResumenFinanzas _resumenAnterior = new();
    /// <summary>
    /// Loaded through ObtenerSaldoRealAsync, which takes no window argument, so it does not follow
    /// the selected period.
    /// </summary>
    [ObservableProperty] private double _saldoReal;
    [ObservableProperty] private CashSession? _sessionActiva;
    [ObservableProperty] private double _saldoEfectivoCaja;
    [ObservableProperty] private double _saldoDigitalCaja;

    public ObservableCollection<ReparacionResumen> Reparaciones { get; } = new();
    public ObservableCollection<VentaConItems>     VentasTienda { get; } = new();
    public ObservableCollection<IngresoManual>     IngresosManuales { get; } = new();
    public ObservableCollection<Gasto>             Gastos { get; } = new();
    public ObservableCollection<BarDataPunto>      BarData { get; } = new();
    public ObservableCollection<CashMovement>      MovimientosSesion { get; } = new();
    public ObservableCollection<CorteCaja>         Cortes { get; } = new();

    // Series y etiquetas para la gráfica custom de barras
    public IReadOnlyList<double> SerieIngresos => BarData.Select(b => b.Ingresos).ToList();
    /// <summary>
    /// Each read builds a fresh list from BarData. The chart only re-reads these when CargarAsync
    /// raises their names after refilling BarData.
    /// </summary>
    public IReadOnlyList<double> SerieGastos   => BarData.Select(b => b.Gastos).ToList();
    public IReadOnlyList<double> SerieUtilidad => BarData.Select(b => b.Utilidad).ToList();
    public IReadOnlyList<string> EtiquetasSerie => BarData.Select(b => b.Etiqueta).ToList();

    // Porcentaje de cambio vs periodo anterior
    public int PctVentas   => CalcPct(Resumen.TotalVentas, ResumenAnterior.TotalVentas);
    public int PctUtilidad => CalcPct(Resumen.UtilidadNeta, ResumenAnterior.UtilidadNeta);
    public int PctGastos   => CalcPct(Resumen.TotalGastos, ResumenAnterior.TotalGastos);

    /// <summary>
    /// Whole-percent change relative to the magnitude of the previous value, truncated toward zero:
    /// prev 200 and cur 250 give 25; prev -100 and cur -50 give 50; prev 3 and cur 1 give -66. When
    /// the previous value is within 0.01 of zero, the result is 100 if the current value is above
    /// 0.01 and 0 otherwise.
    /// </summary>
    private static int CalcPct(double cur, double prev)
    {
        if (Math.Abs(prev) < 0.01) return cur > 0.01 ? 100 : 0;
        return (int)((cur - prev) / Math.Abs(prev) * 100);
    }

    private void NotificarPorcentajes()
    {
        OnPropertyChanged(nameof(PctVentas));
        OnPropertyChanged(nameof(PctUtilidad));
        OnPropertyChanged(nameof(PctGastos));
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        // The version is taken before any await, so a later call that starts while this one waits
        // can mark these results stale.
        var version = ++_cargaVersion;
        try
        {
            var (inicio, finExclusivoRango) = VentanaActual();

            DateTime anteriorDesde, anteriorHasta;
            // A custom range is compared with the window of equal length just before it. A range
            // from the 3rd to the 10th lasts eight days, so the previous window runs from eight
            // days before the 3rd up to the 3rd. Presets delegate this to CalcularRangoAnterior.
            if (finExclusivoRango is { } finRango)
            {
                var durMs = finRango - inicio;
                anteriorHasta = inicio;
                anteriorDesde = inicio - durMs;
            }
            else
            {
                (anteriorDesde, anteriorHasta) = FinanzasRepository.CalcularRangoAnterior(Periodo);
            }

            // All five requests start before any is awaited, so they run concurrently. WhenAll
            // waits for all of them and faults if any fails, which sends the whole load to the
            // catch.
            var datosTask       = _finanzas.ObtenerDatosPeriodoAsync(inicio, finExclusivoRango);
            var anteriorTask    = _finanzas.ObtenerResumenAsync(anteriorDesde, anteriorHasta);
            var barDataTask     = finExclusivoRango is { } finRangoBar
                                    ? _finanzas.ObtenerBarDataRangoAsync(inicio, finRangoBar)
                                    : _finanzas.ObtenerBarDataAsync(Periodo);
            var saldoRealTask   = _finanzas.ObtenerSaldoRealAsync();
            // Wrapped so that a failure listing cuts gives an empty list instead of failing the
            // whole load.
            var cortesTask      = ListarCortesSinFallarAsync();

            await Task.WhenAll(datosTask, anteriorTask, barDataTask, saldoRealTask, cortesTask);
            // A newer load has started in the meantime, and returning here leaves the view to that
            // load's results.
            if (version != _cargaVersion) return;

            // Result does not block here, because WhenAll has already completed every task.
            var datos = datosTask.Result;
            Resumen         = datos.Resumen;
            ResumenAnterior = anteriorTask.Result;
            SaldoReal       = saldoRealTask.Result;

            // Each collection is cleared and refilled in place rather than replaced, since the
            // properties are get-only and the view stays bound to the same instances.
            Reparaciones.Clear();
            foreach (var r in datos.Reparaciones)     Reparaciones.Add(r);
            VentasTienda.Clear();
            foreach (var v in datos.Ventas)           VentasTienda.Add(v);
            IngresosManuales.Clear();
            foreach (var i in datos.IngresosManuales) IngresosManuales.Add(i);
            Gastos.Clear();
            foreach (var g in datos.Gastos)           Gastos.Add(g);
            BarData.Clear();
            foreach (var b in barDataTask.Result)     BarData.Add(b);

            // Notificar la gráfica custom (redibuja barras)
            OnPropertyChanged(nameof(SerieIngresos));
            OnPropertyChanged(nameof(SerieGastos));
            OnPropertyChanged(nameof(SerieUtilidad));
            OnPropertyChanged(nameof(EtiquetasSerie));

            Cortes.Clear();
            foreach (var c in cortesTask.Result)      Cortes.Add(c);

            // Awaited inside the try, so cash-session errors also surface through ErrorMessage. It
            // checks _cargaVersion itself and stops quietly if another load begins.
            await CargarCajaAsync();
            // Raised last, once Resumen and ResumenAnterior both hold the new values.
            NotificarPorcentajes();
        }
        catch (Exception ex)
        {
            // On failure, the summaries and collections keep what the previous load left, except
            // for anything this run had already replaced before the exception.
            ErrorMessage = "No se pudo cargar Finanzas: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any exception from ListarAsync is swallowed and replaced by an empty list.
    /// </summary>
    private async Task<List<CorteCaja>> ListarCortesSinFallarAsync()
    {
        try { return await _cortes.ListarAsync(); }
        catch { return new List<CorteCaja>(); }
    }

    private async Task CargarCajaAsync()
    {
        // Reads the current version without incrementing it, so the refresh belongs to the load
        // that called it and gives way to any later load.
        var version = _cargaVersion;
        // The two calls run one after the other; the version is checked after them and again after
        // the movements are fetched.
        var sesion = await _caja.ObtenerSesionActivaAsync();
        var efectivo = await _caja.SaldoEfectivoActualAsync();
        if (version != _cargaVersion) return;
        SessionActiva = sesion;
        SaldoEfectivoCaja = efectivo;

        // Cleared after the first version check. With no active session, or one without an Id, the
        // list stays empty and the digital balance is set to zero.
        MovimientosSesion.Clear();
        if (SessionActiva?.Id is long sid)
        {
            var movs = await _caja.ObtenerMovimientosSesionAsync(sid);
            if (version != _cargaVersion) return;
            foreach (var m in movs) MovimientosSesion.Add(m);
            // Counts only non-CASH movements: types in CashMovementTypes.Ingresos add their
            // amount, types in Gastos subtract it, and any other type adds nothing. A 300 CARD
            // income and a 50 TRANSFER expense give 250.
            SaldoDigitalCaja = movs
                .Where(m => m.PaymentMethod != "CASH")
                .Sum(m => CashMovementTypes.Ingresos.Contains(m.Type) ? m.Amount
                        : CashMovementTypes.Gastos.Contains(m.Type)   ? -m.Amount : 0);
        }
        else
        {
            SaldoDigitalCaja = 0;
        }
    }

    [RelayCommand]
    private async Task CambiarPeriodoAsync(PeriodoFinanzas periodo)
    {
        // The generated Periodo setter ignores an equal value, so OnPeriodoChanged would not fire
        // when the same preset is picked again.
        if (Periodo != periodo) Periodo = periodo;
        // Cambiar Periodo dispara CargarAsync vía OnPeriodoChanged; re-seleccionar el mismo preset
        // recarga directamente.
        else await CargarAsync();
    }

    [RelayCommand]
    private void CambiarTab(string tab) => TabActiva = tab;

    // ---- Ingresos manuales ----
    [ObservableProperty] private bool _mostrandoDialogoIngreso;
    [ObservableProperty] private string _formIngresoConcepto = "";
    [ObservableProperty] private string _formIngresoMonto = "";
    [ObservableProperty] private bool _formIngresoEsDigital;
    [ObservableProperty] private bool _formIngresoEsAportacion;
    [ObservableProperty] private string _formIngresoDescripcion = "";

    /// <summary>
    /// Clears every form field first, so the dialog never shows values left from an earlier entry
    /// or a cancelled one.
    /// </summary>
    [RelayCommand]
    private void AbrirDialogoIngreso()
    {
        FormIngresoConcepto = "";
        FormIngresoMonto = "";
        FormIngresoEsDigital = false;
        FormIngresoEsAportacion = false;
        FormIngresoDescripcion = "";
        MostrandoDialogoIngreso = true;
    }

    [RelayCommand]
    private void CerrarDialogoIngreso() => MostrandoDialogoIngreso = false;

    [RelayCommand]
    private async Task GuardarIngresoAsync()
    {
        // A typed comma becomes a dot before parsing. An unparseable, zero or negative amount, or
        // a blank concept, stops the save with a message and leaves the dialog open.
        if (!double.TryParse(FormIngresoMonto.Replace(',', '.'), out var monto) || monto <= 0 || string.IsNullOrWhiteSpace(FormIngresoConcepto))
        {
            ErrorMessage = "Captura un concepto y un monto válido.";
            return;
        }

        IsBusy = true;
        try
        {
            // The digital checkbox only chooses the Tipo text: TRANSFERENCIA when checked,
            // EFECTIVO otherwise.
            var tipo = FormIngresoEsDigital ? "TRANSFERENCIA" : "EFECTIVO";
            // Fecha is the current UTC time as a round-trip ISO 8601 string; the concept and
            // description are trimmed.
            await _ingresos.CrearAsync(new IngresoManual
            {
                Concepto = FormIngresoConcepto.Trim(),
                Monto = monto,
                Tipo = tipo,
                Descripcion = FormIngresoDescripcion.Trim(),
                Fecha = DateTime.UtcNow.ToString("o"),
                EsAportacion = FormIngresoEsAportacion,
            });

            // The dialog closes only after CrearAsync succeeds; on an error it stays open with the
            // typed values.
            MostrandoDialogoIngreso = false;
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo guardar el ingreso: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarIngresoAsync(IngresoManual? ingreso)
    {
        // A null item from the view does nothing. After a delete, the whole page is reloaded so
        // totals and lists drop the entry.
        if (ingreso == null) return;
        try
        {
            await _ingresos.EliminarAsync(ingreso);
            await CargarAsync();
        }
        catch (Exception ex) { ErrorMessage = "No se pudo eliminar: " + ex.Message; }
    }

    // ---- Gastos ----
    [ObservableProperty] private bool _mostrandoDialogoGasto;
    [ObservableProperty] private string _formGastoConcepto = "";
    [ObservableProperty] private string _formGastoMonto = "";
    /// <summary>
    /// CASH and OTRO are the defaults restored each time the dialog opens.
    /// </summary>
    [ObservableProperty] private string _formGastoCategoria = "OTRO";
    [ObservableProperty] private string _formGastoMetodoPago = "CASH";
    [ObservableProperty] private string _formGastoDescripcion = "";

    // Como Opcion (propiedades), porque el ComboBox no enlaza los campos de una tupla.
    public static IReadOnlyList<Opcion> CategoriasGastoDisponibles { get; } =
        [.. CategoriasGasto.Todas.Select(c => new Opcion(c.Valor, c.Etiqueta))];

    [RelayCommand]
    private void AbrirDialogoGasto()
    {
        FormGastoConcepto = "";
        FormGastoMonto = "";
        FormGastoCategoria = "OTRO";
        FormGastoMetodoPago = "CASH";
        FormGastoDescripcion = "";
        MostrandoDialogoGasto = true;
    }

    [RelayCommand]
    private void CerrarDialogoGasto() => MostrandoDialogoGasto = false;

    [RelayCommand]
    private async Task GuardarGastoAsync()
    {
        // Same checks as for income: the comma becomes a dot, the amount must be positive and the
        // concept must not be blank.
        if (!double.TryParse(FormGastoMonto.Replace(',', '.'), out var monto) || monto <= 0 || string.IsNullOrWhiteSpace(FormGastoConcepto))
        {
            ErrorMessage = "Captura un concepto y un monto válido.";
            return;
        }

        IsBusy = true;
        try
        {
            // The payment method is passed to CrearAsync as a separate argument, not set on the
            // Gasto.
            await _gastos.CrearAsync(
                new Gasto
                {
                    Concepto = FormGastoConcepto.Trim(),
                    Monto = monto,
                    Categoria = FormGastoCategoria,
                    Descripcion = FormGastoDescripcion.Trim(),
                    Fecha = DateTime.UtcNow.ToString("o"),
                },
                FormGastoMetodoPago);

            MostrandoDialogoGasto = false;
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "No se pudo guardar el gasto: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EliminarGastoAsync(Gasto? gasto)
    {
        if (gasto == null) return;
        try
        {
            await _gastos.EliminarAsync(gasto);
            await CargarAsync();
        }
        catch (Exception ex) { ErrorMessage = "No se pudo eliminar: " + ex.Message; }
    }

    // ---- Retiro de caja ----
    [ObservableProperty] private bool _mostrandoDialogoRetiro;
    /// <summary>
    /// Both withdrawal dialogs share FormRetiroMonto, FormRetiroNota and FormRetiroEsTraspaso, and
    /// each opener resets them.
    /// </summary>
    [ObservableProperty] private bool _mostrandoDialogoRetiroDigital;
    [ObservableProperty] private string _formRetiroMonto = "";
    [ObservableProperty] private string _formRetiroNota = "";
    /// <summary>
    /// Notifies TextoBotonRetiro, so the confirm button switches between Retirar and Traspasar as
    /// the checkbox changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoBotonRetiro))] private bool _formRetiroEsTraspaso;

    public string TextoBotonRetiro => FormRetiroEsTraspaso ? "Traspasar" : "Retirar";

    [RelayCommand]
    private void AbrirDialogoRetiro()
    {
        FormRetiroMonto = "";
        FormRetiroNota = "";
        FormRetiroEsTraspaso = false;
        MostrandoDialogoRetiro = true;
    }

    [RelayCommand]
    private void CerrarDialogoRetiro() => MostrandoDialogoRetiro = false;

    [RelayCommand]
    private void AbrirDialogoRetiroDigital()
    {
        FormRetiroMonto = "";
        FormRetiroNota = "";
        FormRetiroEsTraspaso = false;
        MostrandoDialogoRetiroDigital = true;
    }

    [RelayCommand]
    private void CerrarDialogoRetiroDigital() => MostrandoDialogoRetiroDigital = false;

    [RelayCommand]
    private async Task ConfirmarRetiroAsync()
    {
        // An unparseable or non-positive amount returns without setting ErrorMessage and keeps the
        // dialog open.
        if (!double.TryParse(FormRetiroMonto.Replace(',', '.'), out var monto) || monto <= 0) return;
        IsBusy = true;
        try
        {
            // From the cash dialog, a transfer moves the amount from CASH to TRANSFER. Otherwise a
            // WITHDRAWAL is recorded against CASH.
            if (FormRetiroEsTraspaso)
                await _caja.TraspasoEntreCajasAsync(monto, "CASH", "TRANSFER", NotaOrNull());
            else
                await _caja.InsertarMovimientoAsync("WITHDRAWAL", "CASH", monto, nota: NotaOrNull());
            MostrandoDialogoRetiro = false;
            await CargarAsync();
        }
        catch (Exception ex) { ErrorMessage = (FormRetiroEsTraspaso ? "No se pudo registrar el traspaso: " : "No se pudo registrar el retiro: ") + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ConfirmarRetiroDigitalAsync()
    {
        if (!double.TryParse(FormRetiroMonto.Replace(',', '.'), out var monto) || monto <= 0) return;
        IsBusy = true;
        try
        {
            // Mirrors the cash dialog: a transfer goes from TRANSFER to CASH, and a plain
            // withdrawal is recorded with the CARD method.
            if (FormRetiroEsTraspaso)
                await _caja.TraspasoEntreCajasAsync(monto, "TRANSFER", "CASH", NotaOrNull());
            else
                await _caja.InsertarMovimientoAsync("WITHDRAWAL", "CARD", monto, nota: NotaOrNull());
            MostrandoDialogoRetiroDigital = false;
            await CargarAsync();
        }
        catch (Exception ex) { ErrorMessage = (FormRetiroEsTraspaso ? "No se pudo registrar el traspaso: " : "No se pudo registrar el retiro: ") + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Blank notes are sent as null; other notes are trimmed.
    /// </summary>
    private string? NotaOrNull() => string.IsNullOrWhiteSpace(FormRetiroNota) ? null : FormRetiroNota.Trim();

    // ---- Corte de caja ----
    [ObservableProperty] private bool _mostrandoCorte;
    /// <summary>
    /// EnProceso is set only by IniciarCorteAsync, and ConfirmarCorteAsync does nothing while it is
    /// false. Both confirm and cancel restore a fresh EstadoCierre.
    /// </summary>
    [ObservableProperty] private EstadoCierre _estadoCierre = new();
    [ObservableProperty] private string _corteObservaciones = string.Empty;

    // 8 denominaciones MXN: 500/200/100/50/20/10/5/1.
    public ObservableCollection<DenominacionConteo> Denominaciones { get; } =
        new(new[] { 500, 200, 100, 50, 20, 10, 5, 1 }.Select(v => new DenominacionConteo(v)));

    /// <summary>
    /// Field initializers run before this body, so Denominaciones already holds its eight items.
    /// Each item gets a handler that refreshes TotalContado and DiferenciaCorte when its Subtotal
    /// changes; only the items present here are subscribed.
    /// </summary>
    public FinanzasViewModel(FinanzasRepository finanzas,
                             CajaRepository caja,
                             GastoRepository gastos,
                             IngresoManualRepository ingresos,
                             CorteCajaRepository cortes)
    {
        _finanzas = finanzas;
        _caja = caja;
        _gastos = gastos;
        _ingresos = ingresos;
        _cortes = cortes;

        foreach (var d in Denominaciones)
            d.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DenominacionConteo.Subtotal))
                    NotificarConteoCambiado();
            };
    }

    /// <summary>
    /// The sum of all subtotals. DiferenciaCorte is positive when more cash was counted than
    /// expected and negative when there is a shortfall.
    /// </summary>
    public double TotalContado => Denominaciones.Sum(d => d.Subtotal);
    public double DiferenciaCorte => TotalContado - EstadoCierre.EfectivoEsperado;
    public void NotificarConteoCambiado()
    {
        OnPropertyChanged(nameof(TotalContado));
        OnPropertyChanged(nameof(DiferenciaCorte));
    }

    [RelayCommand]
    private async Task IniciarCorteAsync()
    {
        // When Sesion.Exigir returns false for CORTE_CAJA, the method stops before touching the
        // cash session.
        if (!Sesion.Exigir("CORTE_CAJA")) return;
        IsBusy = true;
        try
        {
            var session = await _caja.ObtenerOCrearSesionActivaAsync();
            // The session Id is read through Value, so a session without an Id throws and the
            // error lands in the catch.
            var totales = await _caja.ObtenerTotalesPorMetodoAsync(session.Id!.Value);

            double ingEf = totales.IngresosEfectivo;
            double gastEf = totales.GastosEfectivo;
            // Expected cash is the opening amount plus cash income minus cash expenses. Opening
            // 500, income 1200 and expenses 200 give 1500; a count of 1480 then shows a
            // DiferenciaCorte of -20.
            double esperado = session.OpeningAmount + ingEf - gastEf;

            EstadoCierre = new EstadoCierre
            {
                EnProceso = true,
                SessionId = session.Id!.Value,
                TotalesCalculados = totales,
                EfectivoEsperado = esperado,
            };

            // Resetear conteo.
            foreach (var d in Denominaciones) d.Cantidad = 0;
            CorteObservaciones = "";
            // Quantities are zeroed before the dialog is shown, so TotalContado starts at 0 and
            // DiferenciaCorte is recomputed against the new expected amount.
            NotificarConteoCambiado();
            MostrandoCorte = true;
        }
        catch (Exception ex) { ErrorMessage = "No se pudo iniciar el corte: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ConfirmarCorteAsync()
    {
        if (!Sesion.Exigir("CORTE_CAJA")) return;
        // Refuses to confirm unless a cut was started by IniciarCorteAsync and not yet finished or
        // cancelled.
        if (!EstadoCierre.EnProceso) return;

        IsBusy = true;
        try
        {
            // The counted total is captured once, so the figure shown at confirmation is the one
            // sent with the close.
            double conteo = TotalContado;
            // Closes the session with the counted cash and opens a new one whose opening amount is
            // zero. This happens before the cut record is saved.
            await _caja.CerrarSesionYAbrirNuevaAsync(
                sessionId: EstadoCierre.SessionId,
                efectivoContado: conteo,
                openingAmountNuevaSesion: 0,
                observaciones: CorteObservaciones.Trim());

            // Persistir el corte.
            var corte = new CorteCaja
            {
                FechaCorte = DateTime.UtcNow.ToString("o"),
                IngresosReparaciones = Resumen.IngresosReparaciones,
                IngresosVentas = Resumen.IngresosTienda,
                IngresosManuales = Resumen.IngresosManuales,
                TotalGastos = Resumen.TotalGastos,
                SaldoFinal = Resumen.UtilidadNeta,
                Notas = CorteObservaciones.Trim(),
            };
            // The record's figures come from the Resumen currently loaded, meaning the period
            // selected on screen, and SaldoFinal is taken from UtilidadNeta.
            await _cortes.CrearAsync(corte);

            // Resetting clears EnProceso, so a second confirm does nothing until a new cut is
            // started.
            EstadoCierre = new EstadoCierre();
            MostrandoCorte = false;
            await CargarAsync();
        }
        catch (Exception ex) { ErrorMessage = "No se pudo confirmar el corte: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void CancelarCorte()
    {
        // Cancelling only discards the pending state. The counted quantities remain until the next
        // IniciarCorteAsync zeroes them.
        EstadoCierre = new EstadoCierre();
        MostrandoCorte = false;
    }
}

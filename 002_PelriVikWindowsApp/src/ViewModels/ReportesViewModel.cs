/*
 * Builds the data for a four-tab report screen (workshop, sales, finance, clients) from one date
 * window, Desde to Hasta. The range commands move that window and then call CargarAsync. A change
 * of Rango to a predefined value also reloads, through OnRangoChanged. Each load reads every
 * repository once and compares the window against an equal-length window just before it. It then
 * refills every KPI, bar and ranking collection and rebuilds the CSV line list that both exports
 * read. Chart bars scale to AltoGrafica and ranking rows to AnchoRanking, relative to the largest
 * value in their own set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Reportes visuales (gráficas) en pestañas Taller / Ventas / Finanzas / Clientes, con selector de rango o fecha personalizada, comparativa contra el período anterior y exportación CSV / PDF.</summary>
public sealed partial class ReportesViewModel : ObservableObject
{
    /// <summary>
    /// The largest value in a bar chart gets this height, and the other bars are proportional to it
    /// (see Barras).
    /// </summary>
    private const double AltoGrafica = 120.0;
    /// <summary>
    /// The largest ranking row gets this width. Ranking and the top-products list scale to it, with
    /// a floor of 2.
    /// </summary>
    private const double AnchoRanking = 220.0;

    /// <summary>
    /// These are the data sources read on each load; only CargarAsync uses them.
    /// </summary>
    private readonly DispositivoRepository _dispositivos;
    private readonly FinanzasRepository _finanzas;
    private readonly ClienteRepository _clientes;
    private readonly AccesorioRepository _accesorios;
    private readonly CorteCajaRepository _cortes;
    private readonly EmpresaRepository _empresa;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    /// <summary>SEMANA, MES, ANIO o PERSONALIZADO (usa Desde/Hasta).</summary>
    [ObservableProperty] private string _rango = "MES";
    /// <summary>TALLER, VENTAS, FINANZAS, CLIENTES.</summary>
    [ObservableProperty] private string _pestana = "TALLER";
    /// <summary>
    /// CargarAsync treats Desde/Hasta as a half-open window: Desde is included, Hasta is excluded.
    /// </summary>
    [ObservableProperty] private DateTime _desde;
    [ObservableProperty] private DateTime _hasta;
    [ObservableProperty] private string _textoPeriodo = string.Empty;
    /// <summary>True si alguna venta del período cobró impuesto.</summary>
    [ObservableProperty] private bool _hayImpuestos;

    /// <summary>
    /// Currency code from the company configuration, refreshed on every load. Dinero uses it for
    /// the symbol, and it falls back to MXN when there is no config.
    /// </summary>
    private string _moneda = "MXN";

    /// <summary>Indica que se pidió otra carga mientras una estaba en curso.</summary>
    private bool _recargaPendiente;

    // Colecciones por pestaña.
    public ObservableCollection<KpiReporte> KpisTaller { get; } = new();
    public ObservableCollection<KpiReporte> KpisVentas { get; } = new();
    public ObservableCollection<KpiReporte> KpisFinanzas { get; } = new();
    public ObservableCollection<KpiReporte> KpisClientes { get; } = new();
    public ObservableCollection<BarraReporte> BarrasTaller { get; } = new();
    public ObservableCollection<BarraReporte> BarrasVentas { get; } = new();
    public ObservableCollection<BarraReporte> BarrasFinanzas { get; } = new();
    public ObservableCollection<BarraReporte> BarrasClientes { get; } = new();
    public ObservableCollection<FilaRanking> TopMarcas { get; } = new();
    public ObservableCollection<FilaRanking> TopFallas { get; } = new();
    public ObservableCollection<FilaRanking> PorTecnico { get; } = new();
    public ObservableCollection<FilaRanking> TopProductos { get; } = new();
    public ObservableCollection<FilaRanking> StockPorCategoria { get; } = new();
    public ObservableCollection<FilaRanking> MetodosPagoIngresos { get; } = new();
    public ObservableCollection<FilaRanking> UltimosCortes { get; } = new();
    public ObservableCollection<FilaRanking> ResumenFinanciero { get; } = new();
    public ObservableCollection<FilaRanking> ClientesFrecuentes { get; } = new();

    /// <summary>
    /// Holds the CSV lines of the latest load that reached the CSV step. ExportarCsv and
    /// ExportarPdf both read it, and both do nothing while it is empty.
    /// </summary>
    private readonly List<string> _csv = new();

    public ReportesViewModel(DispositivoRepository dispositivos, FinanzasRepository finanzas,
        ClienteRepository clientes, AccesorioRepository accesorios, CorteCajaRepository cortes,
        EmpresaRepository empresa)
    {
        _dispositivos = dispositivos;
        _finanzas = finanzas;
        _clientes = clientes;
        _accesorios = accesorios;
        _cortes = cortes;
        _empresa = empresa;
        // The first window runs from the start of the current month to now, matching the default
        // "MES". It is set through the backing fields, so no change handler runs and no load
        // starts here.
        _desde = InicioMes();
        _hasta = DateTime.Now;
    }

    private static DateTime InicioMes()
        => new(DateTime.Now.Year, DateTime.Now.Month, 1);

    /// <summary>Cambia el período predefinido (el cambio de Rango recarga); si es el mismo, vuelve a cargarlo.</summary>
    [RelayCommand]
    private Task CambiarRangoAsync(string r)
    {
        // A null argument falls back to "MES".
        var nuevo = r ?? "MES";
        // Assigning a new Rango raises OnRangoChanged, which recomputes the dates and loads for
        // predefined ranges, so returning here avoids a second load. A switch to "PERSONALIZADO"
        // does not load by itself.
        if (Rango != nuevo)
        {
            Rango = nuevo;
            return Task.CompletedTask;
        }
        // The same range was chosen again. A custom range reloads its current dates, and a
        // predefined one recomputes its window from the current time.
        return Rango == "PERSONALIZADO" ? CargarAsync() : AplicarRangoPredefinidoAsync();
    }

    partial void OnRangoChanged(string value)
    {
        // The load is not awaited here. Its exceptions are caught inside CargarAsync and shown
        // through ErrorMessage.
        if (value != "PERSONALIZADO") _ = AplicarRangoPredefinidoAsync();
    }

    private Task AplicarRangoPredefinidoAsync()
    {
        var ahora = DateTime.Now;
        Hasta = ahora;
        // "SEMANA" means the last 7 days and "ANIO" the last 365 days. "MES" and any other value
        // run from the first day of the current month. For example, at 15 March 10:00, "SEMANA"
        // gives 8 March 10:00 to 15 March 10:00.
        Desde = Rango switch
        {
            "SEMANA" => ahora.AddDays(-7),
            "ANIO" => ahora.AddDays(-365),
            _ => InicioMes(),
        };
        return CargarAsync();
    }

    /// <summary>Cambia la pestaña actual.</summary>
    [RelayCommand]
    private void CambiarPestana(string p)
    {
        Pestana = p ?? "TALLER";
        // Las colecciones ya están cargadas para todas las pestañas en CargarAsync —
        // cambiar de pestaña solo cambia qué se muestra, sin volver a consultar la base.
    }

    /// <summary>Aplica manualmente las fechas Desde/Hasta como un período personalizado y recarga.</summary>
    [RelayCommand]
    private Task AplicarPersonalizadoAsync()
    {
        // "PERSONALIZADO" does not trigger a load in OnRangoChanged, so the call below is the only
        // load.
        Rango = "PERSONALIZADO";
        // Swapping keeps Desde at or before Hasta, so the window is never negative.
        if (Hasta < Desde)
        {
            (Desde, Hasta) = (Hasta, Desde);
        }
        return CargarAsync();
    }

    /// <summary>Retrocede al período anterior del mismo tamaño.</summary>
    [RelayCommand]
    private Task AnteriorAsync()
    {
        // Each step moves Hasta to the old Desde, so the windows abut, and moves Desde back by one
        // calendar unit. For example, "MES" starting 1 March becomes 1 Feb to 1 March. A custom
        // range does not move.
        switch (Rango)
        {
            case "SEMANA": Hasta = Desde; Desde = Desde.AddDays(-7); break;
            case "MES": Hasta = Desde; Desde = Desde.AddMonths(-1); break;
            case "ANIO": Hasta = Desde; Desde = Desde.AddYears(-1); break;
            default: return Task.CompletedTask;
        }
        return CargarAsync();
    }

    /// <summary>Avanza al período siguiente del mismo tamaño, sin pasar de hoy.</summary>
    [RelayCommand]
    private Task SiguienteAsync()
    {
        var ahora = DateTime.Now;
        // "SEMANA" starts the new window at the old Hasta unless Hasta is already today. "MES" and
        // "ANIO" add one unit to Desde. DateTime.MaxValue marks "no move" and is rejected by the
        // check below. Example: Desde 1 Feb, Hasta 1 Mar and now 15 Mar give 1 Mar to 1 Apr, with
        // the end clamped to now.
        var nuevoDesde = Rango switch
        {
            "SEMANA" => Hasta.Date >= ahora.Date ? DateTime.MaxValue : Hasta,
            "MES" => Desde.AddMonths(1),
            "ANIO" => Desde.AddYears(1),
            _ => DateTime.MaxValue,
        };
        // The window does not move when its new start would not be earlier than now. This also
        // covers custom ranges.
        if (nuevoDesde >= ahora) return Task.CompletedTask;
        var nuevoHasta = Rango switch
        {
            "SEMANA" => nuevoDesde.AddDays(7),
            "MES" => nuevoDesde.AddMonths(1),
            _ => nuevoDesde.AddYears(1),
        };
        Desde = nuevoDesde;
        // The end is clamped to the current moment, so the last window can be shorter than a full
        // unit.
        Hasta = nuevoHasta > ahora ? ahora : nuevoHasta;
        return CargarAsync();
    }

    /// <summary>
    /// Stored date strings are parsed as UTC and shown in local time. An unparseable value becomes
    /// DateTime.MinValue, so that record falls outside every window.
    /// </summary>
    private static DateTime Fecha(string iso)
        => DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? d.ToLocalTime() : DateTime.MinValue;

    /// <summary>Divide el período en tramos para la gráfica (7 días, 6 semanas o 6 meses) terminando el último en "hasta".</summary>
    private static List<(DateTime start, DateTime end, string label)> Intervalos(DateTime desde, DateTime hasta)
    {
        var lista = new List<(DateTime start, DateTime end, string label)>();
        var span = hasta - desde;
        var cultura = new System.Globalization.CultureInfo("es-MX");

        // Spans up to 31 days get 7 daily buckets that end on Hasta's day, whatever Desde is. A
        // whole month therefore charts only its last 7 days.
        if (span <= TimeSpan.FromDays(31))
        {
            for (var i = 6; i >= 0; i--)
            {
                var d = hasta.Date.AddDays(-i);
                lista.Add((d, d.AddDays(1), d.ToString("dd/MM")));
            }
            return lista;
        }
        // Spans up to 90 days get 6 weekly buckets labelled S1 to S6, each starting on a Sunday.
        // The last bucket contains Hasta.
        if (span <= TimeSpan.FromDays(90))
        {
            for (var i = 5; i >= 0; i--)
            {
                var semanaFin = hasta.Date.AddDays(-7 * i);
                // DayOfWeek is 0 for Sunday, so subtracting it reaches the Sunday that starts that
                // week.
                var ini = semanaFin.AddDays(-(int)semanaFin.DayOfWeek);
                lista.Add((ini, ini.AddDays(7), $"S{6 - i}"));
            }
            return lista;
        }
        // Longer spans get 6 calendar months ending with Hasta's month. Each is labelled with the
        // abbreviated es-MX month name, with any trailing dot removed and the first letter
        // capitalised.
        for (var i = 5; i >= 0; i--)
        {
            var mes = hasta.AddMonths(-i);
            var ini = new DateTime(mes.Year, mes.Month, 1);
            var etiqueta = ini.ToString("MMM", cultura).TrimEnd('.');
            lista.Add((ini, ini.AddMonths(1), char.ToUpper(etiqueta[0]) + etiqueta[1..]));
        }
        return lista;
    }

    /// <summary>
    /// The currency symbol is followed by the amount with two decimals and invariant separators.
    /// For example, 1234.5 becomes the symbol plus "1,234.50".
    /// </summary>
    private string Dinero(double v)
        => TaxCalculator.SimboloMoneda(_moneda) + v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    private static KpiReporte Kpi(string etiqueta, string valor, string color,
                                  double actual = 0, double previo = 0,
                                  bool positivoMejora = true, bool conVariacion = false)
    {
        // The variation is a percentage of the previous value. For example, actual 120 and
        // previous 100 give "▲ 20.0%". With a previous value of 0 it stays 0 and is not shown.
        // When positivoMejora is false (time, expenses), a rise is flagged as not positive.
        var variacion = previo != 0 ? (actual - previo) / previo * 100.0 : 0;
        var sube = variacion >= 0;
        var textoVariacion = $"{(sube ? "▲" : "▼")} {Math.Abs(variacion):0.0}% vs. anterior";
        var esPositivo = positivoMejora ? sube : !sube;
        return new KpiReporte(etiqueta, valor, textoVariacion, esPositivo,
            conVariacion && previo != 0, color);
    }

    /// <summary>
    /// The collection is cleared and refilled in place, so the same instance stays bound to the
    /// view.
    /// </summary>
    private static void Llenar<T>(ObservableCollection<T> destino, IEnumerable<T> origen)
    {
        destino.Clear();
        foreach (var x in origen) destino.Add(x);
    }

    private static IEnumerable<BarraReporte> Barras(IEnumerable<(string Etiqueta, double Valor, double Secundario)> datos,
                                                    Func<double, string> formato)
    {
        var lista = datos.ToList();
        // The maximum covers both series and is at least 1, so empty or all-zero data never divide
        // by zero. DefaultIfEmpty supplies a zero tuple when there is no data. For example, values
        // 50 and 25 give heights 120 and 60.
        var max = Math.Max(1, lista.DefaultIfEmpty().Max(d => Math.Max(d.Valor, d.Secundario)));
        return lista.Select(d => new BarraReporte(
            d.Etiqueta, d.Valor, d.Secundario,
            d.Valor / max * AltoGrafica, d.Secundario / max * AltoGrafica, formato(d.Valor)));
    }

    private static IEnumerable<FilaRanking> Ranking(IEnumerable<(string Etiqueta, double Valor)> datos,
                                                    Func<double, string> formato)
    {
        var lista = datos.ToList();
        // Rows scale against the largest value, which is at least 1, and each row is at least 2
        // wide. For example, 10 and 3 give widths 220 and 66.
        var max = Math.Max(1, lista.DefaultIfEmpty().Max(d => d.Valor));
        return lista.Select(d => new FilaRanking(d.Etiqueta, formato(d.Valor),
                                                 Math.Max(2, d.Valor / max * AnchoRanking)));
    }

    /// <summary>
    /// Recomputes every tab in one pass. It reads the config, fixes the window, fetches the lists,
    /// fills the tabs in order and builds the CSV last. An exception at any step keeps the
    /// collections filled so far and reports it in ErrorMessage.
    /// </summary>
    [RelayCommand]
    private async Task CargarAsync()
    {
        // A load already running is not doubled; a date change made meanwhile triggers one more
        // load when the current one ends.
        if (IsBusy)
        {
            _recargaPendiente = true;
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var config = await _empresa.ObtenerConfigAsync();
            // A missing configuration falls back to MXN.
            _moneda = config?.Moneda ?? "MXN";

            // Desde and Hasta are copied once so that a change during the awaits below cannot mix
            // two windows.
            var (ini, fin) = (Desde, Hasta);
            TextoPeriodo = $"{ini:dd/MM/yyyy} – {fin:dd/MM/yyyy}";

            // Período anterior de la misma duración (para comparativas).
            var duracion = fin - ini < TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : fin - ini;
            // The comparison window has the same length and ends where the current one starts,
            // with a minimum of 1 day. For example, 1 Mar 00:00 to 15 Mar 10:00 compares against
            // 14 Feb 14:00 to 1 Mar 00:00.
            var iniPrev = ini - duracion;
            var finPrev = ini;

            var intervalos = Intervalos(ini, fin);
            // Carga suficiente para cubrir el período actual y el anterior (para las comparativas).
            var inicioCarga = new[] { iniPrev, intervalos[0].start }.Min();
            var dispositivos = await _dispositivos.ListarAsync();
            // Only the finance data is requested by date. Devices, clients, accessories and cash
            // cuts are full lists filtered in memory below.
            var datos = await _finanzas.ObtenerDatosPeriodoAsync(inicioCarga, fin);
            var clientes = await _clientes.ListarAsync();
            var accesorios = await _accesorios.ListarAsync();
            List<CorteCaja> cortes;
            // If the cash cuts fail to load, an empty list is used and the rest of the report is
            // still built.
            try { cortes = await _cortes.ListarAsync(); }
            catch { cortes = new List<CorteCaja>(); }

            // The test is half-open, so a record exactly at a bucket boundary falls into the later
            // bucket only.
            static bool EnRango(DateTime f, DateTime a, DateTime b) => f >= a && f < b;

            int Count(DateTime a, DateTime b) =>
                dispositivos.Count(d => EnRango(Fecha(d.FechaIngreso), a, b));

            // Repair income and profit are placed by delivery date, while device counts use the
            // intake date.
            double IngresosTaller(DateTime a, DateTime b) =>
                datos.Reparaciones.Where(r => EnRango(r.FechaEntrega.ToLocalTime(), a, b))
                    .Sum(r => r.TotalReparacion);

            double UtilidadTaller(DateTime a, DateTime b) =>
                datos.Reparaciones.Where(r => EnRango(r.FechaEntrega.ToLocalTime(), a, b))
                    .Sum(r => r.Utilidad);

            double Gastos(DateTime a, DateTime b) =>
                datos.Gastos.Where(g => EnRango(Fecha(g.Fecha), a, b)).Sum(g => g.Monto);

            // Gives the average days from intake to delivery for delivered devices whose intake
            // falls in the window. It uses the last-update date when the delivery date is empty,
            // and returns 0 when there are none.
            double TiempoMedio(DateTime a, DateTime b)
            {
                var entregados = dispositivos
                    .Where(d => d.Estado == "ENTREGADO" && EnRango(Fecha(d.FechaIngreso), a, b)).ToList();
                if (entregados.Count == 0) return 0;
                return entregados.Average(d =>
                    ((string.IsNullOrEmpty(d.FechaEntrega) ? Fecha(d.FechaUltimaActualizacion) : Fecha(d.FechaEntrega))
                     - Fecha(d.FechaIngreso)).TotalDays);
            }

            int NuevosClientes(DateTime a, DateTime b) =>
                clientes.Count(c => EnRango(Fecha(c.FechaCreacion), a, b));

            // ===================== Métricas del período actual y del anterior =====================
            var nPeriodo = Count(ini, fin);
            var nPrev = Count(iniPrev, finPrev);
            // In-process and finished counts reflect the current state of all devices and are not
            // limited to the window.
            var enProceso = dispositivos.Count(d => d.Estado is "RECIBIDO" or "DIAGNOSTICO" or "REPARANDO");
            var terminadas = dispositivos.Count(d => d.Estado == "TERMINADO");
            var tiempoMedio = TiempoMedio(ini, fin);
            var ingresosTaller = IngresosTaller(ini, fin);

            // Orders, average time and income carry a comparison. Average time passes
            // positivoMejora false, so a longer time is shown as worse.
            Llenar(KpisTaller, new[]
            {
                Kpi("Órdenes", nPeriodo.ToString(), "#0A84FF", nPeriodo, nPrev, true, true),
                Kpi("En proceso", enProceso.ToString(), "#FF9F0A"),
                Kpi("Tiempo prom.", $"{tiempoMedio:0.0} d", "#8B5CF6", tiempoMedio, TiempoMedio(iniPrev, finPrev), false, true),
                Kpi("Ingresos", Dinero(ingresosTaller), "#16A34A", ingresosTaller, IngresosTaller(iniPrev, finPrev), true, true),
            });

            // Counts device intakes per chart bucket. There is no secondary series, so it is 0.
            Llenar(BarrasTaller, Barras(intervalos.Select(i => (
                    i.label,
                    (double)Count(i.start, i.end),
                    0.0)),
                v => v.ToString("0")));

            // The brand ranking covers all devices, not only the window.
            var topMarcas = dispositivos.GroupBy(d => d.Marca).Select(g => (Etiqueta: g.Key, Valor: (double)g.Count()))
                .OrderByDescending(x => x.Item2).Take(5).ToList();
            Llenar(TopMarcas, Ranking(topMarcas, v => v.ToString("0")));

            var periodoDisp = dispositivos.Where(d => EnRango(Fecha(d.FechaIngreso), ini, fin)).ToList();
            // The fault and technician rankings use only devices that entered in the window, and
            // skip empty values.
            var topFallas = periodoDisp.Where(d => d.FallaReportada != string.Empty)
                .GroupBy(d => (d.Marca, d.FallaReportada)).Select(g => (Etiqueta: $"{g.Key.Marca} · {g.Key.FallaReportada}", Valor: (double)g.Count()))
                .OrderByDescending(x => x.Item2).Take(5).ToList();
            Llenar(TopFallas, Ranking(topFallas, v => v.ToString("0")));

            var porTecnico = periodoDisp.Where(d => d.TecnicoAsignado != string.Empty)
                .GroupBy(d => d.TecnicoAsignado).Select(g => (Etiqueta: g.Key, Valor: (double)g.Count()))
                .OrderByDescending(x => x.Item2).Take(5).ToList();
            Llenar(PorTecnico, Ranking(porTecnico, v => v.ToString("0")));

            // ================================ Ventas ================================
            double IngresosVentas(DateTime a, DateTime b) =>
                datos.Ventas.Where(v => EnRango(Fecha(v.Venta.FechaVenta), a, b))
                    .Sum(v => v.Items.Count > 0 ? v.Items.Sum(i => i.Ganancia) : v.Venta.Total);

            // IngresosVentas adds up item profit per sale, or the sale Total when the sale has no
            // items. So "Ganancia de tienda" is a profit figure.
            var ventasPeriodo = datos.Ventas.Where(v => EnRango(Fecha(v.Venta.FechaVenta), ini, fin)).ToList();
            var ventasPeriodoPrev = datos.Ventas.Where(v => EnRango(Fecha(v.Venta.FechaVenta), iniPrev, finPrev)).ToList();
            // Sales for the finance totals count subtotal minus discount, excluding tax.
            var VentasSinImpuesto = (DateTime a, DateTime b) =>
                datos.Ventas.Where(v => EnRango(Fecha(v.Venta.FechaVenta), a, b))
                    .Sum(v => v.Venta.Subtotal - v.Venta.Descuento);
            // Manual income leaves out entries marked as contributions (EsAportacion).
            var IngresosManuales = (DateTime a, DateTime b) =>
                datos.IngresosManuales.Where(i => !i.EsAportacion && EnRango(Fecha(i.Fecha), a, b))
                    .Sum(i => i.Monto);

            var gananciaTienda = IngresosVentas(ini, fin);
            var gananciaTiendaPrev = IngresosVentas(iniPrev, finPrev);
            var numVentas = ventasPeriodo.Count;
            var numVentasPrev = ventasPeriodoPrev.Count;
            // Gives the average profit per sale, or 0 when there were no sales.
            var ticketProm = numVentas > 0 ? gananciaTienda / numVentas : 0;
            var ticketPromPrev = numVentasPrev > 0 ? gananciaTiendaPrev / numVentasPrev : 0;
            // Totals the stock of active accessories by category, labelled through Etiqueta.
            var stockPorCategoria = accesorios.Where(a => a.Activo).GroupBy(a => a.Categoria)
                .Select(g => (Etiqueta(g.Key), (double)g.Sum(a => a.Stock))).OrderByDescending(x => x.Item2).ToList();

            Llenar(KpisVentas, new[]
            {
                Kpi("Ganancia de tienda", Dinero(gananciaTienda), "#8B5CF6", gananciaTienda, gananciaTiendaPrev, true, true),
                Kpi("Ventas realizadas", numVentas.ToString(), "#0A84FF", numVentas, numVentasPrev, true, true),
                Kpi("Ganancia prom. por venta", Dinero(ticketProm), "#16A34A", ticketProm, ticketPromPrev, true, true),
                Kpi("Stock total", stockPorCategoria.Sum(s => s.Item2).ToString("0"), "#FF9F0A"),
            });

            Llenar(BarrasVentas, Barras(intervalos.Select(i => (i.label, IngresosVentas(i.start, i.end), 0.0)), Dinero));

            // Ranks the top 5 products by units sold in the window, with amount equal to unit
            // price times quantity. It scales against its own maximum because each row shows both
            // quantity and amount.
            var topProductos = ventasPeriodo
                .SelectMany(v => v.Items).GroupBy(i => i.NombreAccesorio)
                .Select(g => (g.Key, Cantidad: g.Sum(i => i.Cantidad), Monto: g.Sum(i => i.PrecioUnitario * i.Cantidad)))
                .OrderByDescending(x => x.Cantidad).Take(5).ToList();
            var maxTop = Math.Max(1, topProductos.DefaultIfEmpty().Max(t => t.Cantidad));
            Llenar(TopProductos, topProductos.Select(t => new FilaRanking(
                t.Key, $"{t.Cantidad} · {Dinero(t.Monto)}", Math.Max(2, (double)t.Cantidad / maxTop * AnchoRanking))));

            Llenar(StockPorCategoria, Ranking(stockPorCategoria, v => v.ToString("0")));

            // ================================ Finanzas ================================
            var ingresosTotal = IngresosTaller(ini, fin) + VentasSinImpuesto(ini, fin) + IngresosManuales(ini, fin);
            // Net profit is repair profit plus store profit plus manual income minus expenses. For
            // example, 3000 + 1500 + 500 − 1000 = 4000, which against 10000 income gives a 40%
            // margin.
            var gastosTotal = Gastos(ini, fin);
            var impuestoRecaudado = ventasPeriodo.Sum(v => v.Venta.Impuesto);
            var ganancia = UtilidadTaller(ini, fin) + gananciaTienda + IngresosManuales(ini, fin) - gastosTotal;
            var ingresosTotalPrev = IngresosTaller(iniPrev, finPrev) + VentasSinImpuesto(iniPrev, finPrev) + IngresosManuales(iniPrev, finPrev);
            var gastosTotalPrev = Gastos(iniPrev, finPrev);
            var gananciaPrev = UtilidadTaller(iniPrev, finPrev) + gananciaTiendaPrev + IngresosManuales(iniPrev, finPrev) - gastosTotalPrev;
            // The margin is 0 when there is no income, to avoid dividing by zero.
            var margen = ingresosTotal > 0 ? ganancia / ingresosTotal * 100 : 0;
            var margenPrev = ingresosTotalPrev > 0 ? gananciaPrev / ingresosTotalPrev * 100 : 0;

            Llenar(KpisFinanzas, new[]
            {
                Kpi("Ingresos", Dinero(ingresosTotal), "#16A34A", ingresosTotal, ingresosTotalPrev, true, true),
                Kpi("Gastos", Dinero(gastosTotal), "#DC2626", gastosTotal, gastosTotalPrev, false, true),
                Kpi("Ganancia", Dinero(ganancia), "#0A84FF", ganancia, gananciaPrev, true, true),
                Kpi("Margen neto", $"{margen:0.0}%", "#8B5CF6", margen, margenPrev, true, true),
            });

            // Pairs income against expenses in each bucket. Both series scale to one shared
            // maximum.
            Llenar(BarrasFinanzas, Barras(intervalos.Select(i => (
                    i.label,
                    IngresosTaller(i.start, i.end) + VentasSinImpuesto(i.start, i.end) + IngresosManuales(i.start, i.end),
                    Gastos(i.start, i.end))),
                Dinero));

            // Groups manual income in the window by its Tipo, largest first.
            var ingresosPorMetodo = datos.IngresosManuales.Where(i => !i.EsAportacion && EnRango(Fecha(i.Fecha), ini, fin))
                .GroupBy(i => i.Tipo).Select(g => (Etiqueta: g.Key, Valor: g.Sum(i => i.Monto)))
                .OrderByDescending(x => x.Item2).ToList();
            Llenar(MetodosPagoIngresos, Ranking(ingresosPorMetodo, Dinero));

            // Shows the 4 latest cash cuts regardless of the window. A width of 0 makes these
            // text-only rows.
            Llenar(UltimosCortes, cortes.OrderByDescending(c => Fecha(c.FechaCorte)).Take(4)
                .Select(c => new FilaRanking(Fecha(c.FechaCorte).ToString("dd/MM/yy HH:mm"),
                                             Dinero(c.SaldoFinal), 0)));

            // True only when some sale in the window carries tax above zero.
            HayImpuestos = impuestoRecaudado > 0;
            Llenar(ResumenFinanciero, new[]
            {
                new FilaRanking("Ingresos brutos", Dinero(ingresosTotal), 0),
                new FilaRanking("Impuestos cobrados", Dinero(impuestoRecaudado), 0),
                // Sales income carries the tax only when the prices include it.
                new FilaRanking("Neto sin impuesto", Dinero(config?.PreciosIncluyenImpuesto == true ? ingresosTotal - impuestoRecaudado : ingresosTotal), 0),
                new FilaRanking("Total gastos", Dinero(gastosTotal), 0),
                new FilaRanking("Ganancia neta", Dinero(ganancia), 0),
            });

            // ================================ Clientes ================================
            var totalClientes = clientes.Count;
            var nuevos = NuevosClientes(ini, fin);
            var nuevosPrev = NuevosClientes(iniPrev, finPrev);
            // Maps client id to name. Clients without an id are left out, and a repeated id makes
            // ToDictionary throw, which ends in ErrorMessage.
            var nombres = clientes.Where(c => c.Id is not null)
                .ToDictionary(c => c.Id!.Value, c => c.Nombre);
            // Frequent clients are the top 5 by orders entered in the window. Orders whose client
            // is not in the map are dropped.
            var frecuentes = periodoDisp.GroupBy(d => d.ClienteId)
                .Select(g => (Nombre: nombres.GetValueOrDefault(g.Key), Count: g.Count()))
                .Where(x => x.Nombre is not null)
                .OrderByDescending(x => x.Count).Take(5)
                .Select(x => (Nombre: x.Nombre!, Count: (double)x.Count)).ToList();
            // Return rate is the count of listed frequent clients, at most 5, over all clients.
            // For example, 5 of 50 gives 10%.
            var retorno = totalClientes > 0 ? (double)frecuentes.Count / totalClientes * 100 : 0;

            // Only "Nuevos" is compared with the previous window.
            Llenar(KpisClientes, new[]
            {
                Kpi("Total", totalClientes.ToString(), "#0A84FF", 0, 0, true, false),
                Kpi("Nuevos", nuevos.ToString(), "#16A34A", nuevos, nuevosPrev, true, true),
                Kpi("Frecuentes", frecuentes.Count.ToString(), "#FF9F0A"),
                Kpi("Retorno", $"{retorno:0}%", "#8B5CF6"),
            });

            // Counts clients created in each chart bucket.
            Llenar(BarrasClientes, Barras(intervalos.Select(i =>
                (i.label, (double)clientes.Count(c => EnRango(Fecha(c.FechaCreacion), i.start, i.end)), 0.0)),
                v => v.ToString("0")));
            Llenar(ClientesFrecuentes, Ranking(frecuentes, v => $"{v:0} órdenes"));

            // ================================ CSV ================================
            _csv.Clear();
            // The CSV mirrors the tabs and writes decimals with invariant culture. Fault, product
            // and client names are wrapped in quotes, and sections with no rows are omitted.
            _csv.Add("REPORTE PELRIVIK");
            _csv.Add($"Período,{ini:dd/MM/yyyy} - {fin:dd/MM/yyyy}");
            _csv.Add($"Generado,{DateTime.Now:dd/MM/yyyy}");
            _csv.Add(string.Empty);
            _csv.Add("=== TALLER ===");
            _csv.Add($"Total órdenes en período,{nPeriodo}");
            _csv.Add($"En proceso,{enProceso}");
            _csv.Add($"Terminadas,{terminadas}");
            _csv.Add($"Tiempo promedio (días),{tiempoMedio.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");
            if (porTecnico.Count > 0) { _csv.Add(string.Empty); _csv.Add("Técnico,Órdenes"); _csv.AddRange(porTecnico.Select(t => $"{t.Etiqueta},{t.Valor}")); }
            if (topFallas.Count > 0) { _csv.Add(string.Empty); _csv.Add("Marca · Falla,Conteo"); _csv.AddRange(topFallas.Select(f => $"\"{f.Etiqueta}\",{f.Valor}")); }
            if (topMarcas.Count > 0) { _csv.Add(string.Empty); _csv.Add("Marca,Órdenes"); _csv.AddRange(topMarcas.Select(m => $"{m.Etiqueta},{m.Valor}")); }

            _csv.Add(string.Empty); _csv.Add("=== VENTAS ===");
            _csv.Add("Total ventas," + gananciaTienda.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            _csv.Add($"Número de ventas,{numVentas}");
            _csv.Add("Ticket promedio," + ticketProm.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (topProductos.Count > 0)
            {
                _csv.Add(string.Empty); _csv.Add("Producto,Cantidad,Monto");
                _csv.AddRange(topProductos.Select(t => $"\"{t.Key}\",{t.Cantidad},{t.Monto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"));
            }

            _csv.Add(string.Empty); _csv.Add("=== FINANZAS ===");
            _csv.Add("Total cobrado," + ingresosTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            // Tax lines appear only when tax was collected. Here the untaxed figure always
            // subtracts tax from the total.
            if (impuestoRecaudado > 0)
            {
                _csv.Add("Impuestos cobrados," + impuestoRecaudado.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                _csv.Add("Ventas sin impuesto," + (ingresosTotal - impuestoRecaudado).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            _csv.Add("Total gastos," + gastosTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            _csv.Add("Ganancia neta," + ganancia.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            _csv.Add("Margen," + margen.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%");
            if (ingresosPorMetodo.Count > 0)
            {
                _csv.Add(string.Empty); _csv.Add("Método de pago,Total");
                _csv.AddRange(ingresosPorMetodo.Select(p => $"{p.Etiqueta}," + p.Valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            }

            _csv.Add(string.Empty); _csv.Add("=== CLIENTES ===");
            _csv.Add($"Total clientes,{totalClientes}");
            _csv.Add($"Nuevos en período,{nuevos}");
            if (frecuentes.Count > 0)
            {
                _csv.Add(string.Empty); _csv.Add("Cliente,Órdenes");
                _csv.AddRange(frecuentes.Select(c => $"\"{c.Nombre}\",{c.Count}"));
            }
        }
        catch (Exception ex)
        {
            // The exception text is appended so the cause shows on screen.
            ErrorMessage = "No se pudieron cargar los reportes: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // The pending reload starts only after IsBusy is cleared, so the repeated call is not
            // absorbed by the busy check.
            if (_recargaPendiente)
            {
                _recargaPendiente = false;
                await CargarAsync();
            }
        }
    }

    /// <summary>
    /// Looks up a category's label in AccesoriosViewModel.CategoriasOpciones, ignoring case. An
    /// unknown category is shown as stored.
    /// </summary>
    private static string Etiqueta(string categoria)
        => AccesoriosViewModel.CategoriasOpciones
               .FirstOrDefault(o => string.Equals(o.Valor, categoria, StringComparison.OrdinalIgnoreCase))?.Etiqueta
           ?? categoria;

    [RelayCommand]
    private void ExportarCsv()
    {
        if (_csv.Count == 0) return;
        // The suggested file name carries today's date.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"reporte_pelrivik_{DateTime.Now:yyyyMMdd}.csv",
            Filter = "CSV|*.csv",
        };
        // A cancelled dialog ends the export without writing anything.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Writes UTF-8 with a byte-order mark, then shows the file in its folder.
            File.WriteAllLines(dlg.FileName, _csv, new System.Text.UTF8Encoding(true));
            PelriVik.Windows.App.Services.Compartir.MostrarEnCarpeta(dlg.FileName);
        }
        catch (Exception ex) { ErrorMessage = "No se pudo exportar: " + ex.Message; }
    }

    [RelayCommand]
    private void ExportarPdf()
    {
        if (_csv.Count == 0) return;
        try
        {
            // The PDF is built from the same CSV lines, with Desde and Hasta as they are at the
            // time of export, and is then opened.
            PelriVik.Windows.App.Services.Compartir.Abrir(
                PelriVik.Windows.App.Services.ReportesPdf.Generar(_csv, Desde, Hasta));
        }
        catch (Exception ex) { ErrorMessage = "No se pudo generar el PDF: " + ex.Message; }
    }
}

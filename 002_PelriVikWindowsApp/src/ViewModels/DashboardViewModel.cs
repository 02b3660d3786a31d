/*
 * Builds the workshop home dashboard. CargarAsync fetches devices, clients, parts, a finance
 * period and the cash balance in parallel. It then fills the bindable properties and collections
 * in a fixed order: funnel counts, month finances and daily series, trend KPIs, top products,
 * latest orders, and last the range cards, which read values the earlier steps set. The loaded
 * period and its start date are kept, so a change of Rango re-buckets movements in memory and only
 * asks the database, caching per range, when the range and its comparison window reach further
 * back. Navigation happens by raising events that the hosting view handles.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.Converters;
using PelriVik.Windows.App.Services;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>
/// Panel principal del taller: KPIs con tendencia, embudo de órdenes, ingresos del mes,
/// ventas de los últimos 30 días, últimas órdenes y clientes recientes.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Spanish (Mexico) culture used for every month name, weekday and percent string built here.
    /// </summary>
    private static readonly System.Globalization.CultureInfo EsMx = new("es-MX");

    private readonly DispositivoRepository _dispositivos;
    private readonly ClienteRepository _clientes;
    private readonly FinanzasRepository _finanzas;
    private readonly CajaRepository _caja;
    private readonly PiezaRepository _piezas;
    private readonly AuthService _auth;

    /// <summary>
    /// True while CargarAsync runs; reset in its finally block even when loading fails.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _saludo = "Bienvenido";

    // KPIs de la fila superior.
    [ObservableProperty] private int _porRevisar;
    [ObservableProperty] private int _enProceso;
    [ObservableProperty] private int _porEntregar;
    [ObservableProperty] private int _entregadosHoy;
    [ObservableProperty] private int _stockBajo;
    [ObservableProperty] private int _ordenesActivas;
    [ObservableProperty] private double _ventasHoy;
    [ObservableProperty] private double _gananciaHoy;
    [ObservableProperty] private double _saldoCaja;

    /// <summary>
    /// SaldoNegativo is computed from SaldoCaja, so bindings must be told to re-read it whenever
    /// the balance changes.
    /// </summary>
    partial void OnSaldoCajaChanged(double value) => OnPropertyChanged(nameof(SaldoNegativo));

    [ObservableProperty] private double _ingresosMes;
    [ObservableProperty] private double _utilidadMes;
    [ObservableProperty] private double _gastosMes;

    /// <summary>
    /// MargenMes depends on both IngresosMes and UtilidadMes, so each of their change hooks raises
    /// it.
    /// </summary>
    partial void OnIngresosMesChanged(double value) => OnPropertyChanged(nameof(MargenMes));

    partial void OnUtilidadMesChanged(double value)
    {
        OnPropertyChanged(nameof(UtilidadMesNegativa));
        OnPropertyChanged(nameof(MargenMes));
    }

    [ObservableProperty] private string _tituloMes = string.Empty;
    [ObservableProperty] private bool _hayVentas30;
    [ObservableProperty] private double _ventas30Total;
    [ObservableProperty] private double _utilidad30Total;

    /// <summary>
    /// Four trend cards rebuilt by CalcularKpis on each load.
    /// </summary>
    public ObservableCollection<KpiTendencia> Kpis { get; } = new();
    public ObservableCollection<SegmentoBarra> SegmentosMes { get; } = new();
    public ObservableCollection<LeyendaSegmento> LeyendaMes { get; } = new();
    public ObservableCollection<double> Ventas30 { get; } = new();
    public ObservableCollection<double> Utilidad30 { get; } = new();
    public ObservableCollection<string> Etiquetas30 { get; } = new();
    public ObservableCollection<ProductoTop> MasVendidos { get; } = new();
    public ObservableCollection<EstadoTaller> Taller { get; } = new();
    public ObservableCollection<DispositivoResumen> UltimosDispositivos { get; } = new();

    // Tarjetas del panel fintech
    private string? _nombreVisible;
    public ObservableCollection<KpiPrincipal> KpisPrincipales { get; } = new();
    public ObservableCollection<double> SerieRango { get; } = new();
    public ObservableCollection<double> SerieRangoUtilidad { get; } = new();
    public ObservableCollection<string> EtiquetasRango { get; } = new();
    [ObservableProperty] private string _rango = "7D";

    /// <summary>
    /// Every real change of Rango starts a recalculation whose task is discarded. Overlapping runs
    /// are resolved inside RecalcularRangoAsync by re-checking Rango after its await.
    /// </summary>
    partial void OnRangoChanged(string value) => _ = RecalcularRangoAsync();

    [ObservableProperty] private string _totalRango = "$0.00";
    [ObservableProperty] private string _utilidadRango = "$0.00";
    [ObservableProperty] private string _descripcionRango = "Últimos 7 días";
    [ObservableProperty] private string? _deltaRango;
    [ObservableProperty] private bool? _deltaRangoPositivo;
    public ObservableCollection<SegmentoBarra> DonaRango { get; } = new();
    public ObservableCollection<CategoriaResumen> LeyendaRango { get; } = new();
    [ObservableProperty] private bool _cargandoRango;
    [ObservableProperty] private string _etiquetaRango = "7 días";

    /// <summary>
    /// Colours for the range donut; the summary card uses its own set below.
    /// </summary>
    private static readonly Brush DonaReparaciones = Brocha("#0E2A52");
    private static readonly Brush DonaTienda = Brocha("#F5C518");
    private static readonly Brush DonaOtros = Brocha("#38BDF8");
    public ObservableCollection<DispositivoResumen> PorCobrar { get; } = new();
    public ObservableCollection<ClienteReciente> UltimosClientes { get; } = new();
    public ObservableCollection<CategoriaResumen> ResumenCategorias { get; } = new();

    [ObservableProperty] private string _totalPorCobrar = "$0.00";

    // Para cambiar de rango sin volver a consultar todo: se guarda el último periodo cargado y
    // cuánto alcanza; los rangos más largos piden solo a la base lo que falta.
    private PeriodoData? _periodoBase;
    /// <summary>
    /// Starts at DateTime.MaxValue, so before the first load any range counts as not covered and
    /// RecalcularRangoAsync asks the database for it.
    /// </summary>
    private DateTime _inicioBase = DateTime.MaxValue;
    /// <summary>
    /// Longer periods fetched on demand, keyed by range code, cleared on each full load so they
    /// never outlive the base period.
    /// </summary>
    private readonly Dictionary<string, PeriodoData> _periodosLargos = new();
    private static readonly Brush ColorReparaciones = Brocha("#3B82F6");
    private static readonly Brush ColorTienda = Brocha("#14B8A6");
    private static readonly Brush ColorOtros = Brocha("#9BA1AC");

    /// <summary>
    /// One dated money movement. Expenses carry zero income and a negative profit, so summing
    /// Utilidad nets them out.
    /// </summary>
    private sealed record Movimiento(DateTime Fecha, double Ingreso, double Utilidad, string Fuente);

    public DashboardViewModel(
        DispositivoRepository dispositivos,
        ClienteRepository clientes,
        FinanzasRepository finanzas,
        CajaRepository caja,
        PiezaRepository piezas,
        AuthService auth)
    {
        _dispositivos = dispositivos;
        _clientes = clientes;
        _finanzas = finanzas;
        _caja = caja;
        _piezas = piezas;
        _auth = auth;
    }

    public event EventHandler? IrAClientesSolicitado;
    public event EventHandler? IrADispositivosSolicitado;
    public event EventHandler? IrAFinanzasSolicitado;
    public event EventHandler? IrAComprasSolicitado;
    public event EventHandler? IrAAccesoriosSolicitado;
    public event EventHandler<string>? IrADispositivosFiltradoSolicitado;
    public event EventHandler? NuevoClienteSolicitado;

    /// <summary>
    /// Drives the negative styling of the cash balance.
    /// </summary>
    public bool SaldoNegativo => SaldoCaja < 0;
    public bool UtilidadMesNegativa => UtilidadMes < 0;

    /// <summary>Margen del mes: utilidad entre ingresos.</summary>
    public string MargenMes => IngresosMes <= 0.004 ? "—"
        : (UtilidadMes / IngresosMes).ToString("P0", EsMx).Replace(" ", string.Empty);

    public string FechaTexto
    {
        get
        {
            // The es-MX long date starts with a lowercase weekday, so the first character is
            // upper-cased by hand.
            var t = DateTime.Now.ToString("dddd, d 'de' MMMM 'de' yyyy", EsMx);
            return char.ToUpper(t[0]) + t[1..];
        }
    }

    /// <summary>El nombre con el que se saluda al dueño (nombre, o el del usuario si no aplica).</summary>
    public void EstablecerNombre(string? nombre)
    {
        // Keeps only the first word of the trimmed name, so " Ana María " greets as "Ana". Blank
        // input falls back to a greeting without a name.
        _nombreVisible = string.IsNullOrWhiteSpace(nombre) ? null : nombre.Trim().Split(' ')[0];
        Saludo = ConstruirSaludo(_nombreVisible);
    }

    private static string ConstruirSaludo(string? nombre)
    {
        var hora = DateTime.Now.Hour;
        // Before 12:00 gives the morning greeting, 12:00 to 18:59 the afternoon one, and from
        // 19:00 the night one.
        var apertura = hora < 12 ? "Buenos días" : hora < 19 ? "Buenas tardes" : "Buenas noches";
        return string.IsNullOrWhiteSpace(nombre) ? apertura : $"{apertura}, {nombre}";
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // El saludo usa el nombre visible o, si no hay, la parte local del correo.
            var email = _auth.CurrentEmail;
            // Uses the text before '@' of the signed-in email; a blank email gives a greeting with
            // no name.
            var parteLocal = string.IsNullOrWhiteSpace(email) ? null : email.Split('@')[0];
            Saludo = ConstruirSaludo(_nombreVisible ?? parteLocal);
            // FechaTexto reads the clock on each get, so it is re-announced to refresh the date on
            // every reload.
            OnPropertyChanged(nameof(FechaTexto));

            var hoy = DateTime.Today;
            var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
            // Basta con cubrir el rango más largo del panel (30 días / mes anterior).
            var inicioMesAnterior = inicioMes.AddMonths(-1);
            // Takes whichever is earlier: today minus 29 days, or the 1st of the previous month.
            // On the 10th, the previous 1st wins. On the 1st of a month that follows a 28-day
            // month, today minus 29 lands on the last day of two months back, which is earlier and
            // wins.
            var inicio = hoy.AddDays(-29) < inicioMesAnterior ? hoy.AddDays(-29) : inicioMesAnterior;

            // Devices, clients and parts are awaited unguarded, so a failure in any of them aborts
            // the load into the catch below.
            var dispositivosTask = _dispositivos.ListarAsync();
            var clientesTask = _clientes.ListarAsync();
            var piezasTask = _piezas.ListarAsync();
            // The finance period and cash balance go through Intentar. A failure there yields null
            // or 0, and the rest of the dashboard still renders with empty finance figures.
            var periodoTask = Intentar(() => _finanzas.ObtenerDatosPeriodoAsync(inicio.ToUniversalTime()));
            var saldoTask = Intentar(() => _caja.SaldoEfectivoActualAsync());

            // WhenAll lets all five queries run at once; reading .Result afterwards does not
            // block.
            await Task.WhenAll(dispositivosTask, clientesTask, piezasTask, periodoTask, saldoTask);

            var dispositivos = dispositivosTask.Result;
            var periodo = periodoTask.Result;
            SaldoCaja = saldoTask.Result;
            // A part counts as low stock when it is at or below its minimum, equal included.
            StockBajo = piezasTask.Result.Count(p => p.StockActual <= p.StockMinimo);

            // The order matters. CalcularTaller sets the counts that CalcularFintech prints, and
            // CalcularFinanzas sets IngresosMes, which CalcularFintech compares and uses as a
            // guard.
            CalcularTaller(dispositivos, hoy);
            var (ventasDia, utilidadDia) = CalcularFinanzas(periodo, inicio, inicioMes, hoy);
            CalcularKpis(dispositivos, ventasDia, utilidadDia, inicio, hoy);
            CalcularMasVendidos(periodo, hoy);

            // Clients without an Id are left out. A repeated Id makes ToDictionary throw, and the
            // catch reports that as a load error.
            var clientesPorId = clientesTask.Result.Where(c => c.Id.HasValue)
                .ToDictionary(c => c.Id!.Value, c => c.Nombre);
            UltimosDispositivos.Clear();
            // The first six devices in the order the repository returns them; an unknown client id
            // shows "Sin cliente".
            foreach (var d in dispositivos.Take(6))
            {
                clientesPorId.TryGetValue(d.ClienteId, out var nombre);
                UltimosDispositivos.Add(new DispositivoResumen(d, nombre ?? "Sin cliente"));
            }

            CalcularFintech(dispositivos, clientesTask.Result, periodo, inicio, hoy);
        }
        catch (Exception ex)
        {
            // Only the message is shown. Collections filled before the failure keep whatever they
            // held.
            ErrorMessage = "No se pudo cargar el inicio: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static async Task<T?> Intentar<T>(Func<Task<T>> accion)
    {
        // Any exception becomes default(T), which is null for the period and 0 for the cash
        // balance.
        try { return await accion(); }
        catch { return default; } // si un dato falla, el resto del panel igual se muestra.
    }

    /// <summary>Embudo de trabajo: recibidas → en proceso → listas → entregadas hoy.</summary>
    private void CalcularTaller(List<Dispositivo> dispositivos, DateTime hoy)
    {
        PorRevisar = dispositivos.Count(d => d.Estado == "RECIBIDO");
        EnProceso = dispositivos.Count(d => d.Estado is "DIAGNOSTICO" or "REPARANDO");
        PorEntregar = dispositivos.Count(d => d.Estado == "TERMINADO");
        EntregadosHoy = dispositivos.Count(d =>
            d.Estado == "ENTREGADO" &&
            FechaLocal(d.FechaEntrega) is { } f && f.Date == hoy);
        OrdenesActivas = PorRevisar + EnProceso + PorEntregar;

        // Divides by at least 1, so with no active orders every fraction is 0 instead of NaN. With
        // 2 to review, 1 in process and 1 ready, the fractions are 0.5, 0.25 and 0.25.
        var baseEmbudo = Math.Max(1, OrdenesActivas);
        Taller.Clear();
        Taller.Add(new EstadoTaller("Por revisar", "Recibidas, sin diagnóstico", "\uE823", PorRevisar, (double)PorRevisar / baseEmbudo, "#0EA5E9", "RECIBIDO", IrADispositivosFiltradoCommand));
        Taller.Add(new EstadoTaller("En proceso", "Diagnóstico o reparación", "\uE90F", EnProceso, (double)EnProceso / baseEmbudo, "#F59E0B", "EN_PROCESO", IrADispositivosFiltradoCommand));
        Taller.Add(new EstadoTaller("Listas para entregar", "Esperando al cliente", "\uE73E", PorEntregar, (double)PorEntregar / baseEmbudo, "#22C55E", "TERMINADO", IrADispositivosFiltradoCommand));
        // Deliveries are outside the active total, so their bar fraction is fixed at 0.
        Taller.Add(new EstadoTaller("Entregadas hoy", "Cerradas en el día", "\uE7C1", EntregadosHoy, 0, "#8B5CF6", "ENTREGADO", IrADispositivosFiltradoCommand));
    }

    /// <summary>
    /// Reparte el periodo por día y por mes, y devuelve la serie de los últimos 30 días
    /// que dibuja la tarjeta "Ventas por día".
    /// </summary>
    private (double[] ventas, double[] utilidad) CalcularFinanzas(PeriodoData? periodo, DateTime inicio, DateTime inicioMes, DateTime hoy)
    {
        // One slot per local day from inicio to today inclusive, so the last slot is always today.
        // Because inicio is at most today minus 29, there are always at least 30 slots.
        var dias = (hoy - inicio).Days + 1;
        var ventas = new double[dias];
        var utilidad = new double[dias];
        double repMes = 0, tiendaMes = 0, otrosMes = 0, utilMes = 0;

        // Adds one movement to its day slot. A missing date or a date outside the window is
        // skipped. If the day falls in the current month, the income goes to the source total
        // through the callback and the profit to utilMes.
        void Acumular(DateTime? fechaLocal, double venta, double util, Action<double>? alMes = null)
        {
            if (fechaLocal is not { } f) return;
            var idx = (f.Date - inicio).Days;
            // Dates after today are dropped here as well, since their index passes the last slot.
            if (idx < 0 || idx >= dias) return;
            ventas[idx] += venta;
            utilidad[idx] += util;
            if (f.Date >= inicioMes)
            {
                alMes?.Invoke(venta);
                utilMes += util;
            }
        }

        double gastosMes = 0;
        if (periodo is not null)
        {
            foreach (var r in periodo.Reparaciones)
                Acumular(r.FechaEntrega.ToLocalTime(), r.TotalReparacion, r.Utilidad, v => repMes += v);

            foreach (var v in periodo.Ventas)
                Acumular(FechaLocal(v.Venta.FechaVenta),
                    v.Venta.Subtotal - v.Venta.Descuento,
                    v.Items.Count > 0 ? v.Items.Sum(i => i.Ganancia) : v.Venta.Total,
                    m => tiendaMes += m);

            foreach (var i in periodo.IngresosManuales.Where(m => !m.EsAportacion))
                Acumular(FechaLocal(i.Fecha), i.Monto, i.Monto, x => otrosMes += x);

            foreach (var g in periodo.Gastos)
            {
                // Expenses pass no callback, so they lower daily and monthly profit without
                // touching any income source.
                Acumular(FechaLocal(g.Fecha), 0, -g.Monto);
                // The expense total is collected separately because Acumular only adds to the
                // profit figures.
                if (FechaLocal(g.Fecha) is { } f && f.Date >= inicioMes && f.Date <= hoy)
                    gastosMes += g.Monto;
            }
        }

        // Assigning these raises the change hooks above, which refresh MargenMes and the negative
        // flags.
        IngresosMes = repMes + tiendaMes + otrosMes;
        UtilidadMes = utilMes;
        GastosMes = gastosMes;

        var mesNombre = hoy.ToString("MMMM", EsMx);
        TituloMes = $"Ingresos de {mesNombre}";

        SegmentosMes.Clear();
        LeyendaMes.Clear();
        foreach (var (nombre, monto, color) in new[]
        {
            ("Reparaciones", repMes, "#3B82F6"),
            ("Tienda", tiendaMes, "#F5B82E"),
            ("Otros ingresos", otrosMes, "#94A3B8"),
        })
        {
            var brocha = Brocha(color);
            SegmentosMes.Add(new SegmentoBarra(nombre, monto, brocha));
            LeyendaMes.Add(new LeyendaSegmento(nombre, MonedaMxConverter.Formatear(monto),
                IngresosMes > 0 ? $"{monto / IngresosMes:P0}" : "—", brocha));
        }

        // Serie de los últimos 30 días.
        Ventas30.Clear();
        Utilidad30.Clear();
        Etiquetas30.Clear();
        // Keeps the last 30 slots. With 38 slots the loop runs from index 8 to 37, ending on
        // today.
        for (var i = Math.Max(0, dias - 30); i < dias; i++)
        {
            Ventas30.Add(ventas[i]);
            Utilidad30.Add(utilidad[i]);
            Etiquetas30.Add(inicio.AddDays(i).ToString("d MMM", EsMx));
        }
        Ventas30Total = Ventas30.Sum();
        Utilidad30Total = Utilidad30.Sum();
        // The chart is shown if any day has sales or profit. An expense alone makes profit
        // non-zero and is enough.
        HayVentas30 = Ventas30.Any(v => v != 0) || Utilidad30.Any(v => v != 0);

        // Index ^1 is today's slot, so these hold today's sales and profit.
        VentasHoy = ventas[^1];
        GananciaHoy = utilidad[^1];

        return (ventas, utilidad);
    }

    /// <summary>Cuatro tarjetas de KPI, cada una con su gráfica de tendencia.</summary>
    private void CalcularKpis(List<Dispositivo> dispositivos, double[] ventasDia, double[] utilidadDia, DateTime inicio, DateTime hoy)
    {
        var ingresos7 = new double[7];
        var entregas7 = new double[7];
        foreach (var d in dispositivos)
        {
            if (FechaLocal(d.FechaIngreso) is { } ingreso)
            {
                var idx = (hoy - ingreso.Date).Days;
                // Index 6 is today and index 0 is six days ago; future or older intake dates are
                // skipped by the range check.
                if (idx is >= 0 and < 7) ingresos7[6 - (hoy - ingreso.Date).Days]++;
            }
            // Only orders whose state is delivered and whose delivery date parses count toward the
            // delivery trend.
            if (d.Estado == "ENTREGADO" && FechaLocal(d.FechaEntrega) is { } entrega)
            {
                var idx = (hoy - entrega.Date).Days;
                if (idx is >= 0 and < 7) entregas7[6 - (hoy - entrega.Date).Days]++;
            }
        }

        Kpis.Clear();
        // The two money cards show the last 7 daily values taken from the series CalcularFinanzas
        // returned.
        Kpis.Add(KpiTendencia.Crear("Ventas hoy", "\uE8C7", Ultimos7(ventasDia), true, "VER_CAJA", IrAFinanzasCommand));
        Kpis.Add(KpiTendencia.Crear("Utilidad hoy", "\uE9D2", Ultimos7(utilidadDia), true, "VER_CAJA", IrAFinanzasCommand));
        Kpis.Add(KpiTendencia.Crear("Órdenes hoy", "\uE8EA", ingresos7, false, "VER_ORDENES", IrADispositivosCommand));
        Kpis.Add(KpiTendencia.Crear("Entregas hoy", "\uE7C1", entregas7, false, "VER_ORDENES", IrADispositivosCommand));
    }

    private static double[] Ultimos7(double[] serie)
    {
        // Returns the last seven values, or the whole series if it is shorter.
        var n = Math.Max(0, serie.Length - 7);
        return serie.Skip(n).ToArray();
    }

    private void CalcularMasVendidos(PeriodoData? periodo, DateTime hoy)
    {
        MasVendidos.Clear();
        if (periodo is null) return;
        // Only sales from the last 30 local days, today included, feed the ranking.
        var desde = hoy.AddDays(-29);

        // Los accesorios se agrupan por nombre, sin distinguir mayúsculas.
        var productos = periodo.Ventas
            .Select(v => (fecha: FechaLocal(v.Venta.FechaVenta), items: v.Items))
            .Where(x => x.fecha is { } f && f.Date >= desde)
            .SelectMany(x => x.items.Select(i => (Fecha: x.fecha!.Value.Date, Item: i)))
            .GroupBy(l => string.IsNullOrWhiteSpace(l.Item.NombreAccesorio)
                ? "(sin nombre)" : l.Item.NombreAccesorio.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Nombre = g.Key,
                Categoria = g.First().Item.CategoriaAccesorio,
                Ingresos = g.Sum(l => l.Item.PrecioUnitario * l.Item.Cantidad),
                Unidades = g.Sum(l => l.Item.Cantidad),
                Lineas = g.ToList(),
            });

        // Top five products by revenue from price times quantity; discounts and margins play no
        // part in the ranking.
        foreach (var p in productos.OrderByDescending(g => g.Ingresos).Take(5))
        {
            // Resultado diario de los últimos 14 días, para la mini gráfica por producto.
            var ventas = new double[14];
            foreach (var l in p.Lineas)
            {
                // Slot 13 is today and slot 0 is 13 days ago; lines older than that still count in
                // the totals but not in the mini chart.
                var idx = 13 - (hoy - l.Fecha).Days;
                if (idx is >= 0 and < 14)
                    ventas[idx] += l.Item.PrecioUnitario * l.Item.Cantidad;
            }
            MasVendidos.Add(ProductoTop.Crear(p.Nombre, p.Categoria, p.Ingresos, p.Unidades, ventas));
        }
    }
    /// <summary>Convierte una fecha ISO (UTC) a hora local; null si no se puede leer.</summary>
    private static DateTime? FechaLocal(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Strings without an offset are read as UTC and then shifted to local time. Anything
        // unparsable yields null, and callers skip those rows.
        return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var u) ? u.ToLocalTime() : null;
    }
    internal static SolidColorBrush Brocha(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush cannot be modified, and WPF lets it be shared across threads and used
        // more cheaply, which the static brushes rely on.
        b.Freeze();
        return b;
    }

    [RelayCommand]
    private void IrADispositivosFiltrado(string? estado) =>
        IrADispositivosFiltradoSolicitado?.Invoke(this, estado ?? string.Empty);

    [RelayCommand]
    private void NuevoCliente()
    {
        // If Sesion.Exigir refuses the permission key, no event is raised.
        if (!Sesion.Exigir("CREAR_CLIENTES")) return;
        NuevoClienteSolicitado?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand] private void IrAClientes() => IrAClientesSolicitado?.Invoke(this, EventArgs.Empty);
    [RelayCommand] private void IrADispositivos() => IrADispositivosSolicitado?.Invoke(this, EventArgs.Empty);
    [RelayCommand] private void IrAFinanzas() => IrAFinanzasSolicitado?.Invoke(this, EventArgs.Empty);
    [RelayCommand] private void IrACompras() => IrAComprasSolicitado?.Invoke(this, EventArgs.Empty);
    [RelayCommand] private void IrAAccesorios() => IrAAccesoriosSolicitado?.Invoke(this, EventArgs.Empty);

    // ========= Panel fintech: rangos, tendencias y datos adicionales =========
    [RelayCommand]
    private void CambiarRango(string? rango)
    {
        // An empty argument is ignored. Setting the same value again raises no change, so no
        // recalculation starts.
        if (string.IsNullOrEmpty(rango)) return;
        Rango = rango;
    }

    /// <summary>
    /// Cada reparación, venta, ingreso manual (sin aportaciones) y gasto con su día,
    /// cuánto ingreso aporta y cuánta utilidad deja.
    /// </summary>
    private static List<Movimiento> Movimientos(PeriodoData? periodo)
    {
        // Applies the same income and profit rules as CalcularFinanzas but keeps every date,
        // because range filtering happens later. Sales, manual income and expenses whose date
        // cannot be parsed are dropped.
        var filas = new List<Movimiento>();
        if (periodo is null) return filas;
        foreach (var r in periodo.Reparaciones)
            filas.Add(new Movimiento(r.FechaEntrega.ToLocalTime(), r.TotalReparacion, r.Utilidad, "Reparaciones"));
        foreach (var v in periodo.Ventas)
            if (FechaLocal(v.Venta.FechaVenta) is { } fv)
                filas.Add(new Movimiento(fv, v.Venta.Subtotal - v.Venta.Descuento,
                    v.Items.Count > 0 ? v.Items.Sum(i => i.Ganancia) : v.Venta.Total, "Tienda"));
        foreach (var i in periodo.IngresosManuales.Where(m => !m.EsAportacion))
            if (FechaLocal(i.Fecha) is { } ifecha) filas.Add(new Movimiento(ifecha, i.Monto, i.Monto, "Otros"));
        foreach (var g in periodo.Gastos)
            if (FechaLocal(g.Fecha) is { } gf) filas.Add(new Movimiento(gf, 0, -g.Monto, "Gasto"));
        return filas;
    }

    private void CalcularFintech(List<Dispositivo> dispositivos, List<Cliente> clientes,
        PeriodoData? periodo, DateTime inicio, DateTime hoy)
    {
        // Guardamos lo último que trajimos para no reconsultar al cambiar de rango.
        _periodoBase = periodo;
        _inicioBase = inicio;
        _periodosLargos.Clear();

        var movimientos = Movimientos(periodo);
        var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
        var inicioMesAnt = inicioMes.AddMonths(-1);
        // Same day offset in the previous month, used as the end of the comparison window. On the
        // 10th it ends on the previous month's 10th.
        var finComparable = inicioMesAnt.AddDays((hoy - inicioMes).Days);
        // When the previous month is shorter, the offset spills into this month, so it is clamped
        // to that month's last day. On the 30th after a 28-day month it becomes the 28th.
        if (finComparable >= inicioMes) finComparable = inicioMes.AddDays(-1); // mes de 28/29 días
        var diasMes = (hoy - inicioMes).Days + 1;

        // Órdenes recibidas: los 7 días recientes contra los 7 previos, con su tendencia.
        var ordenes14 = new double[14];
        foreach (var d in dispositivos)
            if (FechaLocal(d.FechaIngreso) is { } f && (hoy - f.Date).Days is >= 0 and < 14)
                ordenes14[13 - (hoy - f.Date).Days]++;
        // Compares the recent week (Skip(7)) against the prior week (Take(7)).
        var (tendOrd, posOrd) = Variacion(ordenes14.Skip(7).Sum(), ordenes14.Take(7).Sum());

        // Lo cotizado de cada orden, según su fecha de ingreso.
        var abiertos = dispositivos
            .Select(d => (fecha: FechaLocal(d.FechaIngreso), compromiso: d.CostoReparacion))
            .Where(x => x.fecha.HasValue)
            .Select(x => (fecha: x.fecha!.Value, valor: x.compromiso))
            .ToList();

        // Serie diaria del mes en curso para la mini gráfica de cada tarjeta.
        double[] Serie(IEnumerable<(DateTime fecha, double valor)> datos)
        {
            // One slot per day of the current month up to today; values outside that span are
            // ignored.
            var serie = new double[diasMes];
            foreach (var (fecha, valor) in datos)
                if (EnMes(fecha)) serie[(fecha.Date - inicioMes).Days] += valor;
            return serie;
        }
        bool EnMes(DateTime f) => f.Date >= inicioMes && f.Date <= hoy;
        bool EnMesAnterior(DateTime f) => f.Date >= inicioMesAnt && f.Date <= finComparable;

        var compromisoMes = abiertos.Where(x => EnMes(x.fecha)).Sum(x => x.valor);
        // Month-to-date against the same number of days last month, so partial months are compared
        // fairly.
        var compromisoAnt = abiertos.Where(x => EnMesAnterior(x.fecha)).Sum(x => x.valor);
        var recibidasMes = abiertos.Count(x => EnMes(x.fecha));
        var (tendComp, posComp) = Variacion(compromisoMes, compromisoAnt);

        var ingresosAnt = movimientos.Where(m => EnMesAnterior(m.Fecha)).Sum(m => m.Ingreso);
        // IngresosMes was set by CalcularFinanzas earlier in the same load.
        var (tendIng, posIng) = Variacion(IngresosMes, ingresosAnt);

        // Clientes nuevos: ignora los que no traen fecha (no inventa).
        var conFecha = clientes.Select(c => new { c, f = FechaLocal(string.IsNullOrWhiteSpace(c.FechaCreacion) ? c.CreatedAt : c.FechaCreacion) })
            .Where(x => x.f.HasValue).Select(x => x.f!.Value).ToList();
        var nuevosMes = conFecha.Count(EnMes);
        var nuevosAnt = conFecha.Count(EnMesAnterior);
        var (tendCli, posCli) = Variacion(nuevosMes, nuevosAnt);

        var mes = hoy.ToString("MMMM", EsMx);

        KpisPrincipales.Clear();
        KpisPrincipales.Add(new KpiPrincipal(
            "Órdenes abiertas", "\uE8EA", OrdenesActivas.ToString("0"), tendOrd, posOrd, ordenes14,
            $"{PorRevisar} por revisar · {PorEntregar} listas",
            TipoEstado.Info, IrADispositivosCommand, "VER_ORDENES"));
        KpisPrincipales.Add(new KpiPrincipal(
            $"Cotizado en {mes}", "\uE8A5",
            MonedaMxConverter.Formatear(compromisoMes), tendComp, posComp, Serie(abiertos),
            recibidasMes != 1 ? $"{recibidasMes} órdenes recibidas" : "1 orden recibida",
            TipoEstado.Primary, IrADispositivosCommand, "VER_ORDENES"));
        KpisPrincipales.Add(new KpiPrincipal(
            $"Ingresos de {mes}", "\uE8C7",
            MonedaMxConverter.Formatear(IngresosMes), tendIng, posIng,
            Serie(movimientos.Select(m => (m.Fecha, m.Ingreso))), "vs. mismo periodo del mes pasado",
            TipoEstado.Success, IrAFinanzasCommand, "VER_CAJA"));
        KpisPrincipales.Add(new KpiPrincipal(
            "Clientes nuevos", "\uE8FA",
            nuevosMes.ToString("0"), tendCli, posCli,
            Serie(conFecha.Select(f => (f, 1.0))), $"{clientes.Count} en total",
            TipoEstado.Purple, IrAClientesCommand, "VER_CLIENTES"));

        // ----- Tarjeta: órdenes por cobrar (saldo pendiente; primero las terminadas) -----
        var nombrePorCliente = clientes.Where(c => c.Id.HasValue)
            .ToDictionary(c => c.Id!.Value, c => c.Nombre);
        // Only open states count, and only balances above half a cent. Finished orders sort first,
        // because true ranks above false in descending order, then the larger balances.
        var porCobrar = dispositivos
            .Where(d => d.Estado is "RECIBIDO" or "DIAGNOSTICO" or "REPARANDO" or "TERMINADO")
            .Where(d => d.CostoReparacion - d.Anticipo > 0.004)
            .OrderByDescending(d => d.Estado == "TERMINADO")
            .ThenByDescending(d => d.CostoReparacion - d.Anticipo)
            .ToList();
        // The total covers every order with a pending balance, while the list shows only the first
        // six.
        TotalPorCobrar = MonedaMxConverter.Formatear(porCobrar.Sum(d => d.CostoReparacion - d.Anticipo));
        PorCobrar.Clear();
        foreach (var d in porCobrar.Take(6))
        {
            PorCobrar.Add(new DispositivoResumen(d, nombrePorCliente.TryGetValue(d.ClienteId, out var n) ? n : "Sin cliente"));
        }
        var paletaCli = new[] { "#3B82F6", "#14B8A6", "#22C55E", "#A78BFA", "#F472B6" };

        UltimosClientes.Clear();
        var recientes = clientes.Select(c => new { c, f = FechaLocal(string.IsNullOrWhiteSpace(c.FechaCreacion) ? c.CreatedAt : c.FechaCreacion) })
             .OrderByDescending(x => x.f ?? DateTime.MinValue).Take(5);
        var idx = 0;
        foreach (var x in recientes)
            UltimosClientes.Add(new ClienteReciente(x.c.Nombre,
                string.IsNullOrWhiteSpace(x.c.Telefono) ? x.c.Correo : x.c.Telefono,
                x.f is { } f ? Relativa(f) : string.Empty,
                Brocha(paletaCli[idx++ % paletaCli.Length])));

        // ----- Tarjeta: de dónde vienen los ingresos del mes -----
        ResumenCategorias.Clear();
        // Current-month income grouped by source, without expenses.
        var porFuente = movimientos.Where(m => EnMes(m.Fecha) && m.Fuente != "Gasto").GroupBy(m => m.Fuente)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Ingreso));
        // The floor of 0.01 keeps the division finite. Shares are shown only when IngresosMes is
        // positive.
        var totalFuente = Math.Max(0.01, porFuente.Values.Sum());
        foreach (var (etiq, color) in new[] { ("Reparaciones", ColorReparaciones), ("Tienda", ColorTienda), ("Otros", ColorOtros) })
        {
            var monto = porFuente.TryGetValue(etiq, out var m) ? m : 0;
            ResumenCategorias.Add(new CategoriaResumen(etiq, MonedaMxConverter.Formatear(monto),
                IngresosMes > 0 ? (monto / totalFuente).ToString("P0", EsMx).Replace(" ", "") : "0%",
                IngresosMes > 0 ? monto / totalFuente : 0, color));
        }
        // Los otros gráficos deben abarcar el rango elegido, no solo el mes actual.
        _ = RecalcularRangoAsync();
    }

    /// <summary>Antes vs. después, como porcentaje con su signo.</summary>
    private static (string delta, bool? positivo) Variacion(double actual, double anterior)
    {
        // With no previous value, the result is "0%" if both are zero and "Nuevo" (marked
        // positive) otherwise. This avoids dividing by zero.
        if (anterior == 0) return actual == 0 ? ("0%", null) : ("Nuevo", true);
        // Divides by the absolute value, so the sign follows the direction of change even when the
        // previous value is negative. For example, 150 against 100 gives "+50%".
        var p = (actual - anterior) / Math.Abs(anterior);
        return ((p >= 0 ? "+" : "") + p.ToString("P0", EsMx).Replace(" ", ""), p >= 0);
    }

    private static string Relativa(DateTime f)
    {
        var d = DateTime.Now - f;
        // Under 1 hour shows "a moment ago". Under 24 hours shows whole hours. Under 2 days shows
        // "yesterday". Under 7 days shows whole days. Older dates show day and short month.
        if (d.TotalHours < 1) return "hace un momento";
        if (d.TotalHours < 24) return $"hace {(int)d.TotalHours} h";
        if (d.TotalDays < 2) return "ayer";
        if (d.TotalDays < 7) return $"hace {(int)d.TotalDays} días";
        return f.ToString("d MMM", EsMx);
    }

    /// <summary>Gráficas y totales del periodo elegido, con su tendencia contra el periodo anterior.</summary>
    private async Task RecalcularRangoAsync()
    {
        var hoy = DateTime.Today;
        // Rango is copied so the whole run uses one value even if the user switches range
        // meanwhile.
        var rango = Rango;
        // Start of the window for each range code. Any unlisted code is treated as the last 30
        // days.
        var (desde, descripcion) = rango switch
        {
            "HOY" => (hoy, "Hoy, por hora"),
            "7D" => (hoy.AddDays(-6), "Últimos 7 días"),
            "6M" => (hoy.AddMonths(-6).AddDays(1), "Últimos 6 meses, por semana"),
            "ANIO" => (new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-11), "Últimos 12 meses"),
            "TODO" => (new DateTime(2000, 1, 1), "Todo el historial, por mes"),
            _ => (hoy.AddDays(-29), "Últimos 30 días"),
        };
        var largo = (hoy - desde).Days + 1;
        var desdeAnterior = rango == "TODO" ? desde : desde.AddDays(-largo);
        // Si el rango pide más días de los ya cargados, se trae ese tramo desde la base de datos.
        var periodo = _periodoBase;
        // A database fetch is needed only when the comparison window starts before the loaded
        // data; otherwise the stored base period is re-bucketed.
        if (desdeAnterior < _inicioBase)
        {
            if (!_periodosLargos.TryGetValue(rango, out var grande))
            {
                CargandoRango = true;
                try
                {
                    // A failed fetch falls back to the base period. The fetched period is cached
                    // under its range code until the next full load.
                    grande = await _finanzas.ObtenerDatosPeriodoAsync(desdeAnterior.ToUniversalTime());
                    _periodosLargos[rango] = grande;
                }
                catch { grande = null; }
                finally { CargandoRango = false; }
            }
            periodo = grande ?? _periodoBase;
            // If the range changed during the await, this run stops and leaves drawing to the
            // newer call.
            if (Rango != rango) return; // el usuario ya eligió otro rango
        }
        var mv = Movimientos(periodo);

        // Eje X: por hora, por día, por semana o por mes.
        int n;
        Func<DateTime, int> indice;
        Func<int, string> etiqueta;
        switch (rango)
        {
            case "HOY":
                // One slot per hour of today; movements from other days get index -1 and are
                // skipped.
                n = 24; indice = f => f.Date == hoy ? f.Hour : -1; etiqueta = i => $"{i}:00"; break;
            case "6M":
                // Weekly slots counted from desde. With a window of about 182 days, that is
                // ceil(182/7) = 26 weeks.
                n = (int)Math.Ceiling(largo / 7.0);
                indice = f => (f.Date - desde).Days / 7;
                etiqueta = i => desde.AddDays(i * 7).ToString("d MMM", EsMx);
                break;
            case "ANIO":
                // Twelve monthly slots; the index is the month distance from desde's month.
                n = 12; indice = f => (f.Year - desde.Year) * 12 + f.Month - desde.Month;
                etiqueta = i => desde.AddMonths(i).ToString("MMM yy", EsMx);
                break;
            case "TODO":
                // Desde el primer registro hasta hoy, un punto por mes (mínimo dos).
                DateTime primero = mv.Where(m => m.Ingreso != 0 || m.Utilidad != 0)
                    .Select(m => m.Fecha).DefaultIfEmpty(hoy).Min();
                var mes0 = new DateTime(primero.Year, primero.Month, 1);
                n = Math.Max(2, (hoy.Year - mes0.Year) * 12 + hoy.Month - mes0.Month + 1);
                indice = f => (f.Year - mes0.Year) * 12 + f.Month - mes0.Month;
                etiqueta = i => mes0.AddMonths(i).ToString("MMM yy", EsMx);
                break;
            default:
                n = largo;
                indice = f => (f.Date - desde).Days;
                etiqueta = i => { var d = desde.AddDays(i);
                    return d.ToString(rango == "7D" ? "ddd d" : "d MMM", EsMx); };
                break;
        }

        var barras = new double[n];
        var utilidades = new double[n];
        // Movimientos para la dona: el ingreso de cada fuente del periodo elegido.
        var porFuente = new Dictionary<string, double>();
        double anterior = 0;
        foreach (var m in mv)
        {
            // Income in the window just before desde feeds the comparison, and only those dates;
            // later movements are bucketed below.
            if (m.Fecha.Date >= desdeAnterior && m.Fecha.Date < desde) anterior += m.Ingreso;
            // Movements before desde or after today stay out of the bars.
            if (m.Fecha.Date < desde || m.Fecha.Date > hoy) continue;
            var i = indice(m.Fecha);
            if (i >= 0 && i < n)
            {
                barras[i] += m.Ingreso;
                utilidades[i] += m.Utilidad;
                // Donut amounts come only from movements that landed in a slot, and expenses are
                // excluded.
                if (m.Fuente != "Gasto") porFuente[m.Fuente] = porFuente.GetValueOrDefault(m.Fuente) + m.Ingreso;
            }
        }

        SerieRango.Clear();
        SerieRangoUtilidad.Clear();
        EtiquetasRango.Clear();
        for (var i = 0; i < n; i++) { SerieRango.Add(barras[i]); SerieRangoUtilidad.Add(utilidades[i]); EtiquetasRango.Add(etiqueta(i)); }

        DonaRango.Clear();
        LeyendaRango.Clear();
        // Only positive source totals count, and negative ones are shown as 0, so shares stay
        // between 0 and 100%.
        var totalDona = porFuente.Values.Where(m => m > 0).Sum();
        foreach (var (nombre, color) in new[] { ("Reparaciones", DonaReparaciones), ("Tienda", DonaTienda), ("Otros", DonaOtros) })
        {
            var monto = Math.Max(0, porFuente.GetValueOrDefault(nombre));
            DonaRango.Add(new SegmentoBarra(nombre, monto, color));
            LeyendaRango.Add(new CategoriaResumen(nombre, MonedaMxConverter.Formatear(monto),
                totalDona > 0 ? (monto / totalDona).ToString("P0", EsMx).Replace(" ", "") : "0%",
                totalDona > 0 ? monto / totalDona : 0, color));
        }

        EtiquetaRango = rango switch { "HOY" => "Hoy", "7D" => "7 días", "1M" => "30 días", "6M" => "6 meses", "ANIO" => "12 meses", _ => "Todo" };
        TotalRango = MonedaMxConverter.Formatear(barras.Sum());
        UtilidadRango = MonedaMxConverter.Formatear(utilidades.Sum());
        DescripcionRango = descripcion;
        if (rango == "TODO") { DeltaRango = null; DeltaRangoPositivo = null; }
        else
        {
            // The total shown in the bars is compared against the income of the equal-length
            // window before it.
            var (delta, positivo) = Variacion(barras.Sum(), anterior);
            DeltaRango = delta;
            DeltaRangoPositivo = positivo;
        }
    }

    // ---- Lista de órdenes con dos pestañas: recientes / por cobrar ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ListaOrdenes))]
    private bool _verPorCobrar;
    /// <summary>Lo que muestra la tarjeta de órdenes: todas o las que faltan por cobrar.</summary>
    public ObservableCollection<DispositivoResumen> ListaOrdenes => VerPorCobrar ? PorCobrar : UltimosDispositivos;
    [RelayCommand]
    private void MostrarOrdenes(string? cual) => VerPorCobrar = cual == "COBRAR";
}

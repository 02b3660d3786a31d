/*
 * Builds the figures for a metrics dashboard. CargarAsync reads the company currency, devices, the
 * financial data, clients and accessories. From these it sets money totals for the selected period
 * and for all time, and compares the period with one of equal length just before it. It also sets
 * device counts by state, rankings, recent orders, low stock, and a bucketed history scaled into
 * bar heights. Dinero depends on _moneda, which each load sets first. IsBusy and _periodoPendiente
 * together make a period change during a load trigger exactly one more load. Llenar refills the
 * bound collections in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Windows.App.ViewModels;

/// <summary>Panel de métricas.</summary>
public sealed partial class PanelViewModel : ObservableObject
{
    private readonly DispositivoRepository _dispositivos;
    private readonly FinanzasRepository _finanzas;
    private readonly ClienteRepository _clientes;
    private readonly AccesorioRepository _accesorios;
    private readonly CajaRepository _caja;
    private readonly EmpresaRepository _empresa;

    /// <summary>Moneda configurada (se aplica al cargar el panel).</summary>
    private string _moneda = "MXN";

    /// <summary>Indica que el período cambió durante una carga en curso.</summary>
    private bool _periodoPendiente;

    [ObservableProperty] private string _periodo = "MES";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _consejo;

    [ObservableProperty] private string _ventas = "$0.00";
    [ObservableProperty] private string _gastos = "$0.00";
    [ObservableProperty] private string _utilidad = "$0.00";
    [ObservableProperty] private string _saldoReal = "$0.00";
    [ObservableProperty] private string _variacion = string.Empty;
    [ObservableProperty] private bool _variacionPositiva = true;
    [ObservableProperty] private string _detalleVentas = string.Empty;
    [ObservableProperty] private int _pendientes;
    [ObservableProperty] private int _enProceso;
    [ObservableProperty] private int _terminadas;
    [ObservableProperty] private int _entregadasHoy;
    [ObservableProperty] private string _tiempoPromedio = "0.0 días";
    [ObservableProperty] private string _ventasHoy = "$0.00";
    [ObservableProperty] private string _saldoCaja = "$0.00";
    [ObservableProperty] private string _masVendido = "Sin ventas";
    [ObservableProperty] private string _tituloStockBajo = "Stock bajo (0)";
    [ObservableProperty] private int _clientesNuevosMes;
    [ObservableProperty] private int _ordenesPendientesCobro;
    [ObservableProperty] private string _clienteFrecuente = "Sin datos";

    public ObservableCollection<BarraReporte> BarrasVentasGastos { get; } = new();
    public ObservableCollection<BarraReporte> BarrasRepVentas { get; } = new();
    public ObservableCollection<FilaRanking> TopMarcas { get; } = new();
    public ObservableCollection<FilaRanking> StockBajo { get; } = new();
    public ObservableCollection<UltimaActividad> UltimasOrdenes { get; } = new();

    public ObservableCollection<double> VentasSerie { get; } = new();
    public ObservableCollection<double> GastosSerie { get; } = new();
    public ObservableCollection<double> RepSerie { get; } = new();
    public ObservableCollection<double> TiendaSerie { get; } = new();
    public ObservableCollection<string> EtiquetasSerie { get; } = new();

    private static readonly string[] Consejos =
    {
        "Ofrece garantía en tus reparaciones para fidelizar clientes.",
        "Registra cada gasto para conocer tu margen real.",
        "Actualiza el inventario mínimo cuando cambies de proveedor.",
        "Un cliente satisfecho recomienda tu negocio a 3 personas más.",
        "Revisa el tiempo promedio de reparación cada semana.",
        "Envía una notificación cuando un equipo esté listo para entregar.",
        "Analiza qué marca te genera más ingresos cada mes."
    };

    public PanelViewModel(DispositivoRepository dispositivos, FinanzasRepository finanzas, ClienteRepository clientes,
        AccesorioRepository accesorios, CajaRepository caja, EmpresaRepository empresa)
    {
        _dispositivos = dispositivos;
        _finanzas = finanzas;
        _clientes = clientes;
        _accesorios = accesorios;
        _caja = caja;
        _empresa = empresa;
        // Sunday (DayOfWeek 0) picks index 1, and Saturday (6) wraps to (6+1)%7 = 0. With seven
        // tips, each weekday shows a different one.
        Consejo = Consejos[((int)DateTime.Now.DayOfWeek + 1) % Consejos.Length];
    }

    /// <summary>
    /// Puts the currency symbol before an invariant N2 number, so 1234.5 becomes "1,234.50" after
    /// the symbol. It uses whatever _moneda the last load set.
    /// </summary>
    private string Dinero(double v) => PelriVik.Core.TaxCalculator.SimboloMoneda(_moneda) + v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The range is half-open, [a, b), so adjacent buckets never count the same record twice.
    /// </summary>
    private static bool EnRango(DateTime f, DateTime a, DateTime b) => f >= a && f < b;

    /// <summary>
    /// An order closes on its delivery date when one is set, and on its last update otherwise.
    /// </summary>
    private static DateTime FechaCierre(Dispositivo d) =>
        !string.IsNullOrEmpty(d.FechaEntrega) ? Fecha(d.FechaEntrega) : Fecha(d.FechaUltimaActualizacion);

    /// <summary>
    /// A string without an offset is taken as UTC and converted to local time. An unparseable
    /// string yields DateTime.MinValue, which the all-time ranges starting at MinValue still count
    /// but no later range does.
    /// </summary>
    private static DateTime Fecha(string iso)
    {
        return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var d)
            ? d.ToLocalTime()
            : DateTime.MinValue;
    }

    /// <summary>
    /// DIA starts at midnight today. SEMANA covers seven calendar days including today. Any other
    /// value starts at the first day of the current month.
    /// </summary>
    private DateTime InicioPeriodo() => Periodo switch
    {
        "DIA" => DateTime.Today,
        "SEMANA" => DateTime.Today.AddDays(-6),
        _ => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
    };

    [RelayCommand]
    private Task CambiarPeriodoAsync(string? p)
    {
        Periodo = p ?? "MES";
        // During a load, the CargarAsync call below returns at once, so the flag makes the running
        // load's finally block reload with the new Periodo.
        if (IsBusy)
        {
            _periodoPendiente = true;
        }
        return CargarAsync();
    }

    /// <summary>
    /// Raised with empty args by the IrAFinanzas command. Nothing happens when there are no
    /// subscribers.
    /// </summary>
    public event EventHandler? IrAFinanzasSolicitado;

    [RelayCommand]
    private void IrAFinanzas() => IrAFinanzasSolicitado?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task CargarAsync()
    {
        // A second load started while one is running is dropped; a period change made meanwhile
        // triggers one more load when the current one ends.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The configuration is read before anything is formatted, so every Dinero call in this
            // load uses its currency. A missing configuration or currency falls back to MXN.
            var configEmp = await _empresa.ObtenerConfigAsync();
            _moneda = configEmp?.Moneda ?? "MXN";
            var dispositivos = await _dispositivos.ListarAsync();
            // Trae un lote grande; las agregaciones por período se filtran en memoria.
            var datos = await _finanzas.ObtenerDatosPeriodoAsync(DateTime.MinValue);
            var clientes = await _clientes.ListarAsync();
            var accesorios = await _accesorios.ListarAsync();

            var inicio = InicioPeriodo();
            // The end is MaxValue, so future-dated records also count toward the current period.
            var fin = DateTime.MaxValue;

            // Vr is repair revenue by delivery date, Vt is shop sales net of discount, If is
            // manual income excluding contributions, and Gt is expenses. Up is repair profit. Uv
            // is sale profit: the sum of item gains, or the sale Total when a sale has no items.
            double Vr(DateTime a, DateTime b) => datos.Reparaciones.Where(r => EnRango(r.FechaEntrega.ToLocalTime(), a, b)).Sum(r => r.TotalReparacion);
            double Vt(DateTime a, DateTime b) => datos.Ventas.Where(v => EnRango(Fecha(v.Venta.FechaVenta), a, b)).Sum(v => v.Venta.Subtotal - v.Venta.Descuento);
            double If(DateTime a, DateTime b) => datos.IngresosManuales.Where(i => !i.EsAportacion && EnRango(Fecha(i.Fecha), a, b)).Sum(i => i.Monto);
            double Gt(DateTime a, DateTime b) => datos.Gastos.Where(g => EnRango(Fecha(g.Fecha), a, b)).Sum(g => g.Monto);
            double Up(DateTime a, DateTime b) => datos.Reparaciones.Where(r => EnRango(r.FechaEntrega.ToLocalTime(), a, b)).Sum(r => r.Utilidad);
            double Uv(DateTime a, DateTime b) => datos.Ventas.Where(v => EnRango(Fecha(v.Venta.FechaVenta), a, b)).Sum(v => v.Items.Count > 0 ? v.Items.Sum(i => i.Ganancia) : v.Venta.Total);

            Ventas = Dinero(Vr(inicio, fin) + Vt(inicio, fin) + If(inicio, fin));
            Gastos = Dinero(Gt(inicio, fin));
            // Profit counts manual income in full, because it has no cost side, and then subtracts
            // expenses.
            Utilidad = Dinero(Up(inicio, fin) + Uv(inicio, fin) + If(inicio, fin) - Gt(inicio, fin));
            // The all-time balance is revenue minus expenses, not profit minus expenses.
            SaldoReal = Dinero(Vr(DateTime.MinValue, fin) + Vt(DateTime.MinValue, fin) + If(DateTime.MinValue, fin) - Gt(DateTime.MinValue, fin));
            DetalleVentas = $"Reparaciones {Dinero(Vr(inicio, fin))} · Tienda {Dinero(Vt(inicio, fin))} · Otros {Dinero(If(inicio, fin))}";

            var ahora = DateTime.Now;
            // The comparison window has the same length, ending where the period starts. On the
            // 10th at 12:00 under MES, the 9.5 elapsed days are compared with the 9.5 days before
            // the 1st.
            var periodoPrevio = inicio - (ahora - inicio);
            var actual = Vr(inicio, ahora) + Vt(inicio, ahora) + If(inicio, ahora);
            var previo = Vr(periodoPrevio, inicio) + Vt(periodoPrevio, inicio) + If(periodoPrevio, inicio);
            // When the previous window has no revenue the change is 0, shown as "▲ 0.0%". With
            // 1500 now and 1000 before: (1500−1000)/1000·100 = 50, shown as "▲ 50.0%".
            var varPct = previo > 0 ? (actual - previo) / previo * 100 : 0;
            VariacionPositiva = varPct >= 0;
            Variacion = $"{(varPct >= 0 ? "▲" : "▼")} {Math.Abs(varPct):0.0}% vs. período anterior";

            Pendientes = dispositivos.Count(d => d.Estado == "RECIBIDO");
            // RECIBIDO devices are counted both here and in Pendientes.
            EnProceso = dispositivos.Count(d => d.Estado is "RECIBIDO" or "DIAGNOSTICO" or "REPARANDO");
            Terminadas = dispositivos.Count(d => d.Estado == "TERMINADO");
            EntregadasHoy = dispositivos.Count(d => d.Estado == "ENTREGADO" && FechaCierre(d) >= DateTime.Today);
            var entregados = dispositivos.Where(d => d.Estado == "ENTREGADO").ToList();
            // Average days from intake to close over delivered devices, or 0 when none have been
            // delivered.
            TiempoPromedio = $"{(entregados.Count == 0 ? 0 : entregados.Average(d => (FechaCierre(d) - Fecha(d.FechaIngreso)).TotalDays)):0.0} días";

            // Top marcas (más trabajadas).
            var topMarcasRaw = dispositivos.GroupBy(d => d.Marca).Select(g => (g.Key, (double)g.Count())).OrderByDescending(x => x.Item2).Take(5).ToList();
            // The floor of 1 avoids dividing by zero when there are no devices. Bar widths scale
            // to 220 for the top brand, so counts of 10 and 3 give 220 and 66, with a minimum of
            // 2.
            var maxMarca = Math.Max(1, topMarcasRaw.Select(m => m.Item2).DefaultIfEmpty(0).Max());
            Llenar(TopMarcas, topMarcasRaw.Select(m => new FilaRanking(m.Item1, $"{m.Item2:0} reparaciones", Math.Max(2, m.Item2 / maxMarca * 220))));

            // Últimas actividades.
            var nombres = clientes.Where(c => c.Id.HasValue).ToDictionary(c => c.Id!.Value, c => c.Nombre);
            // The six newest intakes. A missing client shows "—", and a state with no label shows
            // its raw code.
            Llenar(UltimasOrdenes, dispositivos.OrderByDescending(d => Fecha(d.FechaIngreso)).Take(6).Select(d => new UltimaActividad(
                (d.Marca + " " + d.Modelo).Trim(),
                nombres.GetValueOrDefault(d.ClienteId, "—"),
                PelriVik.Windows.App.Services.DocumentosOrden.EtiquetasEstado.GetValueOrDefault(d.Estado, d.Estado),
                Fecha(d.FechaIngreso).ToString("dd/MM HH:mm"), d.Tipo)));

            // Tarjetas operativas.
            VentasHoy = Dinero(Vt(DateTime.Today, fin));
            // A cash-balance failure shows zero instead of aborting the whole load.
            try { SaldoCaja = Dinero(await _caja.SaldoEfectivoActualAsync()); } catch { SaldoCaja = Dinero(0); }
            // The best seller is the item name with the greatest total quantity across all loaded
            // sales.
            MasVendido = datos.Ventas
                .SelectMany(v => v.Items)
                .GroupBy(i => i.NombreAccesorio)
                .OrderByDescending(g => g.Sum(i => i.Cantidad))
                .Select(g => g.Key)
                .FirstOrDefault() ?? "Sin ventas";
            // Only active accessories at or below their minimum count. The title shows the full
            // count, but only the first five are listed, with width 0.
            var bajos = accesorios.Where(a => a.Activo && a.Stock <= a.StockMinimo).ToList();
            TituloStockBajo = $"Stock bajo ({bajos.Count})";
            Llenar(StockBajo, bajos.Take(5).Select(a => new FilaRanking(a.Nombre, $"Stock: {a.Stock}", 0)));

            var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Always measured from the first day of the current month, independent of Periodo.
            ClientesNuevosMes = clientes.Count(c => Fecha(c.FechaCreacion) >= inicioMes);
            OrdenesPendientesCobro = Terminadas;
            // The cast to long? makes an empty device list give null rather than a default Id of
            // 0.
            var clienteTop = dispositivos.GroupBy(d => d.ClienteId).OrderByDescending(g => g.Count()).Select(g => (long?)g.Key).FirstOrDefault();
            ClienteFrecuente = clienteTop is null ? "Sin datos" : nombres.GetValueOrDefault(clienteTop.Value, "Desconocido");

            // Serie histórica real.
            var culture = new System.Globalization.CultureInfo("es-MX");
            var items = new System.Collections.Generic.List<(DateTime Desde, DateTime Hasta, string Etiqueta)>();
            if (Periodo == "DIA")
            {
                // DIA gives seven daily buckets ending today, labelled with the es-MX abbreviated
                // weekday without its trailing dot.
                for (int i = 6; i >= 0; i--)
                {
                    var d = DateTime.Today.AddDays(-i);
                    items.Add((d, d.AddDays(1), d.ToString("ddd", culture).TrimEnd('.')));
                }
            }
            else if (Periodo == "SEMANA")
            {
                // SEMANA gives six Sunday-start weeks, labelled S1 (oldest) to S6 (current). On a
                // Wednesday, the current bucket starts three days earlier.
                for (int i = 5; i >= 0; i--)
                {
                    var semanaI = DateTime.Today.AddDays(-7 * i);
                    var inicioS = semanaI.AddDays(-(int)semanaI.DayOfWeek);
                    items.Add((inicioS, inicioS.AddDays(7), $"S{6 - i}"));
                }
            }
            else
            {
                // Any other period gives six monthly buckets ending with the current month,
                // labelled with a capitalised abbreviated month name.
                for (int i = 5; i >= 0; i--)
                {
                    var mes = DateTime.Today.AddMonths(-i);
                    var inicioM = new DateTime(mes.Year, mes.Month, 1);
                    var etiquetaM = inicioM.ToString("MMM", culture).TrimEnd('.');
                    items.Add((inicioM, inicioM.AddMonths(1), char.ToUpper(etiquetaM[0]) + etiquetaM[1..]));
                }
            }

            var serie = items.Select(i => (i.Etiqueta, Vr(i.Desde, i.Hasta) + Vt(i.Desde, i.Hasta) + If(i.Desde, i.Hasta), Gt(i.Desde, i.Hasta))).ToList();
            // Bar heights scale to 120 for the largest revenue or expense figure. With a 3000
            // maximum, 1500 in expenses is 60 high. The floor of 1 keeps empty data from dividing
            // by zero.
            var maxVg = Math.Max(1, serie.Select(x => Math.Max(x.Item2, x.Item3)).DefaultIfEmpty(0).Max());
            Llenar(BarrasVentasGastos, serie.Select(x => new BarraReporte(x.Item1, x.Item2, x.Item3,
                x.Item2 / maxVg * 120, x.Item3 / maxVg * 120, Dinero(x.Item2))));
            // Repair and shop revenue are split per bucket, and each bar label shows their sum.
            var serieRep = items.Select(i => (i.Etiqueta, Vr(i.Desde, i.Hasta), Vt(i.Desde, i.Hasta))).ToList();
            var maxRv = Math.Max(1, serieRep.Select(x => Math.Max(x.Item2, x.Item3)).DefaultIfEmpty(0).Max());
            Llenar(BarrasRepVentas, serieRep.Select(x => new BarraReporte(x.Item1, x.Item2, x.Item3,
                x.Item2 / maxRv * 120, x.Item3 / maxRv * 120, Dinero(x.Item2 + x.Item3))));

            // The raw bucket values go out alongside the scaled bars for the line charts.
            Llenar(VentasSerie, serie.Select(x => x.Item2));
            Llenar(GastosSerie, serie.Select(x => x.Item3));
            Llenar(RepSerie, serieRep.Select(x => x.Item2));
            Llenar(TiendaSerie, serieRep.Select(x => x.Item3));
            Llenar(EtiquetasSerie, items.Select(i => i.Etiqueta));
        }
        catch (Exception ex)
        {
            // Any failure in the steps above leaves the figures from before it and shows this
            // message.
            ErrorMessage = "No se pudo cargar el panel: " + ex.Message;
        }
        finally
        {
            // IsBusy is cleared first, because the guard would otherwise drop the reload. The flag
            // is reset before awaiting, so a single change triggers exactly one extra load.
            IsBusy = false;
            if (_periodoPendiente)
            {
                _periodoPendiente = false;
                await CargarAsync();
            }
        }
    }

    /// <summary>
    /// The bound collection is cleared and refilled rather than replaced, so views keep the same
    /// instance. Each Add raises its own change notification.
    /// </summary>
    private static void Llenar<T>(ObservableCollection<T> destino, System.Collections.Generic.IEnumerable<T> origen)
    {
        destino.Clear();
        foreach (var x in origen)
        {
            destino.Add(x);
        }
    }
}

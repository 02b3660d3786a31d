/*
 * Computes finance figures for a period from the synced local database, covering repairs, store
 * sales, manual income, expenses and purchases. Each public async entry point refreshes the local
 * store first and then runs synchronous queries that filter by a half-open UTC range. Repairs are
 * delivered devices with their order parts, sales are joined to their items, and all of it feeds
 * ConstruirResumen. Chart methods split a span into intervals and build one summary per interval
 * after a single refresh. The static helpers turn local-calendar periods into UTC bounds.
 */
using System.Globalization;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Repositorio de Finanzas: ingresos y utilidad combinados de Reparaciones + Tienda + Otros menos gastos.
///
/// Fuente de ingresos y costos reales: los datos locales ya sincronizados.
/// </summary>
public sealed class FinanzasRepository
{
    /// <summary>
    /// Shared local store: supplies the Db that every query reads and the RefrescarAsync step that
    /// each public async method awaits before reading.
    /// </summary>
    private readonly AccesoLocal _local;

    public FinanzasRepository(SupabaseClientProvider provider, AuthService auth, AccesoLocal local)
    {
        _local = local;
    }

    // ---- Helpers sobre datos locales ----

    // Fechas guardadas en ISO-8601 UTC.
    private static DateTime? ParseFecha(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // AssumeUniversal plus AdjustToUniversal give a Utc-kind result even when the text has no
        // offset; blank or unparseable text yields null instead of throwing.
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    }

    /// <summary>
    /// Delivery date first, then last update, then DateTime.MinValue. A device with neither date
    /// only falls inside a range whose start is MinValue, as in the saldo call.
    /// </summary>
    private static DateTime FechaEfectiva(Dispositivo d) => ParseFecha(d.FechaEntrega) ?? ParseFecha(d.FechaUltimaActualizacion) ?? DateTime.MinValue;

    /// <summary>
    /// Half-open range: the start is included and the end excluded, so adjacent intervals never
    /// count a record twice; a null end leaves the range open.
    /// </summary>
    private static bool EnRango(DateTime fecha, DateTime inicio, DateTime? fin) =>
        fecha >= inicio && (fin == null || fecha < fin.Value);

    // ---- Lecturas locales ----

    private List<Dispositivo> DispositivosEntregadosEnRango(DateTime inicio, DateTime? fin) =>
        DispositivoRepository.Sync.Todos(_local.Db).Where(d =>
            d.DeletedAt == null && d.Estado == "ENTREGADO" && EnRango(FechaEfectiva(d), inicio, fin)).ToList();

    /// <summary>
    /// Returns early on an empty id set so the whole parts table is not scanned; duplicate ids
    /// collapse in the set.
    /// </summary>
    private List<PiezaOrden> PiezasOrdenDe(IEnumerable<long> dispositivoIds)
    {
        var ids = dispositivoIds.ToHashSet();
        if (ids.Count == 0) return new();
        return PiezaOrdenRepository.Sync.Todos(_local.Db).Where(p => ids.Contains(p.DispositivoId)).ToList();
    }

    /// <summary>
    /// Newest first, ordered by the ordinal order of the stored date text.
    /// </summary>
    private List<Venta> VentasEnRango(DateTime inicio, DateTime? fin) =>
        VentaRepository.Sync.Todos(_local.Db).Where(v =>
            v.DeletedAt == null && Fechas.EnRango(v.FechaVenta, inicio, fin))
            .OrderByDescending(v => v.FechaVenta, StringComparer.Ordinal).ToList();

    private List<VentaItem> ItemsDeVentas(IEnumerable<long> ventaIds)
    {
        var ids = ventaIds.ToHashSet();
        if (ids.Count == 0) return new();
        return VentaRepository.SyncItems.Todos(_local.Db).Where(i => ids.Contains(i.VentaId)).ToList();
    }

    private Dictionary<long, string> NombresClientes(IEnumerable<long> clienteIds)
    {
        var ids = clienteIds.ToHashSet();
        if (ids.Count == 0) return new();
        // Clients without an Id are skipped; if several share an Id, the first name found is kept
        // so ToDictionary cannot throw on duplicate keys.
        return ClienteRepository.Sync.Todos(_local.Db)
            .Where(c => c.Id is long id && ids.Contains(id))
            .GroupBy(c => c.Id!.Value)
            .ToDictionary(g => g.Key, g => g.First().Nombre);
    }

    // ---- Reparaciones ----

    // Se refresca antes de calcular. Mismo preámbulo en la tienda y en el resumen.
    public async Task<List<ReparacionResumen>> ObtenerReparacionesEnRangoAsync(DateTime inicio, DateTime? fin = null)
    {
        // Refresh before reading; the synchronous worker itself never refreshes.
        await _local.RefrescarAsync();
        return ReparacionesEnRango(inicio, fin);
    }

    private List<ReparacionResumen> ReparacionesEnRango(DateTime inicio, DateTime? fin)
    {
        var disps = DispositivosEntregadosEnRango(inicio, fin);
        // No delivered devices means no part or client lookups.
        if (disps.Count == 0) return new();

        var partes = PiezasOrdenDe(disps.Select(d => d.Id!.Value));
        var piezasPorDispositivo = partes.GroupBy(p => p.DispositivoId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Client ids of 0 or less are not looked up, so those repairs get a null client name.
        var clientesNombres = NombresClientes(disps.Where(d => d.ClienteId > 0).Select(d => d.ClienteId));

        return disps.Select(d =>
        {
            // A device with no parts gets an empty list, so both sums below are 0.
            piezasPorDispositivo.TryGetValue(d.Id!.Value, out var lps);
            var piezas = lps ?? new();
            var importePiezas = piezas.Sum(p => p.PrecioVenta * p.Cantidad);
            // Margin on parts: a part sold at 150 that cost 100, quantity 2, adds (150−100)×2 =
            // 100.
            var utilidadPiezas = piezas.Sum(p => (p.PrecioVenta - p.CostoUnitario) * p.Cantidad);

            var ingreso = d.CostoReparacion + importePiezas;
            // Cash actually taken is labour plus parts minus the debt left at delivery, floored at
            // zero: 500 + 2×150 = 800, debt 200 → 600; debt 900 → 0.
            var totalEfectivo = Math.Max(0.0, ingreso - d.DeudaEntrega);
            clientesNombres.TryGetValue(d.ClienteId, out var nombre);

            return new ReparacionResumen
            {
                DispositivoId = d.Id!.Value,
                ClienteNombre = nombre,
                Tipo = d.Tipo,
                Marca = d.Marca,
                Modelo = d.Modelo,
                FechaEntrega = FechaEfectiva(d),
                TotalReparacion = totalEfectivo,
                CostoReparacion = d.CostoReparacion,
                CostoMateriales = d.CostoMateriales,
                UtilidadPiezas = utilidadPiezas
            };
        }).OrderByDescending(r => r.FechaEntrega).ToList();
    }

    /// <summary>
    /// Parts are read again by device id and only those typed COMPRADA_PARA_ORDEN count, at cost ×
    /// quantity, giving the spend on parts bought for specific orders.
    /// </summary>
    private double CostoRepuestosEnRango(List<ReparacionResumen> reparaciones)
    {
        var ids = reparaciones.Select(r => r.DispositivoId);
        return PiezasOrdenDe(ids).Where(p => p.TipoPieza == "COMPRADA_PARA_ORDEN")
            .Sum(p => p.CostoUnitario * p.Cantidad);
    }

    // ---- Tienda ----

    public async Task<List<VentaConItems>> ObtenerVentasEnRangoAsync(DateTime inicio, DateTime? fin = null)
    {
        await _local.RefrescarAsync();
        return VentasConItemsEnRango(inicio, fin);
    }

    private List<VentaConItems> VentasConItemsEnRango(DateTime inicio, DateTime? fin)
    {
        var ventas = VentasEnRango(inicio, fin);
        if (ventas.Count == 0) return new();
        // Sales without an Id are kept in the result but not used to look up items.
        var items = ItemsDeVentas(ventas.Where(v => v.Id != null).Select(v => v.Id!.Value));
        var itemsPorVenta = items.GroupBy(i => i.VentaId).ToDictionary(g => g.Key, g => g.ToList());
        return ventas.Select(v =>
        {
            // A null Id looks up key 0; a sale with no matching items gets an empty Items list.
            itemsPorVenta.TryGetValue(v.Id.GetValueOrDefault(), out var its);
            return new VentaConItems { Venta = v, Items = its ?? new() };
        }).ToList();
    }

    private static double GananciaTienda(IEnumerable<VentaConItems> ventas) => ventas.Sum(vc => vc.Utilidad);

    // ---- Resumen agregado ----

    public async Task<ResumenFinanzas> ObtenerResumenAsync(DateTime inicio, DateTime? fin = null)
    {
        await _local.RefrescarAsync();
        return Resumen(inicio, fin);
    }

    /// <summary>
    /// Reads only local data with no refresh, so callers must refresh first; the bar chart depends
    /// on this to run it once per interval after a single refresh.
    /// </summary>
    private ResumenFinanzas Resumen(DateTime inicio, DateTime? fin)
    {
        var reparaciones = ReparacionesEnRango(inicio, fin);
        var costoRepuestos = CostoRepuestosEnRango(reparaciones);
        var ventas = VentasConItemsEnRango(inicio, fin);
        var ingresos = IngresosManualesEnRango(inicio, fin);
        var gastos = GastosEnRango(inicio, fin);
        return ConstruirResumen(reparaciones, costoRepuestos, ventas, ingresos, gastos);
    }

    // Todo el periodo con un solo refresco: resumen y listas de la misma lectura.
    public async Task<PeriodoData> ObtenerDatosPeriodoAsync(DateTime inicio, DateTime? fin = null)
    {
        await _local.RefrescarAsync();
        var reparaciones = ReparacionesEnRango(inicio, fin);
        var costoRepuestos = CostoRepuestosEnRango(reparaciones);
        var ventas = VentasConItemsEnRango(inicio, fin);
        var ingresos = IngresosManualesEnRango(inicio, fin);
        var gastos = GastosEnRango(inicio, fin);
        // Same steps as Resumen, but the lists behind the totals are returned too, so the screen
        // and the totals match.
        return new PeriodoData
        {
            Resumen = ConstruirResumen(reparaciones, costoRepuestos, ventas, ingresos, gastos),
            Reparaciones = reparaciones, Ventas = ventas, IngresosManuales = ingresos, Gastos = gastos
        };
    }

    private static ResumenFinanzas ConstruirResumen(List<ReparacionResumen> reparaciones, double costoRepuestos,
        List<VentaConItems> ventas, List<IngresoManual> ingresosManuales, List<Gasto> gastos)
    {
        // Store income is subtotal minus discount; tax is kept apart in TotalImpuestosTienda.
        var ingresosTienda = ventas.Sum(_ => _.Venta.Subtotal - _.Venta.Descuento);
        var totalGastos = gastos.Sum(_ => _.Monto);
        return new ResumenFinanzas
        {
            IngresosReparaciones = reparaciones.Sum(_ => _.TotalReparacion),
            IngresosTienda = ingresosTienda,
            IngresosManuales = ingresosManuales.Where(_ => !_.EsAportacion).Sum(_ => _.Monto),
            UtilidadReparaciones = reparaciones.Sum(_ => _.Utilidad),
            UtilidadTienda = GananciaTienda(ventas),
            CostoRepuestos = costoRepuestos,
            TotalGastos = totalGastos,
            TotalImpuestosTienda = ventas.Sum(_ => _.Venta.Impuesto)
        };
    }

    private List<IngresoManual> IngresosManualesEnRango(DateTime inicio, DateTime? fin) =>
        IngresoManualRepository.Sync.Todos(_local.Db).Where(i => Fechas.EnRango(i.Fecha, inicio, fin))
            .OrderByDescending(i => i.Fecha, StringComparer.Ordinal).ToList();

    private List<Gasto> GastosEnRango(DateTime inicio, DateTime? fin) =>
        GastoRepository.Sync.Todos(_local.Db).Where(g => Fechas.EnRango(g.Fecha, inicio, fin))
            .OrderByDescending(g => g.Fecha, StringComparer.Ordinal).ToList();

    // ---- Saldo real (Financiero) ----

    // Saldo real como flujo de caja:
    //   Saldo = ingresos totales − gastos − total de compras no borradas.
    public async Task<double> ObtenerSaldoRealAsync()
    {
        // Start at MinValue with no end, so the whole history is summed, including devices with no
        // usable date. Purchases are not filtered by date, only by deletion: income 10 000,
        // expenses 3 000, purchases 2 500 → 4 500.
        var f = await ObtenerResumenAsync(DateTime.MinValue);
        var totalCompras = CompraRepository.Sync.Todos(_local.Db).Where(c => c.DeletedAt == null)
            .Sum(c => c.Total);
        return f.IngresosTotal - f.TotalGastos - totalCompras;
    }

    // ---- Datos para gráfica (bar chart) ----

    public Task<List<BarDataPunto>> ObtenerBarDataAsync(PeriodoFinanzas periodo) =>
        ObtenerBarDataAsync(CalcularIntervalos(periodo));

    // Intervalos propios según cuánto abarque el rango: días, semanas o meses.
    public Task<List<BarDataPunto>> ObtenerBarDataRangoAsync(DateTime inicio, DateTime fin)
    {
        // Bucket size comes from the whole span: up to 10 days gives daily bars, up to 70 gives
        // weekly ones, and anything longer gives calendar months.
        var dias = (fin - inicio).TotalDays;
        var intervalos = new List<(DateTime Inicio, DateTime Fin, string Etiqueta)>();
        // If fin is not after inicio the loop never runs and the chart is empty.
        for (var c = inicio; c < fin;)
        {
            DateTime siguiente;
            if (dias <= 10) siguiente = c.AddDays(1);
            else if (dias <= 70) siguiente = c.AddDays(7);
            else siguiente = LocalAUtc(new DateTime(c.ToLocalTime().Year, c.ToLocalTime().Month, 1).AddMonths(1));
            // The last bucket is clipped to fin, so a 30-day range gives weekly buckets of 7, 7,
            // 7, 7 and 2 days.
            if (siguiente > fin) siguiente = fin;
            var etiqueta = dias > 70
                ? c.ToLocalTime().ToString("MMM", new CultureInfo("es-MX"))
                : c.ToLocalTime().ToString("dd/MM");
            intervalos.Add((c, siguiente, etiqueta));
            c = siguiente;
        }
        return ObtenerBarDataAsync(intervalos);
    }

    private async Task<List<BarDataPunto>> ObtenerBarDataAsync(List<(DateTime Inicio, DateTime Fin, string Etiqueta)> intervalos)
    {
        // One refresh for all intervals; each Resumen below reads the same refreshed data.
        await _local.RefrescarAsync();
        var puntos = new List<BarDataPunto>(intervalos.Count);
        foreach (var (inicio, fin, etiqueta) in intervalos)
        {
            var r = Resumen(inicio, fin);
            puntos.Add(new BarDataPunto { Etiqueta = etiqueta, Ingresos = r.IngresosTotal, Gastos = r.TotalGastos, Utilidad = r.UtilidadNeta });
        }
        return puntos;
    }

    /// <summary>
    /// The value is taken as local wall-clock time regardless of its kind, then converted, so local
    /// midnight becomes its UTC instant.
    /// </summary>
    private static DateTime LocalAUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    // Los días son calendario local: los límites se convierten a UTC.
    private static List<(DateTime Inicio, DateTime Fin, string Etiqueta)> CalcularIntervalos(PeriodoFinanzas periodo)
    {
        var ahora = DateTime.Today;
        var intervalos = new List<(DateTime, DateTime, string)>();
        switch (periodo)
        {
            case PeriodoFinanzas.Dia:
                // Seven daily bars ending with today.
                for (int i = 6; i >= 0; i--)
                {
                    var dia = ahora.AddDays(-i);
                    intervalos.Add((LocalAUtc(dia), LocalAUtc(dia.AddDays(1)), dia.ToString("dd/MM")));
                }
                break;
            case PeriodoFinanzas.Semana:
                // DayOfWeek counts Sunday as 0, so the week starts on the most recent Sunday; the
                // four bars are labelled S1 to S4, with S4 being the current week.
                var inicioSemana = ahora.AddDays(-(int)ahora.DayOfWeek);
                for (int i = 3; i >= 0; i--)
                {
                    var sem = inicioSemana.AddDays(-7 * i);
                    intervalos.Add((LocalAUtc(sem), LocalAUtc(sem.AddDays(7)), $"S{4 - i}"));
                }
                break;
            case PeriodoFinanzas.Mes:
            default:
                var inicioMes = new DateTime(ahora.Year, ahora.Month, 1);
                // Six calendar months, oldest first, ending with the current month and labelled
                // with es-MX month abbreviations.
                for (int i = 5; i >= 0; i--)
                {
                    var m = inicioMes.AddMonths(-i);
                    intervalos.Add((LocalAUtc(m), LocalAUtc(m.AddMonths(1)), m.ToString("MMM", new CultureInfo("es-MX"))));
                }
                break;
        }
        return intervalos;
    }

    // ---- Rango de fechas para cada período ----

    public static DateTime CalcularInicio(PeriodoFinanzas periodo)
    {
        var ahora = DateTime.Today; // inicio del día local
        DateTime inicio = periodo switch
        {
            PeriodoFinanzas.Dia => ahora,
            PeriodoFinanzas.Semana => ahora.AddDays(-6),
            PeriodoFinanzas.Mes or PeriodoFinanzas.Rango => new DateTime(ahora.Year, ahora.Month, 1),
            _ => ahora,
        };
        return LocalAUtc(inicio);
    }

    // Periodo inmediatamente anterior, con límites a medianoche local convertidos a UTC.
    public static (DateTime Inicio, DateTime Fin) CalcularRangoAnterior(PeriodoFinanzas periodo)
    {
        var ahora = DateTime.Today; // día local a medianoche
        switch (periodo)
        {
            case PeriodoFinanzas.Dia:
                return (LocalAUtc(ahora.AddDays(-1)), LocalAUtc(ahora));
            case PeriodoFinanzas.Semana:
                // The current week is today−6 up to now, so the previous one is [today−13,
                // today−6): if today is the 20th, that is the 7th up to but not including the
                // 14th.
                var lunes7 = ahora.AddDays(-6);
                return (LocalAUtc(lunes7.AddDays(-7)), LocalAUtc(lunes7));
            case PeriodoFinanzas.Mes:
            // Any other period, Rango included, compares with the previous calendar month: [first
            // of last month, first of this month).
            default:
                var primerDiaMes = new DateTime(ahora.Year, ahora.Month, 1);
                return (LocalAUtc(primerDiaMes.AddMonths(-1)), LocalAUtc(primerDiaMes));
        }
    }
}

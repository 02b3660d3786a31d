/*
 * Builds a list of accounts receivable per customer from repair orders that still owe on delivery,
 * credit sales and unpaid delivery notes. Calcular filters each source, groups it by customer id
 * and passes each customer's charges to Repartir. Repartir fits the orders and sales to the
 * customer's current balance and adds the delivery notes on top. Delivery notes with no registered
 * customer are grouped into customer records without an id. The result is sorted so the oldest
 * debts come first.
 */
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Core;

/// <summary>
/// Cuentas por cobrar: clientes con saldo a favor de la tienda.
/// Sale de lo que YA está en el sistema, sin capa aparte:
///   - deuda por órdenes de reparación pendientes de cobrar
///   - deuda por ventas a crédito (en tienda o en línea)
///   - remisiones no cobradas (pendientes o parciales)
/// Las remisiones de clientes sin registro también se listan, agrupadas por teléfono o nombre.
/// </summary>
public static class CuentasPorCobrar
{
    /// <summary>Días desde el cargo más viejo para considerarse moroso.</summary>
    public const int DiasMoroso = 60;

    public enum TipoCargo
    {
        Reparacion,
        Tienda,
        TiendaOnline,
        Remision,
        SinDetalle
    }

    public sealed record Cargo(
        TipoCargo Tipo,
        string Descripcion,
        double Monto,
        DateTime? Fecha,
        long? DispositivoId = null,
        long? VentaId = null,
        string? Folio = null)
    {
        public string TipoTexto => Tipo switch
        {
            TipoCargo.Reparacion => "Reparación",
            TipoCargo.Tienda => "Compra en tienda",
            TipoCargo.TiendaOnline => "Compra en línea",
            TipoCargo.Remision => $"Remisión {Folio}",
            _ => "Saldo anterior sin detalle"
        };

        public string FechaTexto => Fecha?.ToString("dd/MM/yyyy") ?? string.Empty;
    }

    public sealed class Cuenta
    {
        public required Cliente Cliente { get; init; }
        public required double Deuda { get; init; }
        public required IReadOnlyList<Cargo> Cargos { get; init; }
        public DateTime? Desde { get; init; }
        public int? Dias { get; init; }
        /// <summary>
        /// A null Dias counts as 0, so an account with no dated charge is never overdue.
        /// </summary>
        public bool Moroso => (Dias ?? 0) >= DiasMoroso;
        public double DeudaRemisiones { get; init; }
        public bool SinRegistro => Cliente.Id == null;
    }

    public static List<Cuenta> Calcular(
        IEnumerable<Cliente> clientes,
        IEnumerable<Dispositivo> dispositivos,
        IEnumerable<VentaConItems> ventas,
        DateTime? ahora = null,
        IEnumerable<Remision>? remisiones = null)
    {
        var regs = clientes.Where(c => c.Id != null).ToList();
        // The 0.009 limit treats amounts under one cent as zero, here and in every other
        // comparison.
        var rems = (remisiones ?? Enumerable.Empty<Remision>()).Where(r => r.DeletedAt == null && (r.Estado == "PENDIENTE" || r.Estado == "PARCIAL") && r.Saldo > 0.009).ToList();
        var registrados = regs.Select(c => c.Id!.Value).ToHashSet();
        var remisionesPorCliente = rems
            .Where(r => r.ClienteId != null && registrados.Contains(r.ClienteId.Value))
            .ToLookup(r => r.ClienteId!.Value);
        var hoy = ahora ?? DateTime.Now;
        var ordenes = dispositivos.Where(d => d.DeletedAt == null && d.DeudaEntrega > 0.009)
                                  .ToLookup(d => d.ClienteId);
        var creditos = ventas.Where(v => v.Venta.DeletedAt == null && v.Venta.ClienteId != null
                                         && VentaRepository.EsCredito(v.Venta))
                             .ToLookup(v => v.Venta.ClienteId!.Value);

        // Indexing an ILookup with a missing key returns an empty sequence. A customer with no
        // pending delivery notes therefore stays in the list only when DeudaActual is above a
        // cent.
        var result = regs.Where(c => c.DeudaActual > 0.009 || remisionesPorCliente[c.Id!.Value].Any()).Select(c =>
        {
            var id = c.Id!.Value;
            var cargos = new List<Cargo>();

            foreach (var d in ordenes[id])
            {
                var detalle = string.Join(" · ", new[] { d.NumeroOrden, (d.Marca + " " + d.Modelo).Trim() }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                cargos.Add(new Cargo(TipoCargo.Reparacion, detalle, d.DeudaEntrega,
                    Parsear(d.FechaEntrega) ?? Parsear(d.FechaIngreso), DispositivoId: d.Id));
            }

            foreach (var v in creditos[id])
            {
                var monto = VentaRepository.MontoCredito(v.Venta);
                // Credit sales whose credit amount is zero or negative add no charge.
                if (monto <= 0.009) continue;
                var detalle = v.Items.Count > 0
                    ? string.Join(", ", v.Items.Select(i => $"{i.Cantidad}× {i.NombreAccesorio}"))
                    : "Refacciones";
                cargos.Add(new Cargo(
                    VentaRepository.EsTiendaOnline(v.Venta) ? TipoCargo.TiendaOnline : TipoCargo.Tienda,
                    detalle, monto, Parsear(v.Venta.FechaVenta), VentaId: v.Venta.Id));
            }

            // Orders and credit sales go through Repartir to be fitted to DeudaActual. Delivery
            // notes are passed apart and are never capped.
            return Repartir(c, cargos, hoy, remisionesPorCliente[id].Select(CargoRemision).ToList());
        }).ToList();

        // Notes whose customer id is null or not among the registered customers go here. They are
        // grouped so that notes from the same person end up in one account.
        foreach (var g in rems.Where(r => r.ClienteId == null || !registrados.Contains(r.ClienteId!.Value))
                              .GroupBy(ClaveRemision))
        {
            var r = g.First();
            // The built customer has no Id, so the account reports SinRegistro.
            var c = new Cliente
            {
                Nombre = string.IsNullOrWhiteSpace(r.ClienteNombre) ? "Sin nombre" : r.ClienteNombre,
                Telefono = r.ClienteTelefono
            };
            result.Add(Repartir(c, new List<Cargo>(), hoy, g.Select(CargoRemision).ToList()));
        }

        // Accounts with no date sort as -1 days, so they go after all dated accounts. Ties are
        // broken by the higher total debt.
        return result.OrderByDescending(c => c.Dias ?? -1).ThenByDescending(c => c.Deuda).ToList();
    }

    private static Cargo CargoRemision(Remision r)
    {
        var items = r.LeerItems();
        var detalle = items.Count > 0
            ? string.Join(", ", items.Select(i => $"{i.Cantidad}× {i.Nombre}")) : r.Notas;
        return new Cargo(TipoCargo.Remision, detalle, r.Saldo, Parsear(r.Fecha), Folio: r.FolioTexto);
    }

    /// <summary>Misma persona si el teléfono (solo dígitos) coincide; si no, por nombre.</summary>
    private static string ClaveRemision(Remision r)
    {
        var tel = Digitos(r.ClienteTelefono);
        // For example "(55) 1234-5678" becomes "5512345678". With fewer than 7 digits the name,
        // trimmed and lower-cased, is the key.
        return tel.Length >= 7 ? tel : r.ClienteNombre.Trim().ToLowerInvariant();
    }

    private static string Digitos(string? s) => new((s ?? string.Empty).Where(char.IsDigit).ToArray());

    private static Cuenta Repartir(Cliente cliente, List<Cargo> cargos, DateTime hoy, List<Cargo> remisiones)
    {
        // Los cargos detallados cubren la deuda actual del más reciente al más viejo;
        // lo que no se pueda explicar se marca como saldo sin detalle.
        var restante = cliente.DeudaActual;
        var detallados = new List<Cargo>();
        // Charges with a null Fecha sort last when sorted from newest to oldest. For example, a
        // debt of 500 with charges of 300 (newest) and 400 gives 300 and 200. A debt of 800 with
        // the same charges gives 300, 400 and an undetailed 100.
        foreach (var cargo in cargos.OrderByDescending(c => c.Fecha))
        {
            // A zero or negative DeudaActual uses up none of the charges and adds no undetailed
            // balance.
            if (restante <= 0.009) break;
            var aporta = Math.Min(cargo.Monto, restante);
            detallados.Add(cargo with { Monto = aporta });
            restante -= aporta;
        }
        if (restante > 0.009)
            detallados.Add(new Cargo(TipoCargo.SinDetalle, string.Empty, restante, null));

        detallados.AddRange(remisiones);
        var cargosMostrados = remisiones.Sum(r => r.Monto);
        // DefaultIfEmpty gives DateTime.MinValue when no charge has a date, so the default checks
        // below mean "no date".
        var desde = detallados.Where(c => c.Fecha != null).Select(c => c.Fecha!.Value).DefaultIfEmpty()
                              .Min();

        return new Cuenta
        {
            Cliente = cliente,
            Deuda = Math.Max(0, cliente.DeudaActual) + cargosMostrados,
            DeudaRemisiones = cargosMostrados,
            Cargos = detallados.OrderBy(c => c.Fecha ?? DateTime.MinValue).ToList(),
            Desde = desde == default ? null : desde,
            Dias = desde == default ? null : Math.Max(0, (int)(hoy - desde).TotalDays)
        };
    }

    /// <summary>
    /// A null or unreadable text gives null. UTC or local dates are turned into local time, while
    /// dates with no kind are kept as they are.
    /// </summary>
    private static DateTime? Parsear(string? fecha)
        => DateTime.TryParse(fecha, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? (d.Kind == DateTimeKind.Unspecified ? d : d.ToLocalTime()) : null;
}

using System.Globalization;
using System.Text;
using PelriVik.Core;
using PelriVik.Core.Models;
using PelriVik.Core.Repositories;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Borrador de factura (CFDI 4.0) de una orden o una venta: la app no timbra, arma los datos que
/// pide el sistema de facturación del negocio (emisor, receptor, conceptos con sus claves del SAT,
/// método de pago y totales) en un archivo de texto y lo abre para copiarlos.
/// </summary>
public static class DatosFactura
{
    /// <summary>Una línea del borrador. <paramref name="EsServicio"/> elige clave y unidad de servicio.</summary>
    public sealed record Concepto(string Descripcion, double Cantidad, double PrecioUnitario, bool EsServicio = false);

    /// <summary>Lo fija la app: con él se releen los datos fiscales del cliente antes de armar el borrador.</summary>
    public static ClienteRepository? Clientes { get; set; }

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Sólo se factura si el negocio tiene un RFC válido.</summary>
    public static bool Disponible(EmpresaConfig? config) => config is not null && CatalogosSat.RfcValido(config.Rfc);

    public static async Task AbrirAsync(string referencia, DateTime fecha, IReadOnlyList<Concepto> conceptos,
        double descuento, Cliente? cliente, EmpresaConfig? config, bool esCredito)
    {
        if (!Disponible(config)) return;
        // Los datos fiscales pudieron cambiar en otra PC: se toma la copia más reciente.
        if (cliente?.Id is long id && Clientes is not null)
            cliente = await Clientes.ObtenerPorIdAsync(id) ?? cliente;

        var conRfc = cliente is not null && CatalogosSat.RfcValido(cliente.Rfc);
        var sb = new StringBuilder();
        sb.AppendLine($"BORRADOR DE FACTURA · {referencia}");
        sb.AppendLine($"Fecha de la operación: {fecha.ToString("dd/MM/yyyy HH:mm", Mx)}");
        sb.AppendLine();
        sb.AppendLine("EMISOR");
        sb.AppendLine($"  RFC: {config!.Rfc.Trim().ToUpperInvariant()}");
        sb.AppendLine($"  Nombre: {(string.IsNullOrWhiteSpace(config.RazonSocial) ? config.Nombre : config.RazonSocial)}");
        sb.AppendLine();
        sb.AppendLine("RECEPTOR");
        if (conRfc)
        {
            sb.AppendLine($"  RFC: {cliente!.Rfc!.Trim().ToUpperInvariant()}");
            sb.AppendLine($"  Nombre: {(string.IsNullOrWhiteSpace(cliente.RazonSocial) ? cliente.Nombre : cliente.RazonSocial)}");
            sb.AppendLine($"  Régimen fiscal: {CatalogosSat.Etiqueta(CatalogosSat.Regimenes, cliente.RegimenFiscal ?? string.Empty)}");
            sb.AppendLine($"  Código postal: {cliente.CodigoPostal}");
            sb.AppendLine($"  Uso del CFDI: {CatalogosSat.Etiqueta(CatalogosSat.UsosCfdi, cliente.UsoCfdi ?? "G03")}");
        }
        else
        {
            // Sin datos fiscales del cliente la factura va a público en general.
            sb.AppendLine($"  RFC: {CatalogosSat.RfcPublicoGeneral} (público en general)");
            sb.AppendLine("  Nombre: PUBLICO EN GENERAL");
            sb.AppendLine($"  Régimen fiscal: {CatalogosSat.Etiqueta(CatalogosSat.Regimenes, "616")}");
            sb.AppendLine($"  Uso del CFDI: {CatalogosSat.Etiqueta(CatalogosSat.UsosCfdi, "S01")}");
            if (cliente is not null) sb.AppendLine($"  (Cliente: {cliente.Nombre}, sin RFC registrado)");
        }
        sb.AppendLine();
        // A crédito el pago queda pendiente: PPD con forma "por definir".
        sb.AppendLine($"Método de pago: {CatalogosSat.Etiqueta(CatalogosSat.MetodosPago, esCredito ? "PPD" : "PUE")}");
        if (esCredito) sb.AppendLine($"Forma de pago: {CatalogosSat.Etiqueta(CatalogosSat.FormasPago, "99")}");
        sb.AppendLine();
        sb.AppendLine("CONCEPTOS");
        double importe = 0;
        foreach (var c in conceptos)
        {
            var total = c.Cantidad * c.PrecioUnitario;
            importe += total;
            sb.AppendLine($"  {c.Cantidad.ToString("0.##", Mx)} × {c.Descripcion}");
            sb.AppendLine($"    Clave: {(c.EsServicio ? CatalogosSat.ClaveServicio : CatalogosSat.ClaveProducto)}" +
                          $" · Unidad: {(c.EsServicio ? CatalogosSat.UnidadServicio : CatalogosSat.UnidadProducto)}" +
                          $" · Valor unitario: {c.PrecioUnitario.ToString("N2", Mx)} · Importe: {total.ToString("N2", Mx)}");
        }
        sb.AppendLine();
        var neto = Math.Max(0, importe - descuento);
        var tax = TaxCalculator.Calcular(neto, config.ImpuestoPorcentaje, config.PreciosIncluyenImpuesto);
        if (descuento > 0) sb.AppendLine($"Descuento: {descuento.ToString("N2", Mx)}");
        sb.AppendLine($"Subtotal: {tax.Subtotal.ToString("N2", Mx)}");
        if (tax.Impuesto > 0) sb.AppendLine($"{(string.IsNullOrWhiteSpace(config.ImpuestoNombre) ? "Impuesto" : config.ImpuestoNombre)}: {tax.Impuesto.ToString("N2", Mx)}");
        sb.AppendLine($"Total: {tax.Total.ToString("N2", Mx)} {config.Moneda}");

        var nombre = new string(referencia.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        var ruta = Path.Combine(ConfiguracionLocal.CarpetaDocumentos(), $"factura_{nombre}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        await File.WriteAllTextAsync(ruta, sb.ToString(), Encoding.UTF8);
        Compartir.Abrir(ruta);
    }
}

/*
 * Immutable record of the company details printed on quotes and sales notes; optional settings
 * default to a detailed quote, an 80mm ticket and warranty text on both ticket and note.
 */
using PelriVik.Core.Models;
using Microsoft.Win32;
using SkiaSharp;

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Datos de la empresa que aparecen impresos en cotizaciones y notas de venta.
/// </summary>
public sealed record DatosEmpresaDocumento(
    string NombreEmpresa,
    string Moneda,
    string ImpuestoNombre,
    string ImpuestoPorcentaje,
    bool PreciosIncluyenImpuesto,
    string PoliticaGarantia,
    byte[]? LogoPng,
    IReadOnlyList<RedSocialNegocio> RedesSociales,
    bool CotizacionDesglosada = true,
    string TextoIntroSocial = "",
    string TicketAncho = "80mm",
    bool GarantiaEnTicket = true,
    bool GarantiaEnNota = true,
    string TicketGracias = "")
{
    /// <summary>
    /// Returns TicketGracias trimmed, or the caller's default when it is null, empty or whitespace;
    /// for example, "  Thanks " gives "Thanks".
    /// </summary>
    public string Gracias(string predeterminado) =>
        string.IsNullOrWhiteSpace(TicketGracias) ? predeterminado : TicketGracias.Trim();
}

using System.Globalization;

namespace PelriVik.Core;

/// <summary>
/// Porcentaje + incluye-impuesto + moneda: la parte que se puede sacar fuera de la
/// interfaz y probar sola. Lo ocupan las ventas, las reparaciones y los reportes.
/// </summary>
/// <remarks>
/// El porcentaje se parsea solo (trim + coma decimal); si no es un número o no es
/// positivo, no hay impuesto. El símbolo sale del código de moneda; cualquier otro
/// código se muestra como pesos.
/// </remarks>
public static class TaxCalculator
{
    public readonly record struct TaxResult(double Subtotal, double Impuesto, double Total);

    private static double? Porcentaje(string porcentaje)
    {
        // The comma becomes a dot so "16,5" parses. NumberStyles.Any also admits thousands
        // separators and currency signs, so some odd inputs still parse.
        if (!double.TryParse(porcentaje.Trim().Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double p))
            return null;
        return p;
    }

    /// <summary>
    /// <paramref name="incluyeImpuesto"/>: cuando el precio ya lo lleva dentro se le
    /// quita al total; si no, se le suma encima.
    /// </summary>
    public static TaxResult Calcular(double monto, string porcentaje, bool incluyeImpuesto)
    {
        double? p = Porcentaje(porcentaje);
        // A missing, unreadable, zero or negative rate gives tax 0 and total equal to the amount.
        if (p is null or <= 0)
            return new TaxResult(monto, 0, monto);

        if (incluyeImpuesto)
        {
            // Extracts the tax already included. For example, 116 at 16% gives subtotal 100 and
            // tax 16, and the total stays 116.
            double subtotal = monto / (1 + p.Value / 100.0);
            return new TaxResult(subtotal, monto - subtotal, monto);
        }

        // Adds tax on top. For example, 100 at 16% gives tax 16 and total 116.
        double impuesto = monto * p.Value / 100.0;
        return new TaxResult(monto, impuesto, monto + impuesto);
    }

    /// <summary>Si hay que pintar el desglose de una vez.</summary>
    public static bool Activo(string porcentaje) => Porcentaje(porcentaje) is > 0;

    /// <summary>USD sí, pero «US$» y no «$» pelado: sin esto un dólar se lee como pesos
    /// y es la confusión más fácil del negocio. (S63)</summary>
    public static string SimboloMoneda(string moneda) => moneda switch
    {
        "USD" => "US$",
        "EUR" => "€",
        _ => "$",
    };
}

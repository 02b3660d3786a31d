using PelriVik.Core.Models;

namespace PelriVik.Core;

/// <summary>
/// Lo que tiene de difícil el programa de puntos, aislado de Supabase para poderlo probar
/// sin red.
///
/// El cálculo obedece a <c>pelrivik_programa_puntos</c> de la base: ahí quedó
/// <c>floor(t / m) × floor(c)</c>. Mandan sus invariantes: 0 si <c>m ≤ 0</c>, 0 si
/// <c>c ≤ 0</c> y 0 si el total no es positivo.
///
/// Los puntos se anotan por año (<c>puntos_emitidos_anio</c>) y solo cuentan los del año en
/// curso. Como la base guarda el año, un saldo del año pasado deja de contar el 1 de enero
/// sin que nadie tenga que recorrer las tarjetas a fin de año.
/// </summary>
public static class Puntos
{
    public const string ModoFijo = "FIJO";
    public const string ModoMonto = "MONTO";
    public const string ModoNinguno = "NINGUNO";

    // ─── Lo que gana una tarjeta al cerrar ──────────────────────────────────────

    public static double Calcular(string modo, double cantidad, double monto, double total)
    {
        // A non-positive total or quantity gives 0 points in every mode.
        if (total <= 0 || cantidad <= 0) return 0;
        return modo switch
        {
            ModoFijo => Math.Floor(cantidad),
            ModoMonto => monto > 0 ? Math.Floor(total / monto) * Math.Floor(cantidad) : 0,
            _ => 0,
        };
    }

    /// <summary>Nunca puntúa sin el programa activo.</summary>
    public static double PorReparacion(EmpresaConfig? c, double total) => c is null || !c.PuntosActivo
        ? 0 : Calcular(c.PuntosRepModo, c.PuntosRepCantidad, c.PuntosRepMonto, total);

    public static double PorVenta(EmpresaConfig? c, double total) => c is null || !c.PuntosActivo
        ? 0 : Calcular(c.PuntosVentaModo, c.PuntosVentaCantidad, c.PuntosVentaMonto, total);

    // ─── Caducidad: el corte del 1 de enero ─────────────────────────────────────

    /// <summary>El año en curso, en la zona horaria de la caja.</summary>
    public static int AnioActual => DateTime.Now.Year;

    /// <summary>
    /// Los puntos que todavía cuentan. Si el saldo es de otro año (o nunca se emitió), vale 0.
    ///
    /// A diferencia del trigger de la base, aquí el año se lee al mostrar, no al mover
    /// puntos: así la caducidad surte efecto en el momento exacto del día 1 y no marca los
    /// puntos de un cliente quieto, que no se mueven nunca.
    /// </summary>
    public static double Vigentes(double puntos, int puntosAnio, int? anio = null) =>
        puntosAnio != (anio ?? AnioActual) ? 0 : Math.Max(0, puntos);

    /// <summary>
    /// Uses the current year, so a customer whose points were issued last year shows 0 from January
    /// 1.
    /// </summary>
    public static double Vigentes(Cliente c) => Vigentes(c.Puntos, c.PuntosAnio);

    /// <summary>Cuánto vale el saldo en pesos.</summary>
    public static double Dinero(EmpresaConfig? c, double puntos) =>
        puntos * Math.Max(0, c?.PuntosValor ?? 1);

    // ─── La tarjeta ─────────────────────────────────────────────────────────────

    /// <summary>El folio que se imprime: el prefijo y seis dígitos.</summary>
    public static string FolioTarjeta(string prefijo, int n) => prefijo + n.ToString("D6");

    /// <summary>
    /// Lo que se escribe buscando una tarjeta: sin espacios y en mayúsculas, para que se
    /// encuentre aunque se escriba de otra manera.
    /// </summary>
    public static string NormalizarCodigo(string? codigo) =>
        (codigo ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
}

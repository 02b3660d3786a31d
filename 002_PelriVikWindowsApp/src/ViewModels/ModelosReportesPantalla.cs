namespace PelriVik.Windows.App.ViewModels;

/// <summary>Un KPI de resumen para la pantalla de reportes.</summary>
public sealed record KpiReporte(
    string Etiqueta,
    string Valor,
    string Variacion,
    bool Bueno,
    bool TieneVariacion,
    string Color)
{
    /// <summary>Variación sin el sufijo «vs. anterior», para mostrar en el badge.</summary>
    public string? DeltaTexto =>
        TieneVariacion ? Variacion.Replace(" vs. anterior", string.Empty) : null;

    /// <summary>
    /// DeltaBueno is null whenever TieneVariacion is false, so the badge gets no good/bad state for
    /// a KPI without a change, even though Bueno still holds a value. DeltaTexto follows the same
    /// rule and is null in that case; when a change exists it drops only the exact " vs. anterior"
    /// text, so any other suffix stays in the badge. Tipo compares Color as an exact string, so a
    /// lowercase hex or a different shade falls back to Info.
    /// </summary>
    public bool? DeltaBueno => TieneVariacion ? Bueno : null;

    /// <summary>
    /// Tipo semántico del KPI, derivado de su color.
    /// </summary>
    public Controls.TipoEstado Tipo => Color switch
    {
        "#16A34A" => Controls.TipoEstado.Success,
        "#DC2626" => Controls.TipoEstado.Error,
        "#FF9F0A" => Controls.TipoEstado.Warning,
        "#8B5CF6" => Controls.TipoEstado.Purple,
        _ => Controls.TipoEstado.Info
    };

    /// <summary>Glifo del KPI, derivado de la etiqueta.</summary>
    public string ClaveGlyph => Etiqueta switch
    {
        "Órdenes"      => "Fs.Glyph.Devices",
        "En proceso"   => "Fs.Glyph.Repair",
        "Tiempo prom." => "Fs.Glyph.Clock",
        "Ingresos"     => "Fs.Glyph.TrendUp",
        "Ventas"       => "Fs.Glyph.Store",
        "# Transac."   => "Fs.Glyph.Cart",
        "Ticket prom." => "Fs.Glyph.Money",
        "Stock total"  => "Fs.Glyph.Package",
        "Gastos"       => "Fs.Glyph.TrendDown",
        "Ganancia"     => "Fs.Glyph.Money",
        "Margen"       => "Fs.Glyph.Finance",
        "Total"        => "Fs.Glyph.People",
        "Nuevos"       => "Fs.Glyph.PersonAdd",
        "Frecuentes"   => "Fs.Glyph.Star",
        "Retorno"      => "Fs.Glyph.History",
        _              => "Fs.Glyph.Reports"
    };
}

/// <summary>
/// Una barra de una serie del reporte, con dos valores y sus altos.
/// </summary>
public sealed record BarraReporte(
    string Etiqueta,
    double Valor1,
    double Valor2,
    double Alto1,
    double Alto2,
    string Texto);

/// <summary>Una fila de una lista de ranking con barra de proporción.</summary>
public sealed record FilaRanking(string Etiqueta, string Valor, double Ancho);

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Ajusta solo el número de columnas de un <see cref="System.Windows.Controls.Primitives.UniformGrid"/>
/// según el ancho disponible: cada columna mide al menos <c>AnchoMinimo</c>; entre 1 y el número de hijos.
/// Se fija <c>Rows=0</c> para que las filas se calculen a partir de las columnas.
/// </summary>
public static class Adaptable
{
    /// <summary>
    /// Registered as an attached property, so any element can carry it, but only a UniformGrid
    /// reacts to it.
    /// </summary>
    public static readonly System.Windows.DependencyProperty AnchoMinimoProperty =
        System.Windows.DependencyProperty.RegisterAttached("AnchoMinimo", typeof(double), typeof(Adaptable),
            new System.Windows.PropertyMetadata(0d, AlCambiarAnchoMinimo));

    public static double GetAnchoMinimo(System.Windows.DependencyObject o) => (double)o.GetValue(AnchoMinimoProperty);
    public static void SetAnchoMinimo(System.Windows.DependencyObject o, double v) => o.SetValue(AnchoMinimoProperty, v);

    private static void AlCambiarAnchoMinimo(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.Primitives.UniformGrid grid) return;
        // -= como guardia para no suscribir el mismo manejador más de una vez
        grid.SizeChanged -= Recalcular;
        grid.Loaded -= Recalcular;
        // A value of zero or less leaves the grid unsubscribed, so Columns keeps whatever it last
        // had.
        if ((double)e.NewValue > 0)
        {
            grid.SizeChanged += Recalcular;
            grid.Loaded += Recalcular;
        }
    }

    private static void Recalcular(object sender, System.Windows.RoutedEventArgs e)
    {
        var grid = (System.Windows.Controls.Primitives.UniformGrid)sender;
        double anchoMinimo = GetAnchoMinimo(grid);

        // An empty grid counts as one child, so the Clamp upper bound never drops below its lower
        // bound of 1.
        int cantidad = System.Math.Max(1, grid.Children.Count);
        if (anchoMinimo <= 0 || grid.ActualWidth <= 0) return;

        // Truncation keeps each column at least AnchoMinimo wide: 650 / 200 gives 3. The result is
        // capped at the child count and never goes below 1, even when the grid is narrower than
        // one column.
        int columnas = System.Math.Clamp((int)(grid.ActualWidth / anchoMinimo), 1, cantidad);
        grid.Rows = 0;
        if (grid.Columns != columnas) grid.Columns = columnas;
    }
}

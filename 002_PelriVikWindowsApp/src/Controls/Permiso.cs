namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Attached property <c>Requiere</c>: muestra (o desactiva) un control según el permiso del rol activo
/// (<see cref="Services.Sesion"/>).
/// </summary>
public static class Permiso
{
    public static readonly System.Windows.DependencyProperty RequiereProperty =
        System.Windows.DependencyProperty.RegisterAttached("Requiere", typeof(string), typeof(Permiso),
            new System.Windows.PropertyMetadata(null, AlCambiar));

    /// <summary>
    /// Per-element slot holding the session handler, so AlDescargar removes exactly the delegate
    /// that AlCargar added.
    /// </summary>
    private static readonly System.Windows.DependencyProperty ManejadorProperty =
        System.Windows.DependencyProperty.RegisterAttached("Manejador", typeof(System.EventHandler), typeof(Permiso));

    public static string? GetRequiere(System.Windows.DependencyObject o) => (string?)o.GetValue(RequiereProperty);
    public static void SetRequiere(System.Windows.DependencyObject o, string? v) => o.SetValue(RequiereProperty, v);

    private static void AlCambiar(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.FrameworkElement fe) return;
        // Se retira la suscripción anterior tanto si se quita la propiedad como si se cambia por otra clave.
        fe.Loaded -= AlCargar;
        fe.Unloaded -= AlDescargar;
        if (e.NewValue is string clave && clave.Length > 0)
        {
            fe.Loaded += AlCargar;
            fe.Unloaded += AlDescargar;
            // An element that is already loaded will not raise Loaded now, so the rule is applied
            // immediately.
            if (fe.IsLoaded) Aplicar(fe);
        }
    }

    private static void AlCargar(object sender, System.Windows.RoutedEventArgs e)
    {
        var fe = (System.Windows.FrameworkElement)sender;
        // Loaded can fire more than once. The stored handler keeps the static event from receiving
        // a second subscription for the same element.
        if (fe.GetValue(ManejadorProperty) is null)
        {
            // Invoke runs Aplicar on the element's dispatcher thread, where Visibility, IsEnabled
            // and ToolTip may be set.
            System.EventHandler h = (_, _) => fe.Dispatcher.Invoke(() => Aplicar(fe));
            fe.SetValue(ManejadorProperty, h);
            // `Cambio` es un evento estático: el manejador se retira al descargar el control.
            PelriVik.Windows.App.Services.Sesion.Cambio += h;
        }
        Aplicar(fe);
    }

    private static void AlDescargar(object sender, System.Windows.RoutedEventArgs e)
    {
        var fe = (System.Windows.FrameworkElement)sender;
        if (fe.GetValue(ManejadorProperty) is System.EventHandler h)
        {
            PelriVik.Windows.App.Services.Sesion.Cambio -= h;
            fe.ClearValue(ManejadorProperty);
        }
    }

    private static void Aplicar(System.Windows.FrameworkElement fe)
    {
        string? clave = GetRequiere(fe);
        // A missing or empty key means there is no rule, so the element is left as it is.
        if (string.IsNullOrEmpty(clave)) return;
        bool ok = PelriVik.Windows.App.Services.Sesion.Puede(clave);

        // Visibility si el control no tiene un binding propio sobre ella
        if (System.Windows.Data.BindingOperations.GetBindingExpressionBase(fe, System.Windows.UIElement.VisibilityProperty) is null &&
            fe.GetValue(System.Windows.UIElement.VisibilityProperty) is System.Windows.Visibility)
        {
            fe.Visibility = ok ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        else if (System.Windows.Data.BindingOperations.GetBindingExpressionBase(fe, System.Windows.UIElement.IsEnabledProperty) is null)
        {
            // Enabled requires both the role permission and Licencia.Permite.
            fe.IsEnabled = ok && Licencia.Permite(fe);
            // Un control deshabilitado no muestra su ToolTip salvo que se le marque explícitamente
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(fe, true);
            // On denial the message replaces any ToolTip the control already had.
            if (!ok) fe.ToolTip = "Tu rol no tiene permiso para " + PelriVik.Windows.App.Services.Sesion.Accion(clave);
        }
    }
}

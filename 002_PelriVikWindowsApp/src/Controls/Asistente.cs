using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Asistente guiado: cualquier <see cref="ItemsControl"/> que contenga
/// <see cref="PasoAsistente"/> como ítems. Muestra un paso a la vez, mantiene la
/// barra de etapas y los comandos Anterior/Siguiente/Ir sincronizados, y bloquea el
/// avance mientras el paso actual no es válido.
///
/// Nunca destruye los pasos: solo los oculta, de modo que su contenido se conserva
/// en cada navegación.
/// </summary>
public class Asistente : ItemsControl
{
    /// <summary>
    /// Changing Indice from any source re-runs Actualizar, so visibility, stage bar and read-only
    /// flags follow every assignment, including bindings.
    /// </summary>
    public static readonly DependencyProperty IndiceProperty =
        DependencyProperty.Register(nameof(Indice), typeof(int), typeof(Asistente),
            new PropertyMetadata(0, (d, _) => ((Asistente)d).Actualizar()));

    /// <summary>
    /// Read-only so only Actualizar sets it; views bind to it but cannot write it.
    /// </summary>
    private static readonly DependencyPropertyKey EsPrimeroKey = DependencyProperty.RegisterReadOnly(
        nameof(EsPrimero), typeof(bool), typeof(Asistente), new PropertyMetadata(true));
    public static readonly DependencyProperty EsPrimeroProperty = EsPrimeroKey.DependencyProperty;

    private static readonly DependencyPropertyKey EsUltimoKey = DependencyProperty.RegisterReadOnly(
        nameof(EsUltimo), typeof(bool), typeof(Asistente), new PropertyMetadata(false));
    public static readonly DependencyProperty EsUltimoProperty = EsUltimoKey.DependencyProperty;

    public static readonly DependencyProperty MensajeProperty =
        DependencyProperty.Register(nameof(Mensaje), typeof(string), typeof(Asistente));

    /// <summary>
    /// Empty while there are no steps, so a bound label shows nothing.
    /// </summary>
    private static readonly DependencyPropertyKey TextoProgresoKey = DependencyProperty.RegisterReadOnly(
        nameof(TextoProgreso), typeof(string), typeof(Asistente), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TextoProgresoProperty = TextoProgresoKey.DependencyProperty;

    /// <summary>
    /// Only IrA reads this; Siguiente always checks the current step regardless of it.
    /// </summary>
    public static readonly DependencyProperty NavegacionLibreProperty =
        DependencyProperty.Register(nameof(NavegacionLibre), typeof(bool), typeof(Asistente),
            new PropertyMetadata(false));

    /// <summary>Paso seleccionado (índice base 0 sobre los <see cref="PasoAsistente"/>).</summary>
    public int Indice
    {
        get => (int)GetValue(IndiceProperty);
        set => SetValue(IndiceProperty, value);
    }

    public bool EsPrimero => (bool)GetValue(EsPrimeroProperty);
    public bool EsUltimo => (bool)GetValue(EsUltimoProperty);

    /// <summary>Motivo del último intento de avance bloqueado; se limpia al avanzar o
    /// al cambiar el paso visible.</summary>
    public string? Mensaje
    {
        get => (string?)GetValue(MensajeProperty);
        set => SetValue(MensajeProperty, value);
    }

    /// <summary>"Paso i de N", para enlaces OneWay desde la vista.</summary>
    public string TextoProgreso => (string)GetValue(TextoProgresoProperty);

    /// <summary>
    /// true: desde la barra de etapas se puede saltar a cualquier paso.
    /// false: se puede volver a cualquier paso anterior, pero un salto hacia adelante
    /// se detiene en el primer paso incompleto.
    /// </summary>
    public bool NavegacionLibre
    {
        get => (bool)GetValue(NavegacionLibreProperty);
        set => SetValue(NavegacionLibreProperty, value);
    }

    /// <summary>Etapas para la barra superior (estado derivado de <see cref="Indice"/>).</summary>
    public ObservableCollection<EtapaAsistente> Etapas { get; } = [];

    public ICommand SiguienteCommand { get; }
    public ICommand AnteriorCommand { get; }
    public ICommand IrCommand { get; }

    public Asistente()
    {
        // Siguiente, not Ir, so that the validity check of the current step runs before advancing.
        SiguienteCommand = new RelayCommand(Siguiente);
        // Going back needs no validation; Ir clamps, so pressing it on the first step leaves
        // Indice at 0.
        AnteriorCommand = new RelayCommand(() => Ir(Indice - 1));
        IrCommand = new RelayCommand<object?>(p =>
        {
            // Accepts an int or a numeric string, as a CommandParameter written in XAML arrives as
            // a string; anything else is ignored.
            if (p is int i || (p is string s && int.TryParse(s, out i)))
                IrA(i);
        });

        // Each load restarts at the first step with no message. When Indice is already 0 the
        // property callback would not fire, so Actualizar is called directly.
        Loaded += (_, _) =>
        {
            Mensaje = null;
            if (Indice != 0)
                Indice = 0;
            else
                Actualizar();
        };
    }

    /// <summary>
    /// Non-step items are skipped, so indices count only PasoAsistente items. A fresh list is built
    /// on every call.
    /// </summary>
    private List<PasoAsistente> Pasos => Items.OfType<PasoAsistente>().ToList();

    /// <summary>
    /// Steps act as their own containers, so ItemsControlFromItemContainer on a step finds this
    /// wizard.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item)
        => item is PasoAsistente;

    /// <summary>
    /// Adding or removing steps rebuilds the stages and re-clamps the visible step.
    /// </summary>
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        Actualizar();
    }

    private void Siguiente()
    {
        var pasos = Pasos;
        // On the last step, or with no steps, this does nothing and leaves no message.
        if (Indice >= pasos.Count - 1)
            return;

        var actual = pasos[Indice];
        // The message is set without navigating, so the user stays on the incomplete step.
        if (!actual.Valido)
        {
            Mensaje = actual.MensajeInvalido;
            return;
        }

        Ir(Indice + 1);
    }

    private void IrA(int destino)
    {
        var pasos = Pasos;

        // Retroceder siempre se permite.
        if (destino <= Indice || NavegacionLibre)
        {
            Ir(destino);
            return;
        }

        // Avanzar pasando por alto uno incompleto: se detiene en él.
        for (var i = Indice; i < destino; i++)
        {
            if (pasos[i].Valido)
                continue;

            Ir(i);
            // Set after Ir, because Ir clears Mensaje.
            Mensaje = pasos[i].MensajeInvalido;
            return;
        }

        Ir(destino);
    }

    private void Ir(int i)
    {
        // Out-of-range targets are clamped. Example: with 3 steps, Ir(7) shows index 2 and Ir(-1)
        // shows 0.
        var total = Pasos.Count;
        if (total == 0)
            return;

        Mensaje = null;
        Indice = Math.Clamp(i, 0, total - 1);

        // Devolver el inicio del paso recién revelado: la vista pudo quedarse a mitad del
        // contenido si desplazó un campo al foco.
        Dispatcher.BeginInvoke(new Action(() => BringIntoView(new Rect(0, 0, 1, 1))), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Un paso cambió su validez: limpia el mensaje solo si el paso visible pasa a ser válido.
    /// </summary>
    internal void PasoCambioValidez(PasoAsistente paso)
    {
        var pasos = Pasos;
        // Indice can exceed the step count until it is clamped, hence the bounds check. Changes on
        // hidden steps, or steps becoming invalid, leave the message alone.
        if (Indice < pasos.Count && ReferenceEquals(pasos[Indice], paso) && paso.Valido)
            Mensaje = null;
    }

    /// <summary>Visibilidad de pasos + estado derivado de la barra de etapas + enlaces.</summary>
    private void Actualizar()
    {
        var pasos = Pasos;
        var total = pasos.Count;
        // Indice itself is not rewritten here; only the display uses the clamped value.
        var indice = total == 0 ? 0 : Math.Clamp(Indice, 0, total - 1);

        for (var i = 0; i < total; i++)
            pasos[i].Visibility = i == indice ? Visibility.Visible : Visibility.Collapsed;

        // The stage objects are recreated only when the count changes; otherwise they are updated
        // in place so bound items keep their identity.
        if (Etapas.Count != total)
        {
            Etapas.Clear();
            for (var i = 0; i < total; i++)
                Etapas.Add(new EtapaAsistente
                {
                    Indice = i,
                    Numero = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
        }

        for (var i = 0; i < total; i++)
        {
            var etapa = Etapas[i];
            etapa.Titulo = pasos[i].Titulo;
            etapa.Estado = i < indice ? EstadoEtapa.Completado
                         : i == indice ? EstadoEtapa.Actual
                         : EstadoEtapa.Pendiente;
            etapa.EsPrimera = i == 0;
            etapa.EsUltima = i == total - 1;
        }

        SetValue(EsPrimeroKey, indice == 0);
        // With no steps, EsUltimo is true and EsPrimero is also true, so both navigation edges
        // read as reached.
        SetValue(EsUltimoKey, total == 0 || indice == total - 1);
        SetValue(TextoProgresoKey, total == 0 ? string.Empty : $"Paso {indice + 1} de {total}");
    }
}

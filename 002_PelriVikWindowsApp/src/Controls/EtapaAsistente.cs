using System.ComponentModel;

namespace PelriVik.Windows.App.Controls;

/// <summary>
/// Estado de una etapa de la barra de progreso. El tema lo convierte en
/// un ícono (✓ · ● · ○), así el control no fija ningún brush.
/// </summary>
public enum EstadoEtapa
{
    /// <summary>
    /// Order follows progression: stages after the current one are Pendiente, those before are
    /// Completado.
    /// </summary>
    Pendiente,
    Actual,
    Completado
}

/// <summary>
/// Etapa derivada de los <see cref="PasoAsistente"/> de un <see cref="Asistente"/>.
/// El control actualiza su estado en su lugar.
/// </summary>
public sealed class EtapaAsistente : INotifyPropertyChanged
{
    private string _titulo = string.Empty;
    private EstadoEtapa _estado;
    private bool _esPrimera;
    private bool _esUltima;

    /// <summary>
    /// Fixed when the object is created; Asistente recreates the stages when the step count
    /// changes.
    /// </summary>
    public int Indice { get; init; }
    /// <summary>
    /// The 1-based label, formatted with the invariant culture; for example Indice 2 gives "3".
    /// </summary>
    public string Numero { get; init; } = string.Empty;

    public string Titulo
    {
        get => _titulo;
        set => Set(ref _titulo, value);
    }

    public EstadoEtapa Estado
    {
        get => _estado;
        set => Set(ref _estado, value);
    }

    public bool EsPrimera
    {
        get => _esPrimera;
        set => Set(ref _esPrimera, value);
    }

    public bool EsUltima
    {
        get => _esUltima;
        set => Set(ref _esUltima, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T campo, T valor, [System.Runtime.CompilerServices.CallerMemberName] string? nombre = null)
    {
        // Equal values raise no PropertyChanged, so Actualizar can reassign every stage on each
        // pass without UI churn.
        if (EqualityComparer<T>.Default.Equals(campo, valor))
            return;

        campo = valor;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));
    }
}

namespace PelriVik.Windows.App.Services;

/// <summary>
/// Códigos de estado de una orden de reparación, tal como los guarda <c>Dispositivo.Estado</c>.
/// </summary>
public static class EstadoReparacion
{
    public const string Recibido = "RECIBIDO";
    public const string Diagnosticando = "DIAGNOSTICO";
    public const string EnReparacion = "REPARANDO";
    public const string Terminado = "TERMINADO";
    public const string Entregado = "ENTREGADO";
    public const string SinReparacion = "SIN_REPARACION";

    /// <summary>
    /// Pausado y EsperandoRefaccion sólo tienen color en el chip: ninguna pantalla asigna estos
    /// códigos todavía (las opciones de estado están en DispositivosViewModel.EstadosDispositivoOpciones).
    /// </summary>
    public const string Pausado = "PAUSADO";
    public const string EsperandoRefaccion = "ESPERANDO_REFACCION";
}

namespace PelriVik.Diagnostico.Modelos;

/// <summary>
/// Proyeccion comun de un movil conectado por USB, venga de ADB o de la vista USB de Windows.
/// </summary>
/// <param name="Clave">Serial si lo hay; si no, una clave sintetica estable que no colisiona.</param>
/// <param name="Modelo">Modelo legible. No informativo en modo USB: Windows solo sabe el fabricante.</param>
/// <param name="Vid">Identificador de fabricante USB. Solo modo USB.</param>
/// <param name="Pid">Identificador de producto USB. Solo modo USB.</param>
/// <param name="EstadoAdb">Estado del dispositivo; <c>null</c> cuando el movil se ve por USB y no por ADB.</param>
/// <param name="EstadoTexto">Estado recibido, literal; <c>null</c> en modo USB.</param>
public sealed record DispositivoConectado(
    string Clave,
    ModoConexion Modo,
    string? Serial,
    string? Fabricante,
    string? Modelo,
    string? Vid,
    string? Pid,
    EstadoAdb? EstadoAdb,
    string? EstadoTexto)
{
    /// <summary>Etiqueta visible: fabricante y modelo si los hay; si no, la serie; si no, un rotulo.</summary>
    public string Etiqueta
    {
        get
        {
            // Empty parts leave spaces that Trim removes: Fabricante "Acme" with no Modelo gives
            // "Acme", and both null gives "".
            string identidad = $"{Fabricante} {Modelo}".Trim();
            // An empty Serial is kept as it is and is not replaced by the fallback label; only
            // null falls through.
            return identidad.Length > 0
                ? identidad
                : Serial ?? "Dispositivo USB";
        }
    }
}

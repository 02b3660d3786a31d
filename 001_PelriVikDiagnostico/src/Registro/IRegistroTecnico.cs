namespace PelriVik.Diagnostico.Registro;

/// <summary>
/// Bitácora técnica: registra eventos con sus datos asociados.
/// </summary>
public interface IRegistroTecnico
{
    /// <summary>
    /// The data dictionary is optional.
    /// </summary>
    void Registrar(string evento, IReadOnlyDictionary<string, object?>? datos = null);
}

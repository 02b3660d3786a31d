/*
 * Four finding levels, declared in order from correct to problem.
 */
namespace PelriVik.Diagnostico.Modelos;

public enum NivelHallazgo
{
    Correcto,
    Informativo,
    Advertencia,
    Problema,
}

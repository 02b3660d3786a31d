namespace PelriVik.Core.Offline;

/// <summary>
/// Una fila de la base local: su clave estable, su Id (negativo mientras es temporal), el JSON
/// del modelo, si tiene cambios sin subir, la versión de esos cambios y si se borró en local.
/// </summary>
public sealed record FilaLocal(string Clave, long? Id, string Json, bool Pendiente, long Version, bool Borrado);

namespace PelriVik.Core.Respaldo;

public enum ModuloRespaldo
{
    Proveedores,
    Clientes,
    Refacciones,
    Accesorios,
    Insumos,
    Dispositivos,
    Compras
}

/// <summary>
/// Controls how an import treats records that already exist.
/// </summary>
public enum ModoImportacion
{
    /// <summary>Omite el registro si ya existe.</summary>
    Fusionar,

    /// <summary>Inserta el registro aunque ya exista uno parecido.</summary>
    Duplicar
}

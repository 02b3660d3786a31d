/*
 * Holds the current user's permission set in one static field and answers permission checks
 * against it. Establecer replaces the set, raises StaticPropertyChanged once for each named flag
 * so static bindings re-read it, then raises Cambio. Until the first Establecer call every check
 * returns false, and Exigir shows a waiting message instead of a denial. Accion turns a permission
 * key into the Spanish phrase used in denial messages.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace PelriVik.Windows.App.Services;

/// Permisos efectivos del usuario actual.
/// Expone propiedades estáticas (VerCaja, VerInventario, ...) que avisan cuando cambian.
public static class Sesion
{
    /// <summary>
    /// Null means nothing has been loaded yet. An empty set means loaded with nothing granted:
    /// Cargado is then true but every check is false.
    /// </summary>
    private static HashSet<string>? _permisos;

    /// Se lanza cada vez que los permisos se reaplican.
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;
    /// <summary>
    /// Raised once per Establecer call, after all the property notifications, with a null sender.
    /// </summary>
    public static event EventHandler? Cambio;

    public static bool Cargado => _permisos != null;
    public static string NombreUsuario { get; set; }

    public static void Establecer(HashSet<string> permisos)
    {
        _permisos = permisos;
        // These names must match the static property names for bindings to refresh. A flag that is
        // added below but left out of this list stays stale in bound UI.
        foreach (var p in new[] { "Cargado", "VerCaja", "VerInventario", "VerOrdenes", "VerClientes",
                                  "VerCompras", "VerVentas", "VerReportes", "EsAdmin" })
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(p));
        Cambio?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The "== true" turns the null result of an unloaded set into false.
    /// </summary>
    public static bool Puede(string permiso) => _permisos?.Contains(permiso) == true;

    public static bool VerCaja => Puede("VER_CAJA");
    public static bool VerInventario => Puede("VER_INVENTARIO");
    public static bool VerOrdenes => Puede("VER_ORDENES");
    public static bool VerClientes => Puede("VER_CLIENTES");
    public static bool VerCompras => Puede("VER_COMPRAS");
    public static bool VerVentas => Puede("VER_VENTAS");
    public static bool VerReportes => Puede("VER_REPORTES");
    /// <summary>
    /// True only when VER_AUDITORIA is in the set.
    /// </summary>
    public static bool EsAdmin => Puede("VER_AUDITORIA");

    /// Devuelve true si el usuario puede realizar la acción. Si no, muestra un aviso y devuelve false.
    public static bool Exigir(string permiso)
    {
        if (Puede(permiso)) return true;
        // For example, Exigir("CREAR_CLIENTES") with a loaded set that lacks the key shows "Tu rol
        // no tiene permiso para agregar clientes.".
        var msg = Cargado ? $"Tu rol no tiene permiso para {Accion(permiso)}." : "Espera un momento: se están cargando los permisos de tu usuario.";
        Toast.Mostrar(msg, TipoToast.Error, 4);
        return false;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any key not listed gets the generic phrase.
    /// </summary>
    public static string Accion(string permiso) => permiso switch
    {
        "VER_CLIENTES" => "ver clientes",
        "CREAR_CLIENTES" => "agregar clientes",
        "EDITAR_CLIENTES" => "editar clientes",
        "ELIMINAR_CLIENTES" => "eliminar clientes",
        "VER_ORDENES" => "ver órdenes",
        "CREAR_ORDENES" => "crear órdenes",
        "EDITAR_ORDENES" => "editar órdenes",
        "ELIMINAR_ORDENES" => "eliminar órdenes",
        "VER_VENTAS" => "ver ventas",
        "CREAR_VENTAS" => "realizar ventas",
        "VER_COMPRAS" => "ver compras",
        "CREAR_COMPRAS" => "registrar compras y proveedores",
        "VER_INVENTARIO" => "ver inventario",
        "EDITAR_INVENTARIO" => "editar el inventario",
        "VER_CAJA" => "ver la caja",
        "CORTE_CAJA" => "hacer cortes de caja",
        "VER_REPORTES" => "ver reportes",
        "VER_CONFIGURACION" => "ver la configuración",
        "EDITAR_CONFIGURACION" => "editar la configuración",
        "GESTIONAR_USUARIOS" => "gestionar usuarios",
        "VER_TIENDA_ADMIN" => "administrar PelriVik Store",
        "GESTIONAR_PEDIDOS_TIENDA" => "gestionar pedidos de la tienda",
        "EDITAR_CONFIG_TIENDA" => "configurar la tienda",
        "COMPARTIR_CODIGO_SEGUIMIENTO" => "compartir el código de seguimiento",
        "VER_AUDITORIA" => "ver la auditoría",
        "ADMIN" => "hacer esto (solo administradores)",
        _ => "realizar esta acción",
    };
}

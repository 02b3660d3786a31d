/*
 * Maps rows of the "permisos" table, each tying a permission string to a company and a role, and
 * holds the shared catalogue of permission strings. EsAccesoTotal decides which roles bypass the
 * list entirely. PorDefecto gives the starting permission set for the other roles. RolesAsignables
 * lists the roles that can be handed out.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Models;

[Table("permisos")]
public class PermisoRol : BaseModel
{
    /// <summary>
    /// The second argument is true, so the permission string itself is sent on insert; the models
    /// with numeric ids pass false instead.
    /// </summary>
    [PrimaryKey("permiso", true)]
    public string Permiso { get; set; } = string.Empty;

    [Column("empresa_id")]
    public string EmpresaId { get; set; } = string.Empty;

    [Column("rol")]
    public string Rol { get; set; } = string.Empty;
}

/// <summary>
/// Catálogo cerrado de indicadores de acceso administrativo disponibles en la app.
/// El rol individual sigue siendo la fuente de verdad; estos valores solo permiten
/// reutilizar la misma etiqueta en menú, pantallas, comandos y servidor.
/// </summary>
public static class Permisos
{
    /// <summary>
    /// Exact, case-sensitive comparison: "ADMIN" returns true, while "admin", "Admin" or null
    /// return false.
    /// </summary>
    public static bool EsAccesoTotal(string? rol)
        => rol == "PROPIETARIO" || rol == "ADMIN";

    public const string VerClientes = "VER_CLIENTES";
    public const string VerOrdenes = "VER_ORDENES";
    public const string VerVentas = "VER_VENTAS";
    public const string VerCompras = "VER_COMPRAS";
    public const string VerInventario = "VER_INVENTARIO";
    public const string VerCaja = "VER_CAJA";
    public const string VerReportes = "VER_REPORTES";
    public const string GestionarUsuarios = "GESTIONAR_USUARIOS";
    public const string VerTiendaAdmin = "VER_TIENDA_ADMIN";
    public const string GestionarPedidosTienda = "GESTIONAR_PEDIDOS_TIENDA";
    public const string EditarConfigTienda = "EDITAR_CONFIG_TIENDA";

    /// <summary>
    /// Mixes named constants with literals and holds 24 entries; every string used in PorDefecto
    /// appears here.
    /// </summary>
    public static readonly string[] Todos =
    {
        VerClientes, "CREAR_CLIENTES", "EDITAR_CLIENTES", "ELIMINAR_CLIENTES",
        VerOrdenes, "CREAR_ORDENES", "EDITAR_ORDENES", "ELIMINAR_ORDENES",
        VerVentas, "CREAR_VENTAS", VerCompras, "CREAR_COMPRAS",
        VerInventario, "EDITAR_INVENTARIO", VerCaja, "CORTE_CAJA",
        VerReportes, "VER_CONFIGURACION", "EDITAR_CONFIGURACION",
        GestionarUsuarios, VerTiendaAdmin, GestionarPedidosTienda,
        EditarConfigTienda, "COMPARTIR_CODIGO_SEGUIMIENTO"
    };

    /// <summary>
    /// Keys are only TECNICO, VENTAS and RECEPCIONISTA, compared case-sensitively; looking up ADMIN
    /// or PROPIETARIO with the indexer throws KeyNotFoundException, so use TryGetValue for roles
    /// not listed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> PorDefecto = new Dictionary<string, string[]>
    {
        ["TECNICO"] = new[] { VerClientes, "CREAR_CLIENTES", "EDITAR_CLIENTES", VerOrdenes, "CREAR_ORDENES", "EDITAR_ORDENES", VerInventario },
        ["VENTAS"] = new[] { VerClientes, "CREAR_CLIENTES", VerOrdenes, VerVentas, "CREAR_VENTAS", VerInventario, VerCaja },
        ["RECEPCIONISTA"] = new[] { VerClientes, "CREAR_CLIENTES", "EDITAR_CLIENTES", VerOrdenes, "CREAR_ORDENES", "EDITAR_ORDENES", VerVentas, "CREAR_VENTAS", VerCompras, "CREAR_COMPRAS", VerInventario, "EDITAR_INVENTARIO", VerCaja, "CORTE_CAJA", VerReportes }
    };

    /// <summary>
    /// ADMIN is assignable but has no PorDefecto entry because EsAccesoTotal already grants it
    /// everything; PROPIETARIO is not in this list.
    /// </summary>
    public static readonly string[] RolesAsignables = { "ADMIN", "TECNICO", "RECEPCIONISTA", "VENTAS" };
}

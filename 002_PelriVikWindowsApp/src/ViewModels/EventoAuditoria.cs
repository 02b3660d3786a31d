using System.Globalization;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelriVik.Windows.App.ViewModels;

public sealed record DetalleAuditoria(string Campo, string Antes, string Despues, bool EsCambio);

/// <summary>
/// Evento de auditoría listo para mostrarse en la cronología: trae la frase en lenguaje
/// natural, el resumen, el estilo y el detalle de los cambios ya formateado para la UI.
/// </summary>
public sealed class EventoAuditoria
{
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    public EventoAuditoria(RegistroAuditoria r, System.Windows.Media.ImageSource? foto = null)
    {
        Registro = r;
        Foto = foto;

        // Only UTC values are converted. Local or unspecified values are shown as stored.
        Fecha = r.CreatedAt.Kind == DateTimeKind.Utc ? r.CreatedAt.ToLocalTime() : r.CreatedAt;
        var (tablaSingular, modulo) = CatalogoAuditoria.Tabla(r.Tabla);
        // Session actions always go to the Sesiones module, whatever table they were logged on.
        Modulo = CatalogoAuditoria.EsSesion(r.Accion) ? "Sesiones" : modulo;

        // A blank user name is shown as "Sistema". Frase applies the same rule to the sentence.
        Usuario = string.IsNullOrWhiteSpace(r.UsuarioNombre) ? "Sistema" : r.UsuarioNombre;
        Iniciales = AvatarHelper.Initials(Usuario);

        Titulo = CatalogoAuditoria.Frase(r, tablaSingular);
        Resumen = CatalogoAuditoria.Resumen(r);

        var (glyph, tipo) = CatalogoAuditoria.Estilo(r);
        Glyph = glyph;
        Tipo = tipo;
        Detalles = CatalogoAuditoria.Detalles(r);
    }

    public RegistroAuditoria Registro { get; }
    public DateTime Fecha { get; }
    public string Hora => Fecha.ToString("HH:mm:ss", Mx);
    public string FechaCompleta => Fecha.ToString("dddd d 'de' MMMM yyyy, HH:mm:ss", Mx);

    public string DiaCorto
    {
        get
        {
            // The comparison runs against today's date on every read, so "Hoy" becomes "Ayer"
            // after midnight without rebuilding the item.
            if (Fecha.Date == DateTime.Today) return "Hoy";
            if (Fecha.Date == DateTime.Today.AddDays(-1)) return "Ayer";
            // Abbreviated es-MX month names can carry a period, which is removed here.
            return Fecha.ToString("dd MMM yyyy", Mx).Replace(".", "");
        }
    }

    public string Dia
    {
        get
        {
            if (Fecha.Date == DateTime.Today) return "Hoy";
            if (Fecha.Date == DateTime.Today.AddDays(-1)) return "Ayer";
            return Mx.TextInfo.ToTitleCase(Fecha.ToString("dddd d 'de' MMMM yyyy", Mx));
        }
    }

    public string Usuario { get; }
    public string Iniciales { get; }
    public System.Windows.Media.ImageSource? Foto { get; }
    public string Rol => !string.IsNullOrWhiteSpace(Registro.UsuarioRol) ? UsuariosViewModel.EtiquetaRol(Registro.UsuarioRol!) : string.Empty;
    public string Modulo { get; }
    public string Titulo { get; }
    public string Resumen { get; }
    public string Glyph { get; }
    public TipoEstado Tipo { get; }

    public string AccionEtiqueta => CatalogoAuditoria.EtiquetaAccion(Registro.Accion);

    /// <summary>
    /// An origin not in this list is shown as stored.
    /// </summary>
    public string Origen => Registro.Origen switch
    {
        "windows" => "PelriVik LC",
        "android" => "App Android",
        "web" => "Web / PelriVik Store",
        "sistema" => "Servidor",
        "" or null => "Desconocido",
        var o => o
    };

    public string Ip => !string.IsNullOrWhiteSpace(Registro.Ip) ? Registro.Ip : "—";
    public string Dispositivo => !string.IsNullOrWhiteSpace(Registro.UserAgent) ? Registro.UserAgent : "—";
    public string RegistroId => !string.IsNullOrWhiteSpace(Registro.RegistroId) ? $"{Registro.Tabla} #{Registro.RegistroId}" : "—";

    public IReadOnlyList<DetalleAuditoria> Detalles { get; }
    public bool TieneDetalles => Detalles.Count > 0;
    public bool EsCambio => Registro.Cambios is not null;
    public string TituloDetalles => EsCambio ? "Qué cambió" : "Datos del registro";
}

/// <summary>
/// Diccionario de lenguaje natural para el log de auditoría: cada tabla y acción se traduce a
/// frases claras y a un módulo/estilo coherente.
/// </summary>
public static class CatalogoAuditoria
{
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// This list must stay equal to the session option in Acciones and to the names checked in
    /// EsSesion.
    /// </summary>
    public const string AccionesSesion = "INICIO_SESION,CIERRE_SESION,CAMBIO_USUARIO";
    public static bool EsSesion(string accion) => accion is "INICIO_SESION" or "CIERRE_SESION" or "CAMBIO_USUARIO";

    /// <summary>Tablas que registran movimientos de dinero: para estas se resalta el monto.</summary>
    public static readonly string[] TablasCaja = { "cash_movements", "cash_sessions", "cortes_caja", "gastos", "ingresos_manuales" };

    /// <summary>Interpreta un valor numérico y lo formatea como moneda; null si no es un número.</summary>
    private static string? Dinero(JToken? t)
    {
        if (t is null || t.Type == JTokenType.Null) return null;
        // Non-numeric or null values give null, and the sentence then leaves out the amount.
        if (!double.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;
        return d.ToString("C2", Mx);
    }

    /// <summary>Agrupa las tablas por módulo para la lista de filtros.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Modulos = new Dictionary<string, string[]>
    {
        ["Sesiones"] = new[] { "sesiones" },
        ["Caja"] = TablasCaja,
        ["Ventas"] = new[] { "ventas", "venta_items" },
        ["Órdenes"] = new[] { "dispositivos", "estado_historial", "fotos_dispositivo", "piezas_orden", "dispositivos_credenciales" },
        ["Clientes"] = new[] { "clientes", "password_cards", "password_cards_secretos" },
        ["Compras"] = new[] { "compras", "compra_items", "devoluciones_compra", "proveedores" },
        ["Inventario"] = new[] { "piezas", "movimientos_pieza", "accesorios", "accesorio_variantes", "insumos" },
        ["Tienda en línea"] = new[] { "apartados", "tienda_horarios", "tienda_estado_publico", "tienda_anuncios" },
        ["Usuarios y permisos"] = new[] { "usuarios", "permisos", "invitaciones_usuario" },
        ["Configuración"] = new[] { "empresas", "redes_sociales_negocio" },
    };

    /// <summary>
    /// A comma-separated value groups several actions under one filter. The empty value means no
    /// action filter.
    /// </summary>
    public static readonly IReadOnlyList<Opcion> Acciones = new[]
    {
        new Opcion("", "Todas las acciones"),
        new Opcion("CREAR", "Creaciones"),
        new Opcion("EDITAR", "Ediciones"),
        new Opcion("ELIMINAR,BORRAR", "Eliminaciones"),
        new Opcion("RESTAURAR", "Restauraciones"),
        new Opcion("DESACTIVAR", "Desactivaciones"),
        new Opcion("INICIO_SESION,CIERRE_SESION,CAMBIO_USUARIO", "Sesiones"),
    };

    /// <summary>
    /// An unknown table falls into "Otros" with its underscores turned to spaces. For example,
    /// "notas_internas" becomes "un registro de notas internas".
    /// </summary>
    public static (string Singular, string Modulo) Tabla(string? tabla) => tabla switch
    {
        "sesiones" => ("sesión", "Sesiones"),
        "clientes" => ("el cliente", "Clientes"),
        "password_cards" or "password_cards_secretos" => ("la tarjeta de contraseñas", "Clientes"),
        "dispositivos" => ("la orden", "Órdenes"),
        "estado_historial" => ("un cambio de estado de orden", "Órdenes"),
        "fotos_dispositivo" => ("una foto de orden", "Órdenes"),
        "piezas_orden" => ("una refacción en orden", "Órdenes"),
        "dispositivos_credenciales" => ("las credenciales de un equipo", "Órdenes"),
        "ventas" => ("la venta", "Ventas"),
        "venta_items" => ("un artículo de venta", "Ventas"),
        "cash_movements" => ("un movimiento de caja", "Caja"),
        "cash_sessions" => ("una sesión de caja", "Caja"),
        "cortes_caja" => ("un corte de caja", "Caja"),
        "gastos" => ("el gasto", "Caja"),
        "ingresos_manuales" => ("el ingreso", "Caja"),
        "compras" => ("la compra", "Compras"),
        "compra_items" => ("un artículo de compra", "Compras"),
        "devoluciones_compra" => ("una devolución a proveedor", "Compras"),
        "proveedores" => ("el proveedor", "Compras"),
        "piezas" => ("la refacción", "Inventario"),
        "movimientos_pieza" => ("un movimiento de refacción", "Inventario"),
        "accesorios" => ("el accesorio", "Inventario"),
        "accesorio_variantes" => ("una variante de accesorio", "Inventario"),
        "insumos" => ("el insumo", "Inventario"),
        "apartados" => ("el apartado", "Tienda en línea"),
        "tienda_horarios" => ("el horario de la tienda", "Tienda en línea"),
        "tienda_estado_publico" => ("el estado de la tienda", "Tienda en línea"),
        "usuarios" => ("el usuario", "Usuarios y permisos"),
        "permisos" => ("un permiso de rol", "Usuarios y permisos"),
        "invitaciones_usuario" => ("una invitación", "Usuarios y permisos"),
        "empresas" => ("la configuración de la empresa", "Configuración"),
        "redes_sociales_negocio" => ("una red social", "Configuración"),
        null or "" => ("un registro", "Otros"),
        _ => ($"un registro de {tabla.Replace('_', ' ')}", "Otros")
    };

    public static string EtiquetaAccion(string accion) => accion switch
    {
        "CREAR" => "Creación",
        "EDITAR" => "Edición",
        "ELIMINAR" => "Eliminación",
        "BORRAR" => "Borrado definitivo",
        "RESTAURAR" => "Restauración",
        "DESACTIVAR" => "Desactivación",
        "INICIO_SESION" => "Inicio de sesión",
        "CIERRE_SESION" => "Cierre de sesión",
        "CAMBIO_USUARIO" => "Cambio de usuario",
        "EXPORTAR" => "Exportación",
        "IMPRIMIR" => "Impresión",
        _ => "Evento"
    };

    public static string Frase(RegistroAuditoria r, string singular)
    {
        var persona = string.IsNullOrWhiteSpace(r.UsuarioNombre) ? "Sistema" : r.UsuarioNombre;
        var objeto = string.IsNullOrWhiteSpace(r.Etiqueta) ? singular : $"{singular} «{r.Etiqueta}»";

        // Para los movimientos de caja añade el monto y la naturaleza del movimiento:
        // saber *de cuánto* se agregó o quitó es justo lo que un auditor quiere de entrada.
        if (r.Tabla == "cash_movements")
        {
            // The stored data is preferred. For edits, a snapshot is rebuilt from the new
            // ("despues") values in the changes.
            var d = r.Datos ?? DespuesDe(r.Cambios);
            var monto = Dinero(d?["amount"]);
            var tipo = (string?)d?["type"];
            // The direction comes from a case-insensitive substring match. Any type containing IN,
            // ENTRADA or VENTA counts as an entrada, and any other type counts as a salida. With
            // no type, no direction is added.
            var entrada = tipo is not null && (tipo.Contains("IN", StringComparison.OrdinalIgnoreCase) || tipo.Contains("ENTRADA", StringComparison.OrdinalIgnoreCase) || tipo.Contains("VENTA", StringComparison.OrdinalIgnoreCase));
            objeto = monto is null
                ? "un movimiento de caja"
                : $"un movimiento de caja de {monto}" + (tipo is null ? "" : entrada ? " (entrada)" : " (salida)");
        }
        else if (r.Tabla is "gastos" or "ingresos_manuales" or "ventas" or "cortes_caja")
        {
            var d = r.Datos ?? DespuesDe(r.Cambios);
            // The first key found wins, in the order monto, total, amount, efectivocontado. A key
            // present with a JSON null value ends the chain, and no amount is shown.
            var monto = Dinero(d?["monto"] ?? d?["total"] ?? d?["amount"] ?? d?["efectivocontado"]);
            if (monto is not null) objeto += $" por {monto}";
        }

        // An unknown action falls back to the stored description, or to "evento" when there is
        // none.
        return r.Accion switch
        {
            "INICIO_SESION" => $"{persona} inició sesión",
            "CIERRE_SESION" => $"{persona} cerró sesión",
            "CAMBIO_USUARIO" => $"{persona} cambió de usuario",
            "CREAR" => $"{persona} registró {objeto}",
            "EDITAR" => $"{persona} modificó {objeto}",
            "ELIMINAR" => $"{persona} eliminó {objeto}",
            "BORRAR" => $"{persona} borró definitivamente {objeto}",
            "RESTAURAR" => $"{persona} restauró {objeto}",
            "DESACTIVAR" => $"{persona} desactivó {objeto}",
            "EXPORTAR" => $"{persona} exportó información",
            "IMPRIMIR" => $"{persona} imprimió un documento",
            _ => $"{persona}: {r.Descripcion ?? "evento"}"
        };
    }

    public static string Resumen(RegistroAuditoria r)
    {
        // The stored description wins for every action except EVENTO. For EVENTO, the summary
        // falls back to the list of changed fields.
        if (!string.IsNullOrWhiteSpace(r.Descripcion) && r.Accion != "EVENTO") return r.Descripcion;
        if (r.Cambios is { } cambios && cambios.Count > 0)
        {
            // deleted_at and activo are left out, so a change to only those fields gives an empty
            // summary.
            var campos = cambios.Properties()
                .Where(p => p.Name is not ("deleted_at" or "activo"))
                .Select(p => NombreCampo(p.Name))
                .ToList();
            if (campos.Count == 0) return string.Empty;
            var lista = string.Join(", ", campos.Take(4));
            // Only the first four names are listed. For example, six changed fields give "Cambió
            // A, B, C, D y 2 más".
            return campos.Count > 4 ? $"Cambió {lista} y {campos.Count - 4} más" : $"Cambió {lista}";
        }
        return string.Empty;
    }

    public static (string Glyph, TipoEstado Tipo) Estilo(RegistroAuditoria r) => r.Accion switch
    {
        "INICIO_SESION" => ("\uE8FA", TipoEstado.Info),
        "CIERRE_SESION" => ("\uF3B1", TipoEstado.Neutral),
        "CREAR" => TablasCaja.Contains(r.Tabla) ? ("\uE8C7", TipoEstado.Success) : ("\uE710", TipoEstado.Success),
        "EDITAR" => ("\uE70F", TipoEstado.Primary),
        "BORRAR" or "ELIMINAR" => ("\uE74D", TipoEstado.Error),
        "RESTAURAR" => ("\uE777", TipoEstado.Purple),
        "DESACTIVAR" => ("\uE7BA", TipoEstado.Warning),
        _ => ("\uE946", TipoEstado.Neutral)
    };

    public static IReadOnlyList<DetalleAuditoria> Detalles(RegistroAuditoria r)
    {
        var lista = new List<DetalleAuditoria>();
        if (r.Cambios is { } cambios)
        {
            foreach (var prop in cambios.Properties())
            {
                // Every changed property is listed here, including deleted_at and activo, which
                // Resumen skips.
                lista.Add(new DetalleAuditoria(
                    NombreCampo(prop.Name),
                    Valor(prop.Value["antes"], prop.Name),
                    Valor(prop.Value["despues"], prop.Name),
                    true));
            }
        }
        else if (r.Datos is { } datos)
        {
            // IDs técnicos no aportan nada a quien lee el log.
            foreach (var prop in datos.Properties().Where(p => p.Name is not ("empresa_id" or "sucursal_id" or "usuario_id")))
            {
                var valor = Valor(prop.Value, prop.Name);
                // Empty or null values are dropped from the data view. In the changes view they
                // stay as "—", so a cleared field is still visible.
                if (valor != "—") lista.Add(new DetalleAuditoria(NombreCampo(prop.Name), string.Empty, valor, false));
            }
        }
        return lista;
    }

    private static JObject? DespuesDe(JObject? cambios)
    {
        if (cambios is null) return null;
        var o = new JObject();
        // Each change value is read as an object holding "despues". The result maps each field
        // name to its new value.
        foreach (var prop in cambios.Properties()) o[prop.Name] = prop.Value["despues"];
        return o;
    }

    /// <summary>
    /// Field names match without regard to case, so "Amount" and "amount" are both formatted as
    /// money.
    /// </summary>
    static readonly HashSet<string> CamposDinero = new(StringComparer.OrdinalIgnoreCase)
        { "amount", "monto", "total", "subtotal", "costo", "precio", "precioventa", "preciocompra", "costoreparacion", "anticipo", "saldo", "openingamount", "efectivoesperado", "efectivocontado", "diferencia", "costounitario", "preciounitario" };

    private static string Valor(JToken? t, string campo)
    {
        if (t is null || t.Type == JTokenType.Null) return "—";
        if (t.Type == JTokenType.Boolean) return (bool)t ? "Sí" : "No";
        // String and date tokens are taken without their JSON quotes. Other tokens are written as
        // compact JSON, so nested objects or arrays show as JSON text.
        var v = t.Type == JTokenType.String ? (string)t! : t.Type == JTokenType.Date ? t.ToString(Formatting.None).Trim('"') : t.ToString(Formatting.None);
        if (string.IsNullOrWhiteSpace(v)) return "—";

        // Money is checked before dates, so a money field that parses as a number is never treated
        // as a date. Parsing uses the invariant culture, so "1234.5" becomes "$1,234.50" in es-MX.
        if (CamposDinero.Contains(campo) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd))
            return dd.ToString("C2", Mx);

        // Besides real date tokens, any field name containing "fecha" or ending in "at" is tried
        // as a date. If it does not parse, the raw text is kept.
        if (t.Type == JTokenType.Date || campo.Contains("fecha") || campo.EndsWith("_at") || campo.EndsWith("at"))
        {
            // Timestamps with no offset are read as UTC and then converted to local time, so the
            // shown hour is always the local hour.
            if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var f))
                return f.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Mx);
        }

        return v;
    }

    static readonly Dictionary<string, string> NombresCampo = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nombre"] = "Nombre", ["apellido"] = "Apellido", ["telefono"] = "Teléfono", ["telefonoalterno"] = "Teléfono alterno",
        ["correo"] = "Correo", ["direccion"] = "Dirección", ["notas"] = "Notas", ["nota"] = "Nota",
        ["estado"] = "Estado", ["deleted_at"] = "Eliminado", ["activo"] = "Activo", ["rol"] = "Rol", ["permiso"] = "Permiso",
        ["amount"] = "Monto", ["monto"] = "Monto", ["total"] = "Total", ["type"] = "Tipo", ["paymentmethod"] = "Método de pago", ["metodopago"] = "Método de pago",
        ["concepto"] = "Concepto", ["categoria"] = "Categoría", ["descripcion"] = "Descripción",
        ["numeroorden"] = "Número de orden", ["marca"] = "Marca", ["modelo"] = "Modelo", ["falla"] = "Falla",
        ["costoreparacion"] = "Costo de reparación", ["anticipo"] = "Anticipo",
        ["stockactual"] = "Stock", ["stockminimo"] = "Stock mínimo", ["precioventa"] = "Precio de venta", ["preciocompra"] = "Precio de compra",
        ["costo"] = "Costo", ["precio"] = "Precio", ["cantidad"] = "Cantidad",
        // ──────────────────────────── Caja ────────────────────────────
        ["status"] = "Estado", ["openingamount"] = "Fondo inicial", ["efectivocontado"] = "Efectivo contado",
        ["efectivoesperado"] = "Efectivo esperado", ["diferencia"] = "Diferencia", ["observaciones"] = "Observaciones",
        ["closedat"] = "Cerrada", ["openedat"] = "Abierta", ["sessionid"] = "Sesión de caja", ["referenceid"] = "Referencia",
        // ──────────────────────── Configuración ────────────────────────
        ["impuesto_nombre"] = "Impuesto", ["impuesto_porcentaje"] = "Porcentaje de impuesto",
        ["moneda"] = "Moneda", ["pais"] = "País", ["razon_social"] = "Razón social", ["rfc"] = "RFC",
        ["logo_path"] = "Logo", ["admin_password_hash"] = "Contraseña de administrador",
        ["ticket_ancho"] = "Ancho de ticket", ["politica_garantia"] = "Política de garantía",
        ["prefijo_interno"] = "Prefijo interno", ["umbral_stock_bajo"] = "Umbral de stock bajo",
        ["tienda_activa"] = "Tienda activa",
        // ────────────────────── Ventas y compras ──────────────────────
        ["recibida"] = "Recibida", ["espagado"] = "Pagada", ["id"] = "ID",
    };

    public static string NombreCampo(string campo)
        => NombresCampo.TryGetValue(campo, out var etiqueta) ? etiqueta : Mx.TextInfo.ToTitleCase(campo.Replace('_', ' ').ToLowerInvariant());
}

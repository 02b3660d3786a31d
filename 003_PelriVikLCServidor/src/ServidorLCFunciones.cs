/*
 * Serves the edge functions under /functions/v1/{funcion} through a single POST route. The caller
 * must carry a valid bearer token and have administrator rights, and the server must already have
 * a company; only then is the function name dispatched. crear-usuario-colaborador validates the
 * data and checks the read-only lock and the free seats. It then creates the account and its
 * usuarios row in one write block and notifies the licence. cambiar-password-colaborador replaces
 * a collaborator's password hash, subject to role rules. Every failure is returned as {"error":
 * code} by ErrorFuncion.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Las funciones de borde que el programa llama por /functions/v1: el alta de
/// colaboradores y el cambio de su contraseña.
/// </summary>
public sealed partial class ServidorLC
{
    private void MapearFunciones(IEndpointRouteBuilder app)
    {
        app.MapPost("/functions/v1/{funcion}", async (HttpContext ctx, string funcion) =>
        {
            Llamante? quien = Identificar(ctx);
            if (quien is null)
            {
                // A missing or invalid token gives 401 before the body is read.
                return ErrorFuncion("no_autenticado", 401);
            }
            if (!quien.EsAdministrador)
            {
                return ErrorFuncion("sin_permiso", 403);
            }
            // An empty or non-object body becomes an empty object, so every field then reads as an
            // empty string.
            JsonObject cuerpo = await LeerCuerpo(ctx.Request) as JsonObject ?? new JsonObject();
            string? empresa = EmpresaId;
            if (empresa == null)
            {
                return ErrorFuncion("sin_empresa", 400);
            }

            // Trims the value and turns null into an empty string. The password is read separately
            // without trimming, so surrounding spaces count toward its length.
            string Campo(string k) => Consulta.EsNulo(cuerpo[k]) ? string.Empty : Consulta.Texto(cuerpo[k]).Trim();

            switch (funcion)
            {
                case "crear-usuario-colaborador":
                {
                    string correo = Campo("correo");
                    string password = cuerpo["password"]?.ToString() ?? string.Empty;
                    string rol = Campo("rol");
                    // Only these four roles are accepted, so PROPIETARIO can never be created
                    // through this route.
                    if (correo.Length == 0 || password.Length < 6 || rol is not ("ADMIN" or "TECNICO" or "RECEPCIONISTA" or "VENTAS"))
                    {
                        return ErrorFuncion("datos_invalidos", 400);
                    }
                    // Un administrador solo lo puede crear el propietario.
                    if (rol == "ADMIN" && quien.Rol != "PROPIETARIO")
                    {
                        return ErrorFuncion("sin_permiso", 403);
                    }
                    // The duplicate-address check runs before the licence checks, so a repeated
                    // address reports correo_existente even when the licence is read-only.
                    if (_db.CuentaPorCorreo(correo) != null)
                    {
                        return ErrorFuncion("correo_existente", 400);
                    }
                    if (BloqueoEscritura() != null)
                    {
                        return ErrorFuncion("licencia_solo_lectura", 403);
                    }
                    // ColaboradoresActivos counts non-owner rows that are neither deleted nor
                    // deactivated. With 3 seats and 3 in use, a fourth collaborator is refused.
                    // With 0 seats, every creation is refused.
                    if (ColaboradoresActivos() >= Licencia.Actual().UsuariosPermitidos)
                    {
                        return ErrorFuncion("licencia_limite_usuarios", 403);
                    }
                    // The account and its usuarios row are created inside the same write block.
                    _db.Escribir(() =>
                    {
                        BaseServidor.Cuenta cuenta = _db.CrearCuenta(correo, Seguridad.HashContrasena(password));
                        CrearFilaUsuario(empresa, cuenta, Campo("nombre"), Campo("apellido"), Campo("telefono"), rol);
                        return true;
                    });
                    // The licence is notified only after the write has completed.
                    Licencia.ReportarCambio();
                    return Json(new JsonObject { ["ok"] = true });
                }
                case "cambiar-password-colaborador":
                {
                    string correo = Campo("correo");
                    string password = cuerpo["password"]?.ToString() ?? string.Empty;
                    if (password.Length < 6)
                    {
                        return ErrorFuncion("datos_invalidos", 400);
                    }
                    BaseServidor.Cuenta? cuenta = _db.CuentaPorCorreo(correo);
                    if (cuenta == null)
                    {
                        // An unknown or empty address ends here with 404.
                        return ErrorFuncion("usuario_no_encontrado", 404);
                    }
                    // La contraseña del propietario no se cambia por acá, y la de otro administrador solo la cambia el propietario.
                    JsonObject? usuario = UsuarioDe(cuenta.Id);
                    // The owner's password is never changed here. An ADMIN may change their own
                    // password or that of any non-admin collaborator, but not another ADMIN's. An
                    // account with no usuarios row passes this check.
                    if (usuario != null && (Consulta.Texto(usuario["rol"]) == "PROPIETARIO"
                        || (Consulta.Texto(usuario["rol"]) == "ADMIN" && quien.Rol != "PROPIETARIO" && cuenta.Id != quien.CuentaId)))
                    {
                        return ErrorFuncion("no_permitido", 403);
                    }
                    _db.CambiarHash(cuenta.Id, Seguridad.HashContrasena(password));
                    return Json(new JsonObject { ["ok"] = true });
                }
                default:
                    // Any other function name gives 404.
                    return ErrorFuncion("funcion_no_disponible", 404);
            }
        });
    }

    /// <summary>
    /// Every function error has the same shape: only an error code, with 400 as the default status.
    /// </summary>
    internal static IResult ErrorFuncion(string codigo, int estado = 400) =>
        Json(new JsonObject { ["error"] = codigo }, estado);
}

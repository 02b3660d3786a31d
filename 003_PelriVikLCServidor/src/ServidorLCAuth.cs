/*
 * Imitates the GoTrue login endpoints. The password and refresh_token grants both end in Sesion,
 * which signs an access token valid for VidaToken, opens a new refresh session and attaches the
 * GoTrue-shaped user built by UsuarioAuth. A password login checks the stored hash first. It then
 * rejects accounts whose usuarios row is deactivated or deleted, and accounts that MotivoSinAcceso
 * keeps out under the licence. The /user routes identify the caller from the bearer token, and
 * logout closes one refresh session. The self-service sign-up routes always answer 422. Every
 * failure goes through ErrorAuth.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// La entrada: el mismo dialecto que GoTrue, con el que el programa de Windows inicia
/// sesión, renueva el token y cambia la contraseña.
/// </summary>
public sealed partial class ServidorLC
{
    /// <summary>
    /// Called once from IniciarAsync, together with the other Mapear methods, before the
    /// application starts.
    /// </summary>
    private void MapearAuth(IEndpointRouteBuilder app)
    {
        app.MapGet("/auth/v1/health", () => Json(new JsonObject
        {
            ["name"] = "PelriVik LC",
            ["description"] = "ok"
        }));

        app.MapGet("/auth/v1/settings", () => Json(new JsonObject
        {
            ["disable_signup"] = true,
            ["external"] = new JsonObject()
        }));

        app.MapPost("/auth/v1/token", async (HttpRequest req) =>
        {
            var cuerpo = await LeerCuerpo(req) as JsonObject;
            // The grant type is read from the query string. Any value other than password or
            // refresh_token falls through to the final else and gets a 400.
            string tipo = req.Query["grant_type"].ToString();
            BaseServidor.Cuenta? cuenta;
            if (tipo == "password")
            {
                // The email field is tried first and then phone, and either value is looked up as
                // the account's mail address.
                string usuario = cuerpo?["email"]?.ToString() ?? cuerpo?["phone"]?.ToString() ?? string.Empty;
                cuenta = _db.CuentaPorCorreo(usuario);
                // An unknown account and a wrong password get the same error text, so the response
                // does not tell them apart.
                if (cuenta == null || !Seguridad.VerificarContrasena(cuerpo?["password"]?.ToString() ?? string.Empty, cuenta.Hash))
                {
                    return ErrorAuth(400, "invalid_credentials", "Invalid login credentials");
                }
                JsonObject? fila = UsuarioDe(cuenta.Id);
                // A row is refused when activo is false or deleted_at holds a value. An account
                // with no usuarios row skips this check.
                if (fila != null && (fila["activo"]?.GetValue<bool>() == false || !EsNulo(fila["deleted_at"])))
                {
                    return ErrorAuth(400, "user_banned", "Usuario desactivado");
                }
                // MotivoSinAcceso returns null for the owner. For a collaborator it returns a
                // prefixed text that is passed on as the message. For example, a licence for 2
                // users refuses the third collaborator by creation order with licencia_limite.
                if (MotivoSinAcceso(cuenta.Id) is { } motivo)
                {
                    return ErrorAuth(400, "user_banned", motivo);
                }
            }
            else if (tipo == "refresh_token")
            {
                string sesion = cuerpo?["refresh_token"]?.ToString() ?? string.Empty;
                string? cuentaId = _db.CuentaDeSesion(sesion);
                cuenta = cuentaId == null ? null : _db.CuentaPorId(cuentaId);
                if (cuenta == null)
                {
                    return ErrorAuth(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                }
                // The licence is checked again on renewal, so an account that has left the package
                // loses access at its next refresh even while holding a valid refresh token.
                if (MotivoSinAcceso(cuenta.Id) != null)
                {
                    return ErrorAuth(400, "refresh_token_not_found", "Invalid Refresh Token: licencia");
                }
                // Cada renovación gasta la sesión anterior.
                _db.CerrarSesion(sesion);
            }
            else
            {
                return ErrorAuth(400, "unsupported_grant_type", "Tipo de acceso no disponible en PelriVik LC");
            }
            // Both successful branches leave cuenta non-null here, and every call opens a fresh
            // refresh session.
            return Json(Sesion(cuenta));
        });

        app.MapGet("/auth/v1/user", (HttpContext ctx) =>
        {
            // A correctly signed token whose account no longer exists also gets the 401.
            if (Identificar(ctx) is not { } quien || _db.CuentaPorId(quien.CuentaId) is not { } cuenta)
            {
                return ErrorAuth(401, "bad_jwt", "invalid JWT");
            }
            return Json(UsuarioAuth(cuenta));
        });

        app.MapPut("/auth/v1/user", async (HttpContext ctx) =>
        {
            if (Identificar(ctx) is not { } quien || _db.CuentaPorId(quien.CuentaId) is not { } cuenta)
            {
                return ErrorAuth(401, "bad_jwt", "invalid JWT");
            }
            string? password = (await LeerCuerpo(ctx.Request) as JsonObject)?["password"]?.ToString();
            // A missing password, or one shorter than 6 characters, is ignored without an error,
            // and the user is still returned with 200.
            if (password != null && password.Length >= 6)
            {
                _db.CambiarHash(cuenta.Id, Seguridad.HashContrasena(password));
            }
            return Json(UsuarioAuth(cuenta));
        });

        app.MapPost("/auth/v1/logout", async (HttpRequest req) =>
        {
            // A body without refresh_token still gets 204. The access token is not touched and
            // stays usable until it expires.
            string? sesion = (await LeerCuerpo(req) as JsonObject)?["refresh_token"]?.ToString();
            if (sesion != null)
            {
                _db.CerrarSesion(sesion);
            }
            return Results.NoContent();
        });

        // Las cuentas las crea el propietario: el alta por cuenta propia no existe.
        foreach (string ruta in new[] { "/auth/v1/signup", "/auth/v1/otp", "/auth/v1/verify", "/auth/v1/recover", "/auth/v1/magiclink" })
        {
            // One handler is mapped for each listed route, and all of them give the same 422.
            app.MapPost(ruta, () => ErrorAuth(422, "signup_disabled", "No disponible en PelriVik LC: el propietario crea las cuentas desde Usuarios."));
        }
    }

    /// <summary>
    /// Short alias for Consulta.EsNulo, used by the login check.
    /// </summary>
    private static bool EsNulo(JsonNode? n) => Consulta.EsNulo(n);

    /// <summary>La fila de usuarios de una cuenta.</summary>
    private JsonObject? UsuarioDe(string cuentaId) =>
        _db.Primera("usuarios", u => u["supabase_user_id"]?.ToString() == cuentaId);

    /// <summary>
    /// code carries the numeric status. error_code and error both hold the text code, and msg and
    /// error_description both hold the message, so either pair of field names can be read.
    /// </summary>
    private static IResult ErrorAuth(int estado, string codigo, string mensaje) => Json(new JsonObject
    {
        ["code"] = estado,
        ["error_code"] = codigo,
        ["msg"] = mensaje,
        ["error"] = codigo,
        ["error_description"] = mensaje
    }, estado);

    private JsonObject Sesion(BaseServidor.Cuenta cuenta)
    {
        // vence is computed once, so the token's expiry and expires_at agree. With 12 hours,
        // expires_in is 43200.
        DateTimeOffset vence = DateTimeOffset.UtcNow.Add(VidaToken);
        return new JsonObject
        {
            ["access_token"] = Seguridad.CrearToken(_secreto, cuenta.Id, cuenta.Correo, vence),
            ["token_type"] = "bearer",
            ["expires_in"] = (long)VidaToken.TotalSeconds,
            ["expires_at"] = vence.ToUnixTimeSeconds(),
            ["refresh_token"] = _db.NuevaSesion(cuenta.Id),
            ["user"] = UsuarioAuth(cuenta)
        };
    }

    /// <summary>
    /// Every date field repeats the account's creation time, and the metadata is fixed for all
    /// accounts.
    /// </summary>
    private static JsonObject UsuarioAuth(BaseServidor.Cuenta c) => new()
    {
        ["id"] = c.Id,
        ["aud"] = "authenticated",
        ["role"] = "authenticated",
        ["email"] = c.Correo,
        ["email_confirmed_at"] = c.Creada,
        ["confirmed_at"] = c.Creada,
        ["created_at"] = c.Creada,
        ["updated_at"] = c.Creada,
        ["app_metadata"] = new JsonObject
        {
            ["provider"] = "email",
            ["providers"] = new JsonArray("email")
        },
        ["user_metadata"] = new JsonObject { ["admin_pass_set"] = true },
        ["identities"] = new JsonArray()
    };
}

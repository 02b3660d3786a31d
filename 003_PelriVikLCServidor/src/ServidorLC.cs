using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PelriVik.LC.Servidor;

/// <summary>
/// PelriVik LC: habla por HTTP el mismo dialecto que PostgREST, GoTrue, PostgreSQL y
/// Storage, así el programa de Windows conecta sin haberse enterado de que ya no es
/// Supabase. El texto de los errores y los requisitos de las contraseñas se repiten
/// tal cual, porque el programa busca palabras concretas y si cambian algo deja de
/// funcionar. No se cambian los nombres de las funciones, las tablas ni las columnas.
/// </summary>
public sealed partial class ServidorLC : IAsyncDisposable
{
    /// <summary>Puerto por defecto.</summary>
    public const int PuertoPorDefecto = 5480;

    /// <summary>Lo que dura un token de acceso.</summary>
    private static readonly TimeSpan VidaToken = TimeSpan.FromHours(12);

    /// <summary>Un solo escritor a la vez en la bitácora de errores.</summary>
    private static readonly object CandadoBitacora = new();

    private readonly BaseServidor _db;
    private readonly byte[] _secreto;
    private WebApplication? _app;

    public int Puerto { get; }

    public string CarpetaDatos { get; }

    public LicenciaLC Licencia { get; }

    /// <summary>La empresa de este servidor, o null si todavía no se configuró.</summary>
    public string? EmpresaId => _db.Leer("empresa_id");

    public bool Configurado => EmpresaId != null && _db.ContarCuentas() > 0;

    /// <summary>
    /// The signing secret is made once and kept in the database, so tokens issued before a restart
    /// still validate after it.
    /// </summary>
    public ServidorLC(string carpetaDatos, int puerto)
    {
        CarpetaDatos = carpetaDatos;
        Puerto = puerto;
        _db = new BaseServidor(carpetaDatos);
        string? secreto = _db.Leer("jwt_secreto");
        if (secreto == null)
        {
            // 48 random bytes encode to a 64-character Base64 string, which is the form stored
            // under jwt_secreto.
            secreto = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            _db.Escribir("jwt_secreto", secreto);
        }
        _secreto = Convert.FromBase64String(secreto);
        // The licence receives these two methods as callbacks, so it can read the current
        // collaborator count and owner whenever it needs them.
        Licencia = new LicenciaLC(_db, ColaboradoresActivos, DatosPropietario);
    }

    public async Task IniciarAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(Puerto);
            // 60 * 1024 * 1024 = 62,914,560 bytes caps every request body, Storage uploads
            // included.
            k.Limits.MaxRequestBodySize = 60 * 1024 * 1024;
        });
        // Request bodies here are read only with async calls. With synchronous IO turned off, a
        // synchronous read would throw.
        builder.Services.Configure<KestrelServerOptions>(o => o.AllowSynchronousIO = false);

        WebApplication app = builder.Build();
        string bitacora = Path.Combine(CarpetaDatos, "errores.log");

        // Todo lo que falla queda anotado; los 401 no, porque son el día a día de un token vencido.
        app.Use(async (HttpContext ctx, Func<Task> siguiente) =>
        {
            try
            {
                await siguiente();
            }
            catch (Exception e)
            {
                Registrar(bitacora, $"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} → 500 {e.GetType().Name}: {e.Message}");
                // Once the response has started, its status can no longer change, so the failure
                // is only logged. The 500 JSON is written only while headers are still open.
                if (!ctx.Response.HasStarted)
                {
                    ctx.Response.StatusCode = 500;
                    await ctx.Response.WriteAsync("{\"code\":\"XX000\",\"message\":\"error interno del servidor de PelriVik LC\"}");
                }
                return;
            }
            // This check runs after the endpoint has returned, so it sees the final status code.
            if (ctx.Response.StatusCode >= 400 && ctx.Response.StatusCode != 401)
            {
                Registrar(bitacora, $"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} → {ctx.Response.StatusCode}");
            }
        });

        // Endpoint routing ranks literal segments above parameters whatever this order is. That is
        // why /storage/v1/object/public/... reaches its own route and not the {bucket} one.
        MapearLc(app);
        MapearLicencia(app);
        MapearAuth(app);
        MapearRest(app);
        MapearRpc(app);
        MapearFunciones(app);
        MapearStorage(app);

        // _app is assigned only after StartAsync succeeds, so DisposeAsync skips an app that
        // failed to start.
        await app.StartAsync();
        _app = app;
        // Startup waits at most 5 seconds for the first licence check. If it takes longer, it
        // keeps running without holding up the start.
        await Task.WhenAny(Licencia.IniciarRevisiones(), Task.Delay(TimeSpan.FromSeconds(5)));
    }

    public async ValueTask DisposeAsync()
    {
        // The licence is disposed first and the database last, because the licence and in-flight
        // requests were given _db and may still use it.
        Licencia.Dispose();
        if (_app != null)
        {
            await _app.DisposeAsync();
        }
        _db.Dispose();
    }

    /// <summary>Agrega una línea a la bitácora; pasado el mega se empieza de nuevo.</summary>
    private static void Registrar(string archivo, string linea)
    {
        try
        {
            // The lock is static, so every ServidorLC in the process shares a single writer for
            // the log.
            lock (CandadoBitacora)
            {
                // Past 1,000,000 bytes the whole file is deleted and no old lines are kept.
                // Timestamps are local time.
                if (File.Exists(archivo) && new FileInfo(archivo).Length > 1_000_000)
                {
                    File.Delete(archivo);
                }
                File.AppendAllText(archivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {linea}{Environment.NewLine}");
            }
        }
        catch
        {
            // La bitácora no debe tumbar una petición.
        }
    }

    /// <summary>Quién hace la llamada, según el token Bearer; null si no es válido.</summary>
    private Llamante? Identificar(HttpContext ctx)
    {
        string cabecera = ctx.Request.Headers.Authorization.ToString();
        // The "Bearer " match ignores case, and [7..] skips its 7 characters. Any other header
        // passes a null token to ValidarToken.
        string? token = cabecera.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? cabecera[7..].Trim()
            : null;
        string? cuentaId = Seguridad.ValidarToken(_secreto, token);
        if (cuentaId == null)
        {
            return null;
        }
        // A valid signature is not enough. The account must still exist, so deleting an account
        // cuts off its unexpired tokens.
        BaseServidor.Cuenta? cuenta = _db.CuentaPorId(cuentaId);
        if (cuenta == null)
        {
            return null;
        }
        // Usuario may be null. An account with no usuarios row is still identified, just without
        // role or company data.
        JsonObject? usuario = _db.Primera("usuarios", u => u["supabase_user_id"]?.ToString() == cuentaId);
        return new Llamante(cuenta.Id, cuenta.Correo, usuario);
    }

    /// <summary>
    /// A null body is sent as the JSON literal null, which the RPC calls use as their empty reply.
    /// </summary>
    private static IResult Json(JsonNode? cuerpo, int estado = 200) =>
        Results.Content(cuerpo?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, estado);

    /// <summary>
    /// PostgREST error shape: code, details, hint, message, with details and hint always null.
    /// </summary>
    private static IResult ErrorPostgrest(int estado, string codigo, string mensaje) => Json(new JsonObject
    {
        ["code"] = codigo,
        ["details"] = null,
        ["hint"] = null,
        ["message"] = mensaje
    }, estado);

    private static IResult NoAutorizado() => Json(new JsonObject
    {
        ["code"] = "PGRST301",
        ["message"] = "JWT inválido o vencido"
    }, 401);

    /// <returns>El cuerpo como JSON, o null si vino vacío.</returns>
    private static async Task<JsonNode?> LeerCuerpo(HttpRequest req)
    {
        using var lector = new StreamReader(req.Body);
        string texto = await lector.ReadToEndAsync();
        // A body of only whitespace counts as empty. Malformed JSON throws, and the middleware
        // turns that into the 500 reply.
        return string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto);
    }

    /// <summary>Estado del servidor y la puesta en marcha: la empresa y su propietario.</summary>
    private void MapearLc(IEndpointRouteBuilder app)
    {
        app.MapGet("/lc/v1/estado", () =>
        {
            var estado = new JsonObject { ["app"] = "PelriVik LC", ["configurado"] = Configurado };
            string? empresa = EmpresaId;
            // negocio is the nombre of the empresas row whose sync_id equals empresa_id. It is
            // null before setup.
            estado["negocio"] = empresa != null
                ? _db.Filas("empresas").FirstOrDefault(e => e["sync_id"]?.ToString() == empresa)?["nombre"]?.DeepClone()
                : null;
            return Json(estado);
        });

        app.MapPost("/lc/v1/configurar", async (HttpRequest req) =>
        {
            // Once there is a company and at least one account, setup is refused, so this route
            // cannot replace an existing owner.
            if (Configurado)
            {
                return Json(new JsonObject { ["error"] = "ya_configurado" }, 409);
            }
            var cuerpo = await LeerCuerpo(req) as JsonObject;
            string negocio = cuerpo?["negocio"]?.ToString().Trim() ?? string.Empty;
            string nombre = cuerpo?["nombre"]?.ToString().Trim() ?? string.Empty;
            string apellido = cuerpo?["apellido"]?.ToString().Trim() ?? string.Empty;
            string correo = cuerpo?["correo"]?.ToString().Trim() ?? string.Empty;
            string password = cuerpo?["password"]?.ToString() ?? string.Empty;
            // The password is not trimmed, so spaces count toward the 6-character minimum used
            // everywhere a password is set.
            if (negocio.Length == 0 || nombre.Length == 0 || correo.Length == 0 || password.Length < 6)
            {
                return Json(new JsonObject { ["error"] = "datos_invalidos" }, 400);
            }

            _db.Escribir(() =>
            {
                string empresa = Guid.NewGuid().ToString();
                string ahora = BaseServidor.Ahora();
                long id = _db.NuevoId("empresas");
                _db.Guardar("empresas", id, new JsonObject
                {
                    ["id"] = id,
                    ["sync_id"] = empresa,
                    ["nombre"] = negocio,
                    ["created_at"] = ahora,
                    ["updated_at"] = ahora
                });
                BaseServidor.Cuenta cuenta = _db.CrearCuenta(correo, Seguridad.HashContrasena(password));
                CrearFilaUsuario(empresa, cuenta, nombre, apellido, string.Empty, "PROPIETARIO");
                // empresa_id is written last, so Configurado turns true only after the company,
                // the account and the owner row exist.
                _db.Escribir("empresa_id", empresa);
                return true;
            });
            return Json(new JsonObject { ["ok"] = true });
        });

        app.MapGet("/lc/v1/versiones", (HttpContext ctx) =>
        {
            // Unlike estado, the table versions require a valid token.
            if (Identificar(ctx) is null)
            {
                return NoAutorizado();
            }
            var versiones = new JsonObject();
            foreach (var (tabla, version) in _db.Versiones())
            {
                versiones[tabla] = version;
            }
            return Json(versiones);
        });
    }

    /// <summary>La fila de usuarios que acompaña a una cuenta nueva.</summary>
    private JsonObject CrearFilaUsuario(string empresaId, BaseServidor.Cuenta cuenta, string nombre, string apellido, string telefono, string rol)
    {
        string ahora = BaseServidor.Ahora();
        // supabase_user_id ties this row to the account. Identificar, UsuarioDe and the licence
        // seat count all look rows up by it.
        long id = _db.NuevoId("usuarios");
        var fila = new JsonObject
        {
            ["id"] = id,
            ["supabase_user_id"] = cuenta.Id,
            ["empresa_id"] = empresaId,
            ["sync_id"] = Guid.NewGuid().ToString(),
            ["nombre"] = nombre,
            ["apellido"] = apellido,
            ["correo"] = cuenta.Correo,
            ["telefono"] = telefono,
            ["rol"] = rol,
            ["activo"] = true,
            ["debe_verificar_correo"] = false,
            ["foto_perfil_path"] = null,
            ["deleted_at"] = null,
            ["created_at"] = ahora,
            ["updated_at"] = ahora
        };
        _db.Guardar("usuarios", id, fila);
        // Audited with no caller, so the entry shows "Sistema" as the user.
        Auditar(null, "CREAR", "usuarios", null, fila);
        return fila;
    }

    /// <summary>
    /// La licencia. El programa habla con estas rutas para mostrar el modo en que está,
    /// los días que faltan y para activar una clave nueva.
    /// </summary>
    private void MapearLicencia(IEndpointRouteBuilder app)
    {
        app.MapGet("/lc/v1/licencia", () => Json(EstadoJson(Licencia.Actual())));

        app.MapPost("/lc/v1/licencia/activar", async (HttpContext ctx) =>
        {
            if (!PuedeAdministrarLicencia(ctx))
            {
                return Json(new JsonObject { ["error"] = "solo_propietario" }, 403);
            }
            var pedido = await LeerCuerpo(ctx.Request) as JsonObject;
            // A missing clave is passed on as an empty string.
            LicenciaLC.Resultado r = await Licencia.ActivarAsync(pedido?["clave"]?.ToString() ?? string.Empty);
            JsonObject a = EstadoJson(Licencia.Actual());
            a["ok"] = r.Ok;
            a["codigo"] = r.Codigo;
            a["resultado"] = r.Mensaje;
            return Json(a);
        });

        app.MapPost("/lc/v1/licencia/revisar", async (HttpContext ctx) =>
        {
            if (!PuedeAdministrarLicencia(ctx))
            {
                // Besides the owner and the server machine itself, any administrator may ask for a
                // recheck, but not activate a key.
                if (Identificar(ctx)?.EsAdministrador != true)
                {
                    return Json(new JsonObject { ["error"] = "solo_propietario" }, 403);
                }
            }
            bool paso = await Licencia.RevisarAsync();
            JsonObject a = EstadoJson(Licencia.Actual());
            a["ok"] = paso;
            // A failed check always reports the SIN_CONEXION message, whatever the cause.
            a["resultado"] = paso ? "Licencia revisada." : LicenciaLC.MensajeCodigo("SIN_CONEXION", null);
            return Json(a);
        });

        // Recuperación del acceso del propietario cuando se olvidó la contraseña.
        //
        // Solo se acepta desde la propia máquina, y el código se confirma con la
        // licencia antes de cambiar nada.
        app.MapPost("/lc/v1/recuperar", async (HttpContext ctx) =>
        {
            // A missing remote address is refused the same as a remote one.
            if (ctx.Connection.RemoteIpAddress is not { } ip || !System.Net.IPAddress.IsLoopback(ip))
            {
                return Json(new JsonObject
                {
                    ["error"] = "solo_pc_servidor",
                    ["mensaje"] = "La recuperación solo se hace en la PC servidor."
                }, 403);
            }

            var pedido = await LeerCuerpo(ctx.Request) as JsonObject;
            string codigo = pedido?["codigo"]?.ToString() ?? string.Empty;
            string password = pedido?["password"]?.ToString() ?? string.Empty;

            // The password is checked before the code goes to the licence, so a short password
            // never reaches RecuperarAsync.
            if (password.Length < 6)
            {
                return Json(new JsonObject
                {
                    ["error"] = "datos_invalidos",
                    ["mensaje"] = "La contraseña debe tener al menos 6 caracteres."
                }, 400);
            }

            // La recuperación le cambia la contraseña al propietario del comercio y a
            // nadie más.
            JsonObject? dueno = _db.Primera("usuarios",
                u => Consulta.Texto(u["rol"]) == "PROPIETARIO" && Consulta.EsNulo(u["deleted_at"]));
            // The first non-deleted PROPIETARIO row is used. Its account must still exist, or the
            // request ends with 404.
            BaseServidor.Cuenta? cuenta = dueno == null
                ? null
                : _db.CuentaPorId(Consulta.Texto(dueno["supabase_user_id"]));
            if (cuenta == null)
            {
                return Json(new JsonObject
                {
                    ["error"] = "sin_propietario",
                    ["mensaje"] = "Este servidor no tiene propietario."
                }, 404);
            }

            // The recovery code is checked only after an owner account is known to exist.
            LicenciaLC.Resultado r = await Licencia.RecuperarAsync(codigo);
            if (!r.Ok)
            {
                return Json(new JsonObject
                {
                    ["error"] = r.Codigo,
                    ["mensaje"] = r.Mensaje
                }, 400);
            }

            _db.CambiarHash(cuenta.Id, Seguridad.HashContrasena(password));
            // Given with an explicit accion, so the entry stores this object under datos and shows
            // "Sistema" as the user.
            _db.Escribir(() =>
            {
                Auditar(null, "RECUPERAR_ACCESO", "usuarios", null, new JsonObject
                {
                    ["empresa_id"] = EmpresaId,
                    ["correo"] = cuenta.Correo,
                    ["descripcion"] = "Contraseña del propietario restablecida con código de Pelteno"
                });
                return true;
            });

            return Json(new JsonObject { ["ok"] = true, ["usuario"] = cuenta.Correo });
        });
    }

    /// <summary>El propietario del comercio: quien administra su licencia.</summary>
    private (string Correo, string Nombre)? DatosPropietario()
    {
        JsonObject? dueno = _db.Primera("usuarios",
            u => Consulta.Texto(u["rol"]) == "PROPIETARIO" && Consulta.EsNulo(u["deleted_at"]));
        if (dueno == null)
        {
            return null;
        }
        // The correo comes from the account when it exists, otherwise from the row itself.
        BaseServidor.Cuenta? cuenta = _db.CuentaPorId(Consulta.Texto(dueno["supabase_user_id"]));
        // Trim drops the space left over when the apellido is empty.
        string nombre = $"{Consulta.Texto(dueno["nombre"])} {Consulta.Texto(dueno["apellido"])}".Trim();
        return (cuenta?.Correo ?? Consulta.Texto(dueno["correo"]), nombre);
    }

    /// <summary>
    /// Quién puede cambiar la licencia.
    ///
    /// Desde la propia máquina se puede siempre: es donde se instala. En cualquier
    /// otro equipo hace falta entrar como propietario.
    /// </summary>
    private bool PuedeAdministrarLicencia(HttpContext ctx) =>
        ctx.Connection.RemoteIpAddress is { } ip && System.Net.IPAddress.IsLoopback(ip)
            ? true
            : Identificar(ctx)?.Rol == "PROPIETARIO";

    /// <summary>
    /// usuarios_en_uso is counted live on every call. Dates use the round-trip "o" format.
    /// </summary>
    private JsonObject EstadoJson(EstadoLicencia e) => new()
    {
        ["modo"] = e.Modo.ToString(),
        ["permite_escribir"] = e.PermiteEscribir,
        ["usuarios_permitidos"] = e.UsuariosPermitidos,
        ["usuarios_en_uso"] = ColaboradoresActivos(),
        ["clave"] = e.Clave,
        ["negocio"] = e.Negocio,
        ["vence"] = e.Vence?.ToString("o"),
        ["ultima_revision"] = e.UltimaRevision?.ToString("o"),
        ["mensaje"] = e.Mensaje
    };

    /// <summary>
    /// Las cuentas que entran a trabajar: todas menos las del propietario.
    ///
    /// En la base se quedan aunque se hayan dado de baja — para no perder el
    /// rastro de quién hizo cada cosa —, pero al contar lo que ocupa se dejan
    /// afuera ese rastro y los desactivados.
    /// </summary>
    private List<JsonObject> Colaboradores() => _db.Filas("usuarios")
        .Where(u => Consulta.Texto(u["rol"]) != "PROPIETARIO" && OcupaLugar(u))
        .OrderBy(u => Id(u) ?? long.MaxValue).ToList();

    /// <summary>
    /// Si la cuenta ocupa un lugar de la licencia: no está borrada ni desactivada.
    /// </summary>
    private static bool OcupaLugar(JsonObject u) =>
        Consulta.EsNulo(u["deleted_at"])
        && (u["activo"] is not JsonValue v
            || !v.TryGetValue<bool>(out bool activo)
            || activo);

    /// <summary>
    /// A row counts when deleted_at is null and activo is not a boolean false. Missing or
    /// non-boolean activo still takes a seat. Rows are ordered by id, with rows lacking an id last
    /// (long.MaxValue).
    /// </summary>
    private int ColaboradoresActivos() => Colaboradores().Count;

    /// <summary>Bloqueo único para todo lo que escribe en la base.</summary>
    private IResult? BloqueoEscritura()
    {
        EstadoLicencia e = Licencia.Actual();
        // null means writing is allowed. Otherwise the 403 carries code 42501 and the licence
        // message.
        return e.PermiteEscribir ? null : ErrorPostgrest(403, "42501", $"licencia_solo_lectura: {e.Mensaje}");
    }

    /// <summary>
    /// Si esta cuenta puede estar entrando según la licencia.
    ///
    /// El propietario siempre entra: sin él nadie va a poder soltar las cuentas de
    /// los demás. A los colaboradores los deja de a la cantidad que da el paquete,
    /// en el orden en que se crearon.
    /// </summary>
    private string? MotivoSinAcceso(string cuentaId)
    {
        JsonObject? u = UsuarioDe(cuentaId);
        // An account with no usuarios row is let through, the same as the owner.
        if (u is null || Consulta.Texto(u["rol"]) == "PROPIETARIO")
        {
            return null;
        }
        EstadoLicencia e = Licencia.Actual();
        // Zero or negative seats means only the owner enters. Trial modes get their own message.
        if (e.UsuariosPermitidos <= 0)
        {
            return e.Modo is ModoLicencia.Prueba or ModoLicencia.PruebaVencida
                ? "licencia_prueba: Durante la prueba gratis solo puede entrar el propietario."
                : "licencia_limite: Tu licencia no incluye usuarios adicionales.";
        }
        // Positions are 0-based in creation (id) order. With UsuariosPermitidos = 3, indexes 0–2
        // enter and the fourth collaborator (index 3) is refused. Deactivated or deleted accounts
        // are not in the list, so they get -1 and are refused too.
        int lugar = Colaboradores().FindIndex(c => Consulta.Texto(c["supabase_user_id"]) == cuentaId);
        return lugar < 0 || lugar >= e.UsuariosPermitidos
            ? $"licencia_limite: Tu licencia permite {e.UsuariosPermitidos} usuario(s) además del propietario y este no entra en el paquete."
            : null;
    }

    /// <summary>Si las cuentas que se reactivan caben todavía en el paquete.</summary>
    private IResult? RevisarLimiteReactivacion(List<JsonObject> filas, JsonObject cambios)
    {
        // Only rows that hold no seat now but would hold one after the patch are counted. Rows
        // already active are already inside ColaboradoresActivos.
        int sumanLugares = 0;
        foreach (JsonObject f in filas)
        {
            if (Consulta.Texto(f["rol"]) == "PROPIETARIO" || OcupaLugar(f))
            {
                continue;
            }
            // The patch is tried on a copy, so the stored row is untouched if the limit is
            // exceeded.
            var reingresar = (JsonObject)f.DeepClone();
            foreach (var (clave, valor) in cambios)
            {
                reingresar[clave] = valor?.DeepClone();
            }
            // A patch that turns the row into PROPIETARIO takes no seat.
            if (Consulta.Texto(reingresar["rol"]) != "PROPIETARIO" && OcupaLugar(reingresar))
            {
                sumanLugares++;
            }
        }
        if (sumanLugares == 0)
        {
            return null;
        }
        int permitidos = Licencia.Actual().UsuariosPermitidos;
        // Example: 2 active, 3 allowed, and a patch that reactivates 2 gives 2 + 2 = 4 > 3, so it
        // is refused.
        return ColaboradoresActivos() + sumanLugares <= permitidos
            ? null
            : ErrorPostgrest(403, "42501", $"licencia_limite_usuarios: Tu licencia permite {permitidos} usuario(s) activos además del propietario.");
    }
}

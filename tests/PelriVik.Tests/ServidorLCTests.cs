/*
 * Runs an in-process LC server over real HTTP on loopback and checks its setup, login, REST, RPC
 * and storage endpoints. ServidorEnProceso finds a free port, builds an HttpClient on that
 * address, starts ServidorLC over a new temporary folder, and offers Enviar to send requests with
 * an optional bearer token, extra headers and a JSON body. ServidorConfigurado starts one of those
 * servers, completes the first-time setup and logs in, keeping an owner access token. Every test
 * in ServidorLCTests shares that one server and database through IClassFixture, and each test
 * writes to its own table so row counts stay predictable. ServidorLCPuestaEnMarchaTests builds its
 * own server because it needs one that has not been set up yet.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using PelriVik.LC.Servidor;
using Xunit;

namespace PelriVik.Tests;

/// <summary>
/// Un servidor LC en proceso, en un puerto libre de 127.0.0.1 y con una carpeta de datos
/// nueva (que abre la prueba gratis de la licencia).
/// </summary>
public sealed class ServidorEnProceso : IAsyncLifetime
{
    /// <summary>
    /// Owner credentials used both by Configurar and by the password login in ServidorConfigurado.
    /// </summary>
    public const string Correo = "dueno@taller.test";
    public const string Contrasena = "secreto123";

    /// <summary>
    /// The GUID in "N" format gives each instance its own data folder, so separate fixtures never
    /// open the same database.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "pelrivik_lc_" + Guid.NewGuid().ToString("N"));
    private ServidorLC? _servidor;

    public HttpClient Http { get; private set; } = null!;

    public string Url => Http.BaseAddress!.GetLeftPart(UriPartial.Authority);

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS choose a free port; the listener is stopped again before the server
        // binds it, so only the number is kept.
        var sonda = new TcpListener(IPAddress.Loopback, 0);
        sonda.Start();
        int puerto = ((IPEndPoint)sonda.LocalEndpoint).Port;
        sonda.Stop();
        // Http must exist before EncenderAsync, which reads the port back from BaseAddress.
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{puerto}") };
        await EncenderAsync();
    }

    /// <summary>Enciende el servidor sobre la misma carpeta y el mismo puerto.</summary>
    public async Task EncenderAsync()
    {
        // Reusing the same folder and port means ApagarAsync followed by EncenderAsync restarts
        // the server with its stored data.
        _servidor = new ServidorLC(_carpeta, Http.BaseAddress!.Port);
        await _servidor.IniciarAsync();
    }

    public async Task ApagarAsync()
    {
        // Requires a running server; clearing the field afterwards lets DisposeAsync skip a server
        // that is already stopped.
        await _servidor!.DisposeAsync();
        _servidor = null;
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        if (_servidor != null)
        {
            await ApagarAsync();
        }
        // Pooled SQLite connections can keep the database files open, which would make the
        // recursive delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_carpeta, true);
    }

    /// <summary>
    /// Sent without a token; the password parameter lets a test try a value that is too short.
    /// </summary>
    public Task<HttpResponseMessage> Configurar(string password = Contrasena) =>
        Enviar(HttpMethod.Post, "/lc/v1/configurar", null,
            new JsonObject { ["negocio"] = "Taller Norte", ["nombre"] = "Ana", ["apellido"] = "Ruiz", ["correo"] = Correo, ["password"] = password });

    public async Task<HttpResponseMessage> Enviar(HttpMethod metodo, string ruta, string? token, JsonNode? cuerpo = null,
        params (string Nombre, string Valor)[] cabeceras)
    {
        // The relative route resolves against BaseAddress, and `using` disposes the request and
        // its content once the response is returned.
        using var pedido = new HttpRequestMessage(metodo, ruta);
        if (token != null)
        {
            pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        foreach (var (nombre, valor) in cabeceras)
        {
            // Adding without validation lets nonstandard values such as a Range of "1-2" with no
            // unit, or Prefer and vendor Accept headers, reach the server unchanged.
            pedido.Headers.TryAddWithoutValidation(nombre, valor);
        }
        if (cuerpo != null)
        {
            // A body is attached only when one is given, so GET and DELETE go out without content.
            pedido.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
        }
        return await Http.SendAsync(pedido);
    }

    /// <summary>
    /// Expects a JSON body; a response with nothing to parse makes JsonNode.Parse throw.
    /// </summary>
    public static async Task<JsonNode?> Leer(HttpResponseMessage r) => JsonNode.Parse(await r.Content.ReadAsStringAsync());
}

/// <summary>Un servidor ya configurado, con la sesión del propietario abierta.</summary>
public sealed class ServidorConfigurado : IAsyncLifetime
{
    public ServidorEnProceso Servidor { get; } = new();
    public string Token { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Order matters: the server must be running, then set up (setup failure throws here), and
        // only then can the password login succeed.
        await Servidor.InitializeAsync();
        (await Servidor.Configurar()).EnsureSuccessStatusCode();
        var r = await Servidor.Enviar(HttpMethod.Post, "/auth/v1/token?grant_type=password", null,
            new JsonObject { ["email"] = ServidorEnProceso.Correo, ["password"] = ServidorEnProceso.Contrasena });
        Token = (await ServidorEnProceso.Leer(r.EnsureSuccessStatusCode()))!["access_token"]!.GetValue<string>();
    }

    public Task DisposeAsync() => Servidor.DisposeAsync();
}

public sealed class ServidorLCPuestaEnMarchaTests
{
    [Fact]
    public async Task PrimeraConfiguracion_EnPruebaGratis_SoloUnaVezYConDatosValidos()
    {
        // Managed by hand instead of through a fixture; the finally block still deletes the folder
        // when an assertion fails.
        var s = new ServidorEnProceso();
        await s.InitializeAsync();
        try
        {
            var antes = await ServidorEnProceso.Leer(await s.Http.GetAsync("/lc/v1/estado"));
            Assert.False(antes!["configurado"]!.GetValue<bool>());

            // A fresh folder reports the trial mode "Prueba", which allows writes.
            var licencia = await ServidorEnProceso.Leer(await s.Http.GetAsync("/lc/v1/licencia"));
            Assert.Equal("Prueba", licencia!["modo"]!.GetValue<string>());
            Assert.True(licencia["permite_escribir"]!.GetValue<bool>());

            // A three-character password gets 400 with "datos_invalidos" and leaves the server
            // unconfigured, as the successful call below shows.
            var corta = await s.Configurar("123");
            Assert.Equal(HttpStatusCode.BadRequest, corta.StatusCode);
            Assert.Equal("datos_invalidos", (await ServidorEnProceso.Leer(corta))!["error"]!.GetValue<string>());

            Assert.Equal(HttpStatusCode.OK, (await s.Configurar()).StatusCode);
            var despues = await ServidorEnProceso.Leer(await s.Http.GetAsync("/lc/v1/estado"));
            Assert.True(despues!["configurado"]!.GetValue<bool>());
            Assert.Equal("Taller Norte", despues["negocio"]!.GetValue<string>());

            // A second setup on an already configured server is refused with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await s.Configurar()).StatusCode);
        }
        finally
        {
            await s.DisposeAsync();
        }
    }
}

public sealed class ServidorLCTests(ServidorConfigurado f) : IClassFixture<ServidorConfigurado>
{
    private ServidorEnProceso S => f.Servidor;

    /// <summary>
    /// The grant type goes in the query string and no bearer token is sent, because these calls
    /// obtain tokens.
    /// </summary>
    private Task<HttpResponseMessage> Token(string tipo, JsonObject cuerpo) =>
        S.Enviar(HttpMethod.Post, "/auth/v1/token?grant_type=" + tipo, null, cuerpo);

    /// <summary>
    /// GETs with the owner token, throws on any non-success status and expects a JSON array of
    /// rows.
    /// </summary>
    private async Task<JsonArray> Filas(string ruta, params (string, string)[] cabeceras)
    {
        var r = await S.Enviar(HttpMethod.Get, ruta, f.Token, null, cabeceras);
        return (JsonArray)(await ServidorEnProceso.Leer(r.EnsureSuccessStatusCode()))!;
    }

    /// <summary>
    /// Values are kept as JSON text, so strings keep their quotes ("\"Alcohol\"") and numbers do
    /// not; a missing or JSON-null property becomes "null".
    /// </summary>
    private static string[] Columna(JsonArray filas, string columna) =>
        filas.Select(x => x![columna]?.ToJsonString() ?? "null").ToArray();

    [Fact]
    public async Task InicioDeSesion_ConContrasena_YRenovacionGastaLaSesionAnterior()
    {
        // The email is sent in different letter case and still logs in, so the match ignores case.
        var entrada = await ServidorEnProceso.Leer((await Token("password",
            new JsonObject { ["email"] = "DUENO@taller.test", ["password"] = ServidorEnProceso.Contrasena })).EnsureSuccessStatusCode());
        string refresco = entrada!["refresh_token"]!.GetValue<string>();

        // The user endpoint returns the email as stored, in lower case.
        var usuario = await ServidorEnProceso.Leer(await S.Enviar(HttpMethod.Get, "/auth/v1/user", entrada["access_token"]!.GetValue<string>()));
        Assert.Equal(ServidorEnProceso.Correo, usuario!["email"]!.GetValue<string>());

        // A refresh grant returns a different refresh token, and its new access token is accepted
        // by REST.
        var renovada = await ServidorEnProceso.Leer((await Token("refresh_token",
            new JsonObject { ["refresh_token"] = refresco })).EnsureSuccessStatusCode());
        Assert.NotEqual(refresco, renovada!["refresh_token"]!.GetValue<string>());
        var filas = await S.Enviar(HttpMethod.Get, "/rest/v1/clientes", renovada["access_token"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.OK, filas.StatusCode);

        // Spending the old refresh token a second time is rejected with "refresh_token_not_found".
        var repetida = await Token("refresh_token", new JsonObject { ["refresh_token"] = refresco });
        Assert.Equal(HttpStatusCode.BadRequest, repetida.StatusCode);
        Assert.Equal("refresh_token_not_found", (await ServidorEnProceso.Leer(repetida))!["error_code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Acceso_RechazaContrasenaEquivocadaYTokenAusenteOFalso()
    {
        var mala = await Token("password", new JsonObject { ["email"] = ServidorEnProceso.Correo, ["password"] = "otra-cosa" });
        Assert.Equal(HttpStatusCode.BadRequest, mala.StatusCode);
        Assert.Equal("invalid_credentials", (await ServidorEnProceso.Leer(mala))!["error_code"]!.GetValue<string>());

        // An unknown email gets the same 400 status as a wrong password.
        var desconocido = await Token("password", new JsonObject { ["email"] = "nadie@taller.test", ["password"] = ServidorEnProceso.Contrasena });
        Assert.Equal(HttpStatusCode.BadRequest, desconocido.StatusCode);

        // A JWT has three dot-separated parts; the header and payload are kept and the signature
        // is replaced by 'A's of the same length, so only signature checking can reject it.
        string[] partes = f.Token.Split('.');
        string alterado = partes[0] + "." + partes[1] + "." + new string('A', partes[2].Length);
        // A missing header, a string that is not a JWT, and the tampered token must each get 401
        // from both REST and RPC.
        foreach (string? token in new[] { null, "no-es-un-jwt", alterado })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await S.Enviar(HttpMethod.Get, "/rest/v1/clientes", token)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await S.Enviar(HttpMethod.Post, "/rest/v1/rpc/pelrivik_siguiente_folio", token, new JsonObject())).StatusCode);
        }
    }

    [Fact]
    public async Task Rest_InsertaYLeeConFiltrosOrdenYRango()
    {
        // "return=representation" makes the POST return the created rows; empresa_id is sent
        // empty, and the server fills it in.
        var alta = await S.Enviar(HttpMethod.Post, "/rest/v1/piezas", f.Token, new JsonArray(
            new JsonObject { ["nombre"] = "Pantalla A10", ["stockactual"] = 9, ["empresa_id"] = "", ["deleted_at"] = null },
            new JsonObject { ["nombre"] = "pantalla A20", ["stockactual"] = 10, ["empresa_id"] = "", ["deleted_at"] = null },
            new JsonObject { ["nombre"] = "Batería A10", ["stockactual"] = null, ["empresa_id"] = "", ["deleted_at"] = null },
            new JsonObject { ["nombre"] = "Flex carga", ["stockactual"] = 2, ["empresa_id"] = "", ["deleted_at"] = "2026-01-01T00:00:00+00:00" }),
            ("Prefer", "return=representation"));
        Assert.Equal(HttpStatusCode.Created, alta.StatusCode);
        var creadas = (JsonArray)(await ServidorEnProceso.Leer(alta))!;
        Assert.All(creadas, c => Assert.True(c!["id"]!.GetValue<long>() > 0));
        Assert.All(creadas, c => Assert.False(string.IsNullOrEmpty(c!["empresa_id"]!.GetValue<string>())));

        // Números comparados como números ("9" < "10"), fechas como instantes, nulos fuera, like sin mayúsculas, in y or.
        Assert.Equal(["\"pantalla A20\""], Columna(await Filas("/rest/v1/piezas?select=nombre&stockactual=gt.9"), "nombre"));
        // ilike ignores case and * is a wildcard, so both "Pantalla A10" and "pantalla A20" match.
        Assert.Equal(2, (await Filas("/rest/v1/piezas?nombre=ilike.pantalla*")).Count);
        // like keeps case, so only "pantalla A20" matches.
        Assert.Single(await Filas("/rest/v1/piezas?nombre=like.pantalla*"));
        // Three rows have no deleted_at; only "Flex carga" has one.
        Assert.Equal(3, (await Filas("/rest/v1/piezas?deleted_at=is.null")).Count);
        // 20:00 at -05:00 is 01:00 UTC on the first of January, later than the stored midnight
        // UTC, so no row matches, while a plain text comparison would have returned "Flex carga".
        Assert.Empty(await Filas("/rest/v1/piezas?deleted_at=gt.2025-12-31T20:00:00-05:00"));
        // Matches "Flex carga" (2) and "pantalla A20" (10).
        Assert.Equal(2, (await Filas("/rest/v1/piezas?stockactual=in.(2,10)")).Count);
        // Matches "Batería A10" (null stock) and "Flex carga"; the space in the value is escaped
        // by HttpClient.
        Assert.Equal(2, (await Filas("/rest/v1/piezas?or=(stockactual.is.null,nombre.eq.Flex carga)")).Count);
        // Quotes keep the comma inside "A10, A20" as part of the value, so only "Flex carga"
        // matches.
        Assert.Single(await Filas("/rest/v1/piezas?or=(nombre.eq.\"Flex carga\",nombre.eq.\"A10, A20\")"));

        // Orden descendente: los nulos primero; el Range pagina y el Content-Range da el total.
        Assert.Equal(["null", "10", "9", "2"], Columna(await Filas("/rest/v1/piezas?order=stockactual.desc"), "stockactual"));
        // Ascending with nulls last orders 2, 9, 10, null; Range 1-2 is zero-based and inclusive,
        // giving 9 and 10, and count=exact makes Content-Range report the total of 4.
        var pagina = await S.Enviar(HttpMethod.Get, "/rest/v1/piezas?order=stockactual.asc.nullslast", f.Token, null,
            ("Range", "1-2"), ("Prefer", "count=exact"));
        Assert.Equal(["9", "10"], Columna((JsonArray)(await ServidorEnProceso.Leer(pagina))!, "stockactual"));
        Assert.Equal("1-2/4", pagina.Content.Headers.GetValues("Content-Range").Single());

        // The object Accept type returns one JSON object instead of an array when exactly one row
        // matches; with several rows the server answers 406.
        var uno = await S.Enviar(HttpMethod.Get, "/rest/v1/piezas?stockactual=eq.2", f.Token, null, ("Accept", "application/vnd.pgrst.object+json"));
        Assert.Equal("Flex carga", (await ServidorEnProceso.Leer(uno))!["nombre"]!.GetValue<string>());
        var varias = await S.Enviar(HttpMethod.Get, "/rest/v1/piezas", f.Token, null, ("Accept", "application/vnd.pgrst.object+json"));
        Assert.Equal(HttpStatusCode.NotAcceptable, varias.StatusCode);
    }

    [Fact]
    public async Task Rest_ActualizaYBorraSoloLasFilasFiltradas()
    {
        var alta = await S.Enviar(HttpMethod.Post, "/rest/v1/insumos", f.Token, new JsonArray(
            new JsonObject { ["descripcion"] = "Alcohol", ["stock"] = 1, ["sync_id"] = "ins-1", ["empresa_id"] = "" },
            new JsonObject { ["descripcion"] = "Flux", ["stock"] = 5, ["sync_id"] = "ins-2", ["empresa_id"] = "" }));
        Assert.Equal(HttpStatusCode.Created, alta.StatusCode);

        // Only the row with sync_id ins-1 is patched; the id in the body is ignored, as the
        // assertion that it is not 999 shows.
        var cambio = await S.Enviar(HttpMethod.Patch, "/rest/v1/insumos?sync_id=eq.ins-1", f.Token,
            new JsonObject { ["stock"] = 7, ["id"] = 999 }, ("Prefer", "return=representation"));
        var cambiada = (JsonArray)(await ServidorEnProceso.Leer(cambio.EnsureSuccessStatusCode()))!;
        Assert.Equal(7, cambiada.Single()!["stock"]!.GetValue<int>());
        Assert.NotEqual(999, cambiada.Single()!["id"]!.GetValue<long>());
        // Alcohol went from 1 to 7 and now sorts above Flux (5), which kept its stock.
        Assert.Equal(["\"Alcohol\"", "\"Flux\""], Columna(await Filas("/rest/v1/insumos?order=stock.desc&select=descripcion"), "descripcion"));

        // A single object can also be posted; a repeated sync_id gets 409.
        var repetida = await S.Enviar(HttpMethod.Post, "/rest/v1/insumos", f.Token,
            new JsonObject { ["descripcion"] = "Otra", ["sync_id"] = "ins-2", ["empresa_id"] = "" });
        Assert.Equal(HttpStatusCode.Conflict, repetida.StatusCode);

        // DELETE with a filter answers 204 and removes only ins-2.
        Assert.Equal(HttpStatusCode.NoContent, (await S.Enviar(HttpMethod.Delete, "/rest/v1/insumos?sync_id=eq.ins-2", f.Token)).StatusCode);
        Assert.Equal(["\"ins-1\""], Columna(await Filas("/rest/v1/insumos"), "sync_id"));
    }

    [Fact]
    public async Task Rpc_SiguienteFolio_CuentaDesdeElMayorGuardado_YRechazaLoDesconocido()
    {
        // Folios take the form FS-yyyyMMdd-NNN using the local date.
        string hoy = DateTime.Today.ToString("yyyyMMdd");
        var alta = await S.Enviar(HttpMethod.Post, "/rest/v1/dispositivos", f.Token,
            new JsonObject { ["numeroorden"] = $"FS-{hoy}-007", ["empresa_id"] = "" });
        Assert.Equal(HttpStatusCode.Created, alta.StatusCode);

        async Task<HttpResponseMessage> Folio(string fecha) =>
            await S.Enviar(HttpMethod.Post, "/rest/v1/rpc/pelrivik_siguiente_folio", f.Token, new JsonObject { ["p_fecha"] = fecha });
        // Counting starts after the stored 007; the second call gives 009 although no row with 008
        // was saved, so each call moves past the previous result.
        Assert.Equal($"FS-{hoy}-008", (await ServidorEnProceso.Leer(await Folio(hoy)))!.GetValue<string>());
        Assert.Equal($"FS-{hoy}-009", (await ServidorEnProceso.Leer(await Folio(hoy)))!.GetValue<string>());

        // A date ten days ahead is refused with 400 and code "22023".
        var lejana = await Folio(DateTime.Today.AddDays(10).ToString("yyyyMMdd"));
        Assert.Equal(HttpStatusCode.BadRequest, lejana.StatusCode);
        Assert.Equal("22023", (await ServidorEnProceso.Leer(lejana))!["code"]!.GetValue<string>());

        // An RPC name the server does not know gets 404 with code "PGRST202".
        var desconocida = await S.Enviar(HttpMethod.Post, "/rest/v1/rpc/pelrivik_no_existe", f.Token, new JsonObject());
        Assert.Equal(HttpStatusCode.NotFound, desconocida.StatusCode);
        Assert.Equal("PGRST202", (await ServidorEnProceso.Leer(desconocida))!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Storage_SubeYDescargaArchivos_ConToken()
    {
        byte[] imagen = [1, 2, 3, 4, 250];
        // Builds its own request because the content may be raw bytes or multipart, while Enviar
        // only sends JSON.
        async Task<HttpResponseMessage> Subir(HttpMethod metodo, string ruta, HttpContent contenido, string? token)
        {
            using var pedido = new HttpRequestMessage(metodo, "/storage/v1/object/fotos/" + ruta) { Content = contenido };
            if (token != null)
            {
                pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return await S.Http.SendAsync(pedido);
        }
        async Task<byte[]> Bajar(string ruta)
        {
            var r = await S.Enviar(HttpMethod.Get, "/storage/v1/object/fotos/" + ruta, f.Token);
            return await r.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        }

        // An upload without a token gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Subir(HttpMethod.Post, "ordenes/1.png", new ByteArrayContent(imagen), null)).StatusCode);
        var subida = await Subir(HttpMethod.Post, "ordenes/1.png", new ByteArrayContent(imagen), f.Token);
        // The returned Key includes the bucket name before the object path.
        Assert.Equal("fotos/ordenes/1.png", (await ServidorEnProceso.Leer(subida.EnsureSuccessStatusCode()))!["Key"]!.GetValue<string>());
        Assert.Equal(imagen, await Bajar("ordenes/1.png"));

        // Un POST sobre un archivo que ya existe es un duplicado; PUT lo reemplaza.
        Assert.Equal(HttpStatusCode.BadRequest, (await Subir(HttpMethod.Post, "ordenes/1.png", new ByteArrayContent([9]), f.Token)).StatusCode);
        // PUT with a multipart form whose file field is named "file" replaces the stored bytes,
        // and the download returns the new content.
        var formulario = new MultipartFormDataContent { { new ByteArrayContent([7, 8]), "file", "1.png" } };
        Assert.Equal(HttpStatusCode.OK, (await Subir(HttpMethod.Put, "ordenes/1.png", formulario, f.Token)).StatusCode);
        Assert.Equal([7, 8], await Bajar("ordenes/1.png"));

        // Downloads also need a token, even through the public path.
        Assert.Equal(HttpStatusCode.Unauthorized, (await S.Enviar(HttpMethod.Get, "/storage/v1/object/fotos/ordenes/1.png", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await S.Enviar(HttpMethod.Get, "/storage/v1/object/public/fotos/ordenes/1.png", null)).StatusCode);
        // Asking for an object that does not exist gets 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await S.Enviar(HttpMethod.Get, "/storage/v1/object/fotos/ordenes/2.png", f.Token)).StatusCode);
    }
}

using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using PelriVik.Core.Offline;
using Supabase.Postgrest.Constants;

namespace PelriVik.Core.Repositories;

/// <summary>Lecturas de <c>usuarios</c>, deshabilitación lógica y edición global de permisos (Config).</summary>
public sealed class UsuarioRepository
{
    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly MotorSync? _motor;

    public UsuarioRepository(SupabaseClientProvider provider, AuthService auth, MotorSync? motor = null)
    {
        _client = provider.Client;
        _auth = auth;
        _motor = motor;
    }

    /// <summary>
    /// Without a MotorSync, every call goes straight to the server. With one, its ConCacheAsync
    /// decides how the key and the remote call are combined.
    /// </summary>
    private Task<T?> ConCache<T>(string clave, Func<Task<T?>> remoto) =>
        _motor is not null ? _motor.ConCacheAsync(clave, remoto) : remoto()!;

    private async Task<string> EmpresaIdAsync() =>
        await _auth.ObtenerEmpresaIdActualAsync()
        ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");

    public async Task<List<Usuario>> ListarAsync() =>
        await ConCache("usuarios", async () =>
        {
            var eid = await EmpresaIdAsync();
            var resp = await _client.Postgrest.Table<Usuario>()
                .Filter("empresa_id", Operator.Equals, eid)
                .Filter("deleted_at", Operator.Is, "null")
                .Get();
            return resp.Models;
        }) ?? [];

    /// <summary>El <c>usuarios</c> con el que se inició sesión.</summary>
    public async Task<Usuario?> ObtenerActualAsync()
    {
        var uid = _auth.CurrentUid;
        // Without a session, null is returned before the cache is consulted.
        if (string.IsNullOrEmpty(uid)) return null;

        return await ConCache<Usuario?>("usuario_actual", async () =>
        {
            var resp = await _client.Postgrest.Table<Usuario>()
                .Filter("supabase_user_id", Operator.Equals, uid)
                .Get();
            return resp.Models.FirstOrDefault();
        });
    }

    /// <summary>
    /// Marca el flag servidor de "verificar correo" como resuelto.
    /// </summary>
    public async Task MarcarCorreoVerificadoAsync()
    {
        var uid = _auth.CurrentUid;
        if (string.IsNullOrEmpty(uid)) return;
        await _client.Postgrest.Table<Usuario>()
            .Filter("supabase_user_id", Operator.Equals, uid)
            .Set(x => x.DebeVerificarCorreo, false)
            .Update();
    }

    /// <summary>URL pública de la foto de perfil del usuario (bucket <c>empresa-branding</c>), o null.</summary>
    public string? FotoPerfilUrl(Usuario usuario)
    {
        if (string.IsNullOrWhiteSpace(usuario.FotoPerfilPath)) return null;
        return _client.Storage.From("empresa-branding").GetPublicUrl(usuario.FotoPerfilPath);
    }

    /// <summary>
    /// Sube la foto de perfil (WebP) al bucket <c>empresa-branding</c>, actualiza el path en la fila
    /// del usuario autenticado y borra la anterior. Devuelve la URL pública.
    /// </summary>
    public async Task<string> CambiarFotoPerfilAsync(byte[] bytesWebp)
    {
        var uid = _auth.CurrentUid;
        if (string.IsNullOrEmpty(uid))
            throw new InvalidOperationException("No hay sesión iniciada.");
        var eid = await EmpresaIdAsync();
        var anterior = await LeerFotoPerfilPathAsync(uid);

        // The usuarios Id is preferred for the file name, and the auth uid is used only when no
        // row is found. The millisecond timestamp gives every upload a new path, so a cached old
        // URL never serves the new image.
        var vId = (await ObtenerActualAsync())?.Id?.ToString() ?? uid;
        var nueva = $"{eid}/perfil/{vId}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.webp";
        await _client.Storage.From("empresa-branding").Upload(
            bytesWebp, nueva, new Supabase.Storage.FileOptions { Upsert = true, ContentType = "image/webp" });

        // The new path is saved before the old object is deleted, so a failed upload or save never
        // leaves the row pointing at a removed file.
        await GuardarFotoPerfilPathAsync(uid, nueva);
        await BorrarFotoAsync(anterior, nueva);
        return _client.Storage.From("empresa-branding").GetPublicUrl(nueva);
    }

    /// <summary>Quita la foto de perfil del usuario autenticado (borra el objeto y limpia el path).</summary>
    public async Task QuitarFotoPerfilAsync()
    {
        var uid = _auth.CurrentUid;
        if (string.IsNullOrEmpty(uid)) return;

        var anterior = await LeerFotoPerfilPathAsync(uid);
        // The path is cleared to an empty string, not null. FotoPerfilUrl treats a blank path as
        // having no photo.
        await GuardarFotoPerfilPathAsync(uid, string.Empty);
        await BorrarFotoAsync(anterior, null);
    }

    private async Task<string?> LeerFotoPerfilPathAsync(string uid)
    {
        var actual = await _client.Postgrest.Table<Usuario>()
            .Filter("supabase_user_id", Operator.Equals, uid)
            .Get();
        return actual.Models.FirstOrDefault()?.FotoPerfilPath;
    }

    private Task GuardarFotoPerfilPathAsync(string uid, string path) =>
        _client.Postgrest.Table<Usuario>()
            .Filter("supabase_user_id", Operator.Equals, uid)
            .Set(x => x.FotoPerfilPath, path)
            .Update();

    private async Task BorrarFotoAsync(string? path, string? nueva)
    {
        // Blank paths are skipped, and so is the case where the old path equals the new one, so
        // the photo just uploaded is never deleted. Delete failures are swallowed, which can leave
        // an orphaned object.
        if (string.IsNullOrWhiteSpace(path) || path == nueva) return;
        try { await _client.Storage.From("empresa-branding").Remove(path); }
        catch { /* foto huérfana menor; no bloquea el guardado */ }
    }

    public async Task ActualizarAsync(Usuario usuario)
    {
        // Rows whose Rol is PROPIETARIO are never updated here; the call returns silently. Rows
        // are matched by empresa_id and correo, so every row in the company with that email is
        // affected.
        if (usuario.Rol == "PROPIETARIO") return;
        var eid = await EmpresaIdAsync();
        await _client.Postgrest.Table<Usuario>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("correo", Operator.Equals, usuario.Correo)
            .Set(x => x.Rol, usuario.Rol)
            .Set(x => x.Nombre, usuario.Nombre)
            .Set(x => x.Apellido, usuario.Apellido)
            .Set(x => x.Telefono, usuario.Telefono)
            .Set(x => x.Activo, usuario.Activo)
            .Update();
    }

    public async Task EliminarAsync(Usuario usuario)
    {
        // This is a soft delete. It stamps deleted_at as an ISO 8601 UTC string and deactivates
        // the row, which drops it from ListarAsync. PROPIETARIO rows are skipped silently.
        if (usuario.Rol == "PROPIETARIO") return;
        var eid = await EmpresaIdAsync();
        await _client.Postgrest.Table<Usuario>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("correo", Operator.Equals, usuario.Correo)
            .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
            .Set(x => x.Activo, false)
            .Update();
    }

    /// <summary>
    /// Crea la cuenta de un colaborador vía la Edge Function <c>crear-usuario-colaborador</c>.
    /// Lanza <see cref="InvalidOperationException"/> con el código de error de la función.
    /// </summary>
    public Task CrearColaboradorAsync(string correo, string password, string nombre, string apellido, string rol) =>
        InvocarAsync("crear-usuario-colaborador", new Dictionary<string, object?>
        {
            ["correo"] = correo.Trim(),
            ["password"] = password,
            ["nombre"] = nombre.Trim(),
            ["apellido"] = apellido.Trim(),
            ["telefono"] = string.Empty,
            ["rol"] = rol
        });

    /// <summary>
    /// Cambia la contraseña de un colaborador vía la Edge Function
    /// <c>cambiar-password-colaborador</c>.
    /// </summary>
    public Task CambiarPasswordColaboradorAsync(string correo, string password) =>
        InvocarAsync("cambiar-password-colaborador", new Dictionary<string, object?>
        {
            ["correo"] = correo,
            ["password"] = password
        });

    /// <summary>
    /// Invoca una Edge Function y traduce el código de error del cuerpo
    /// en una excepción con ese código.
    /// La SDK lanza <c>FunctionsException</c> en respuestas no-2xx; el cuerpo
    /// con <c>{ success: false, error: "código" }</c> se extrae del mensaje.
    /// </summary>
    private async Task InvocarAsync(string funcion, Dictionary<string, object?> cuerpo)
    {
        try
        {
            await _client.Functions.Invoke(funcion, options: new Supabase.Functions.Client.InvokeFunctionOptions { Body = cuerpo });
        }
        catch (Exception ex)
        {
            // Every failure here, including network errors, becomes an InvalidOperationException
            // whose message is only the extracted code, so callers can match on that code.
            throw new InvalidOperationException(ExtraerCodigo(ex));
        }
    }

    private static string ExtraerCodigo(Exception ex)
    {
        // Both the exception message and, when the exception is a FunctionsException, its Content
        // are tried. Each is parsed from its first '{' to the end, so any text before the JSON is
        // skipped. The first non-blank "error" value wins; if neither source yields one,
        // "error_desconocido" is returned.
        foreach (var texto in new[] { ex.Message, (ex as Supabase.Functions.Exceptions.FunctionsException)?.Content })
        {
            if (string.IsNullOrWhiteSpace(texto)) continue;
            var inicio = texto.IndexOf('{');
            if (inicio < 0) continue;
            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(texto[inicio..]);
                var error = json["error"]?.ToString();
                if (!string.IsNullOrWhiteSpace(error)) return error;
            }
            catch { /* seguir probando con la otra fuente */ }
        }
        return "error_desconocido";
    }

    /// <summary>
    /// Permisos efectivos de un rol: acceso total → todos; si no, fila global en
    /// <c>permisos_rol</c>; si no existe, el default de cliente.
    /// </summary>
    public async Task<HashSet<string>> PermisosDeRolAsync(string rol)
    {
        // Full-access roles get every permission without querying the server.
        if (Permisos.EsAccesoTotal(rol)) return [.. Permisos.Todos];

        var eid = await EmpresaIdAsync();
        var resp = await _client.Postgrest.Table<PermisoRol>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("rol", Operator.Equals, rol)
            .Get();
        var remotos = resp.Models.Select(p => p.Permiso).ToHashSet();
        // Rows for this role take priority over any default.
        if (remotos.Count > 0) return remotos;

        // Si la empresa ya tiene permisos configurados, un rol sin filas no tiene ninguno;
        // solo sin configuración alguna se usa el default del cliente.
        var hayConfig = await _client.Postgrest.Table<PermisoRol>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Get();
        // When the company has any permisos_rol rows at all, an unconfigured role gets the empty
        // set back. Only a company with no rows at all falls back to Permisos.PorDefecto, and a
        // role missing from it gets an empty set too.
        return hayConfig.Models.Count > 0
            ? remotos
            : Permisos.PorDefecto.GetValueOrDefault(rol, []).ToHashSet();
    }

    /// <summary>
    /// Reemplaza los permisos del rol por el conjunto dado (delete del rol + insert de las filas
    /// marcadas). Una fila por permiso marcado: las no marcadas simplemente no se insertan.
    /// </summary>
    public async Task ReemplazarPermisosRolAsync(string rol, IEnumerable<string> permisos)
    {
        var eid = await EmpresaIdAsync();

        // The delete runs before the insert and the two are not atomic. If the insert fails, the
        // role is left with no rows, and PermisosDeRolAsync then returns an empty set for it if
        // the company has other rows.
        await _client.Postgrest.Table<PermisoRol>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("rol", Operator.Equals, rol)
            .Delete();

        // Distinct avoids inserting duplicate rows for a repeated permission. An empty input
        // leaves the role with no rows at all.
        var filas = permisos.Distinct().Select(p => new PermisoRol
        {
            EmpresaId = eid,
            Rol = rol,
            Permiso = p
        }).ToList();

        // With no rows to write, the insert call is skipped.
        if (filas.Count > 0)
            await _client.Postgrest.Table<PermisoRol>().Insert(filas);
    }
}

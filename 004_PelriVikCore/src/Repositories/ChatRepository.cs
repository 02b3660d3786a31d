using Supabase.Postgrest.Constants;
using PelriVik.Core.Auth;
using PelriVik.Core.Models;
using static Supabase.Postgrest.Constants.Operator;
using static Supabase.Postgrest.Constants.Ordering;

namespace PelriVik.Core.Repositories;

/// <summary>
/// Chat interno por-empresa, como Messenger pero adentro de PELRIVIK. Los mensajes viven en
/// la tabla <c>chat_mensajes</c>. Es un canal LIGERO: no entra al motor offline; abre
/// directo a Supabase y, de no haber red, el chat simplemente no funciona (el resto de la
/// app sigue igual).
/// </summary>
public sealed class ChatRepository
{
    private readonly Supabase.Client _client;
    private readonly AuthService _auth;
    private readonly UsuarioRepository _usuarios;

    public ChatRepository(SupabaseClientProvider provider, AuthService auth, UsuarioRepository usuarios)
    {
        _client = provider.Client;
        _auth = auth;
        _usuarios = usuarios;
    }

    /// <summary>Correo (normalizado) del usuario que tiene la sesión abierta, o null.</summary>
    public string? MiCorreo => _auth.CurrentEmail?.Trim().ToLowerInvariant() is { Length: > 0 } c ? c : null;

    /// <summary>La empresa del usuario logueado.</summary>
    private async Task<string> EmpresaIdAsync()
        => await _auth.ObtenerEmpresaIdActualAsync()
           ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");

    /// <summary>
    /// Directorio de la empresa con quien se puede conversar: todos los usuarios activos con
    /// correo válido excepto yo mismo (un usuario de uno solo no tiene con quién hablar).
    /// Se comparte el mismo <c>UsuarioRepository</c> que usa el administrador de usuarios, lo
    /// que asegura que el directorio siempre esté al día.
    /// </summary>
    public async Task<List<Usuario>> ContactosAsync()
    {
        var yo = MiCorreo;
        var todos = await _usuarios.ListarAsync();
        return todos
            .Where(u => u.Activo && !string.IsNullOrWhiteSpace(u.Correo))
            .Where(u => !string.Equals(u.Correo!.Trim(), yo, StringComparison.OrdinalIgnoreCase))
            .GroupBy(u => u.Correo!.Trim().ToLowerInvariant())
            .Select(g => g.First())
            .OrderBy(u => (u.Nombre + " " + u.Apellido).Trim(), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>URL de la foto de perfil del usuario o <c>null</c> si no tiene.</summary>
    public string? FotoUrl(Usuario u) => _usuarios.FotoPerfilUrl(u);

    /// <summary>
    /// Mensajes recientes de la empresa en los que participo (de o para mí), del más
    /// reciente al más antiguo. Alimenta la lista de conversaciones.
    /// </summary>
    public async Task<List<ChatMensaje>> RecientesAsync(int limite = 300)
    {
        var yo = MiCorreo;
        // Without a session email there is no sender or recipient to filter on, so the list is
        // empty rather than an error.
        if (yo is null) return [];
        var eid = await EmpresaIdAsync();

        // Dos consultas en vez de un OR(): son claves de consulta concatenadas y más simple.
        var enviados = ConsultarAsync(eid, ("de_correo", yo), null, limite);
        // Each direction is capped at limite separately, so up to twice limite rows can come back
        // before the Id merge.
        var recibidos = ConsultarAsync(eid, ("para_correo", yo), null, limite);
        await Task.WhenAll(enviados, recibidos);

        // Uno mensajes por su Id y los ordeno del más reciente al más antiguo.
        return enviados.Result.Concat(recibidos.Result)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderByDescending(m => m.CreatedAt)
            .ToList();
    }

    /// <summary>Conversación completa con una persona, en orden cronológico ascendente.</summary>
    public async Task<List<ChatMensaje>> HiloAsync(string otro, int limite = 300)
    {
        var yo = MiCorreo;
        if (yo is null) return [];
        // Emails are stored lowercased and trimmed, so the other party is normalized the same way
        // or the equality filters would miss rows.
        otro = otro.Trim().ToLowerInvariant();
        var eid = await EmpresaIdAsync();

        // Each side is fetched with its own limite, so the merged list can hold up to twice limite
        // messages before trimming.
        var mios = ConsultarAsync(eid, ("de_correo", yo), ("para_correo", otro), limite);
        var suyos = ConsultarAsync(eid, ("de_correo", otro), ("para_correo", yo), limite);
        await Task.WhenAll(mios, suyos);

        // Más recientes primero para tomar el bloque final, y ya con eso, ascendente.
        return mios.Result.Concat(suyos.Result)
            .OrderByDescending(m => m.CreatedAt)
            .Take(limite)
            .OrderBy(m => m.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Mensajes nuevos de la empresa posteriores a un Id conocido (sondeo de respaldo).
    /// Solo devuelve los que me llegan, no los míos (los míos ya salieron local).
    /// </summary>
    public async Task<List<ChatMensaje>> NuevosAsync(long despuesDe)
    {
        var yo = MiCorreo;
        if (yo is null) return [];
        var eid = await EmpresaIdAsync();

        // Filtering on id greater than despuesDe relies on ids growing with insertion; at most 50
        // are returned per poll, oldest first, so a caller passing the last id received walks
        // forward without gaps.
        var r = await _client.Postgrest.Table<ChatMensaje>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("para_correo", Operator.Equals, yo)
            .Filter("id", GreaterThan, despuesDe.ToString())
            .Order("id", Ascending)
            .Limit(50)
            .Get();
        return r.Models;
    }

    /// <summary>Cuántos mensajes sin leer me deben los demás (campana del chat).</summary>
    public async Task<int> ContarNoLeidosAsync()
    {
        var yo = MiCorreo;
        if (yo is null) return 0;
        var eid = await EmpresaIdAsync();

        // Only the id column is fetched since just the row count is used; the count never exceeds
        // 500 because of the limit.
        var r = await _client.Postgrest.Table<ChatMensaje>()
            .Select("id")
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("para_correo", Operator.Equals, yo)
            .Filter("leido_at", Is, "null")
            .Limit(500)
            .Get();
        return r.Models.Count;
    }

    /// <summary>
    /// Envía un mensaje. El <c>Texto</c> se limpia: si queda vacío tras recortar espacios,
    /// tira <c>ArgumentException("Mensaje vacío.")</c>; si se pasa de 4000 caracteres se
    /// recorta a 4000. El remitente se fija con la sesión abierta y se estampa la fecha
    /// <c>UtcNow</c> en cliente.
    /// </summary>
    public async Task<ChatMensaje> EnviarAsync(string para, string texto, string? miNombre)
    {
        // Sending needs a sender, so a missing session throws here instead of returning quietly
        // like the read methods.
        var yo = MiCorreo ?? throw new InvalidOperationException("Sin sesión.");
        var limpio = texto.Trim();
        if (limpio.Length == 0) throw new ArgumentException("Mensaje vacío.");
        // Example: a 4500-character message is stored as its first 4000 characters.
        if (limpio.Length > 4000) limpio = limpio[..4000];

        var nuevo = new ChatMensaje
        {
            EmpresaId = await EmpresaIdAsync(),
            DeCorreo = yo,
            DeNombre = miNombre,
            ParaCorreo = para.Trim().ToLowerInvariant(),
            Texto = limpio,
            CreatedAt = DateTime.UtcNow,
        };
        var r = await _client.Postgrest.Table<ChatMensaje>().Insert(nuevo);
        // r.Model suele traer la fila con el id/created_at reales; si no, el nuestro vale.
        return r.Model ?? nuevo;
    }

    /// <summary>Marca como leídos todos los mensajes que me mandó esa persona.</summary>
    public async Task MarcarLeidosAsync(string otro)
    {
        var yo = MiCorreo;
        if (yo is null) return;
        var eid = await EmpresaIdAsync();

        // Only my unread messages from that person are touched, so earlier leido_at stamps stay as
        // they were.
        await _client.Postgrest.Table<ChatMensaje>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter("de_correo", Operator.Equals, otro.Trim().ToLowerInvariant())
            .Filter("para_correo", Operator.Equals, yo)
            .Filter("leido_at", Is, "null")
            .Set(m => m.LeidoAt!, DateTime.UtcNow)
            .Update();
    }

    /// <summary>
    /// Filtra por empresa + un par clave/valor más y devuelve los mensajes más recientes
    /// primero (fecha descendente), hasta <paramref name="limite"/>. Helper interno: los dos
    /// sentidos del hilo se arman componiendo dos llamadas de estas.
    /// </summary>
    private async Task<List<ChatMensaje>> ConsultarAsync(
        string eid, (string Columna, string Valor) a, (string Columna, string Valor)? b, int limite)
    {
        var q = _client.Postgrest.Table<ChatMensaje>()
            .Filter("empresa_id", Operator.Equals, eid)
            .Filter(a.Columna, Operator.Equals, a.Valor);
        // The second filter is optional; RecientesAsync passes null and filters on one participant
        // only.
        if (b is var (col, val)) q = q.Filter(col, Operator.Equals, val);
        var r = await q.Order("created_at", Descending).Limit(limite).Get();
        return r.Models;
    }
}

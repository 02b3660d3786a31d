/*
 * Stores the Gotrue session as JSON in a file under local app data, encrypted with DPAPI for the
 * current Windows user. Failures to save, delete or load are swallowed.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace PelriVik.Core.Offline;

/// Guarda la sesión de Supabase cifrada con DPAPI (current user) en vez de dejarla
/// en archivo JSON en claro: el refresh token da acceso persistente a la empresa.
public sealed class PersistenciaSesion : IGotrueSessionPersistence<Session>
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy. Changing it makes existing files
    /// unreadable, and LoadSession then returns null.
    /// </summary>
    private static readonly byte[] _entropia = Encoding.UTF8.GetBytes("PelriVik.Windows.Sesion.v1");

    private static string Ruta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelriVikLC", "sesion.dat");

    public void SaveSession(Session session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
            var json = JsonConvert.SerializeObject(session);
            var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), _entropia, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Ruta, cifrado);
        }
        catch { }
    }

    public void DestroySession()
    {
        try { if (File.Exists(Ruta)) File.Delete(Ruta); }
        catch { }
    }

    public Session? LoadSession()
    {
        try
        {
            if (!File.Exists(Ruta)) return null;
            var cifrado = File.ReadAllBytes(Ruta);
            var claro = ProtectedData.Unprotect(cifrado, _entropia, DataProtectionScope.CurrentUser);
            // A file written by another Windows user, or a corrupt file, makes Unprotect or
            // deserialization throw, and the method returns null.
            return JsonConvert.DeserializeObject<Session>(Encoding.UTF8.GetString(claro));
        }
        catch { return null; }
    }
}

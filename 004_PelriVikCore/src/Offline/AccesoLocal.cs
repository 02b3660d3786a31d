using PelriVik.Core.Auth;
using Supabase.Postgrest.Models;

namespace PelriVik.Core.Offline;

/// <summary>
/// Lo que los repositorios offline-first usan de la base local: la base del usuario en curso,
/// los Id temporales, guardar y avisar al motor para que suba el cambio, y refrescar antes de
/// leer. Las esperas son acotadas: sin servidor todo sigue funcionando contra la base local.
/// </summary>
public sealed class AccesoLocal
{
    private static readonly TimeSpan EsperaLectura = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan EsperaEscritura = TimeSpan.FromSeconds(8);

    /// <summary>
    /// El servicio de sesión se sigue aceptando como lo pasa App; la sesión y la empresa se
    /// toman del motor, que ya lo usa.
    /// </summary>
    public AccesoLocal(MotorSync motor, AuthService auth)
    {
        Motor = motor;
    }

    public MotorSync Motor { get; }

    public bool EnLinea => Motor.EnLinea;

    /// <summary>La base del usuario con sesión; sin sesión no hay base que abrir.</summary>
    public BaseLocal Db => Motor.AsegurarBase()
        ? Motor.Base
        : throw new InvalidOperationException("No hay sesión iniciada.");

    /// <summary>Marca de tiempo de los registros: ISO 8601 en UTC.</summary>
    public static string Ahora() => DateTime.UtcNow.ToString("o");

    public long NuevoIdTemporal() => Db.SiguienteIdTemporal();

    public Task RefrescarAsync() => Motor.RefrescarAsync(EsperaLectura);

    /// <summary>La empresa del servidor, o la última guardada en esta PC si no hay conexión.</summary>
    public async Task<string> EmpresaIdAsync() =>
        await Motor.ObtenerEmpresaIdAsync()
        ?? throw new InvalidOperationException("El usuario no tiene una empresa vinculada.");

    /// <summary>Para lo que no se puede hacer sin servidor, como subir archivos.</summary>
    public void ExigirConexion(string accion)
    {
        if (!Motor.EnLinea)
            throw new InvalidOperationException($"Sin conexión con el servidor del negocio: no se puede {accion}.");
    }

    /// <summary>
    /// Guarda en local con los Id reales ya conocidos, intenta subirlo y devuelve la fila
    /// releída, que trae el Id real si la subida alcanzó a terminar.
    /// </summary>
    public async Task<T> GuardarAsync<T>(TablaSync<T> sync, T modelo) where T : BaseModel, new()
    {
        sync.ActualizarIds(Db, modelo);
        sync.GuardarLocal(Db, modelo);
        await ConfirmarAsync();
        return sync.Releer(Db, modelo);
    }

    /// <summary>Avisa al motor de lo escrito en local y espera un rato a que lo suba.</summary>
    public Task ConfirmarAsync() => Motor.NotificarCambioLocalAsync(EsperaEscritura);
}

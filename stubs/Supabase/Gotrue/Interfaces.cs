// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el contrato del manejador que guarda la sesión entre reinicios.
namespace Supabase.Gotrue.Interfaces;

public interface IGotrueSessionPersistence<TSession>
{
    void SaveSession(TSession session);

    void DestroySession();

    TSession? LoadSession();
}

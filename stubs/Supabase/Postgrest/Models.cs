// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va la base de los modelos: no tiene estado propio, así no se cuela en su JSON.
namespace Supabase.Postgrest.Models;

public abstract class BaseModel
{
}

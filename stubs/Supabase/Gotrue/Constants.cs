// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van las constantes de Auth.
namespace Supabase.Gotrue.Constants;

public enum SignOutScope
{
    Global
}

public enum EmailOtpType
{
    Email
}

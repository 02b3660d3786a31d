// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van los operadores de filtro y el orden.
namespace Supabase.Postgrest.Constants;

public enum Operator
{
    Equals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    Is,
    In
}

public enum Ordering
{
    Ascending,
    Descending
}

public enum NullPosition
{
    First
}

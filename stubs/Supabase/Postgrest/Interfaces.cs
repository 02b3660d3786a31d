// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van la consulta encadenable de una tabla y el filtro suelto que va dentro de un or.
using System.Linq.Expressions;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest.Interfaces;

public interface IPostgrestQueryFilter
{
    string Columna { get; }

    Operator Operador { get; }

    object? Criterio { get; }
}

/// <summary>Cada método agrega a la consulta y la devuelve, para encadenar.</summary>
public interface IPostgrestTable<T> where T : BaseModel, new()
{
    IPostgrestTable<T> Filter(string columna, Operator operador, object? criterio);

    IPostgrestTable<T> Or(List<IPostgrestQueryFilter> filtros);

    IPostgrestTable<T> Order(string columna, Ordering orden, NullPosition? nulos = null);

    IPostgrestTable<T> Limit(int limite);

    /// <summary>Filas de <paramref name="desde"/> a <paramref name="hasta"/>, las dos incluidas.</summary>
    IPostgrestTable<T> Range(int desde, int hasta);

    IPostgrestTable<T> Select(string columnas);

    IPostgrestTable<T> Set(Expression<Func<T, object>> columna, object? value);

    Task<ModeledResponse<T>> Get();

    Task<ModeledResponse<T>> Insert(T modelo, QueryOptions? opciones = null);

    Task<ModeledResponse<T>> Insert(ICollection<T> modelos, QueryOptions? opciones = null);

    /// <summary>Actualiza la fila de su llave primaria con sus columnas.</summary>
    Task<ModeledResponse<T>> Update(T modelo, QueryOptions? opciones = null);

    /// <summary>Actualiza las filas de los filtros con los valores de Set.</summary>
    Task<ModeledResponse<T>> Update();

    Task Delete();
}

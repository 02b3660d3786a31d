// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí van las consultas a /rest/v1/{tabla} y las funciones de /rest/v1/rpc (dialecto PostgREST).
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest;

public sealed class QueryFilter(string columna, Operator operador, object? criterio) : IPostgrestQueryFilter
{
    public string Columna { get; } = columna;

    public Operator Operador { get; } = operador;

    public object? Criterio { get; } = criterio;
}

public sealed class QueryOptions
{
    public ReturnType Returning { get; set; } = ReturnType.Representation;

    public enum ReturnType
    {
        Representation
    }
}

public sealed class ClientePostgrest
{
    private readonly Conexion _conexion;

    internal ClientePostgrest(Conexion conexion) => _conexion = conexion;

    public IPostgrestTable<T> Table<T>() where T : BaseModel, new() => new ConsultaTabla<T>(_conexion);

    /// <summary>Llama a la función; los parámetros van con sus nombres tal cual.</summary>
    public async Task<BaseResponse> Rpc(string funcion, object? parametros)
    {
        var r = await _conexion.EnviarAsync(HttpMethod.Post, "/rest/v1/rpc/" + Uri.EscapeDataString(funcion),
            Conexion.Json(parametros is null ? "{}" : JsonConvert.SerializeObject(parametros))).ConfigureAwait(false);
        if (!r.Exito) throw new PostgrestException(r.Texto, r.Estado);
        return new BaseResponse { Content = r.Texto };
    }
}

internal sealed class ConsultaTabla<T>(Conexion conexion) : IPostgrestTable<T> where T : BaseModel, new()
{
    private static readonly string Ruta = "/rest/v1/" + Columnas.Tabla(typeof(T));

    private readonly List<string> _parametros = new();
    private readonly List<string> _orden = new();
    private readonly JObject _cambios = new();

    public IPostgrestTable<T> Filter(string columna, Operator operador, object? criterio)
    {
        _parametros.Add(Uri.EscapeDataString(columna) + "=" + Uri.EscapeDataString(Condicion(operador, criterio)));
        return this;
    }

    public IPostgrestTable<T> Or(List<IPostgrestQueryFilter> filtros)
    {
        var grupo = string.Join(",", filtros.Select(f => f.Columna + "." + Condicion(f.Operador, f.Criterio)));
        _parametros.Add("or=" + Uri.EscapeDataString("(" + grupo + ")"));
        return this;
    }

    /// <summary>Sin posición de nulos manda el orden del servidor.</summary>
    public IPostgrestTable<T> Order(string columna, Ordering orden, NullPosition? nulos = null)
    {
        _orden.Add(columna + (orden == Ordering.Descending ? ".desc" : ".asc") + (nulos == NullPosition.First ? ".nullsfirst" : ""));
        return this;
    }

    public IPostgrestTable<T> Limit(int limite)
    {
        _parametros.Add("limit=" + limite.ToString(CultureInfo.InvariantCulture));
        return this;
    }

    public IPostgrestTable<T> Range(int desde, int hasta)
    {
        _parametros.Add("offset=" + desde.ToString(CultureInfo.InvariantCulture));
        return Limit(hasta - desde + 1);
    }

    public IPostgrestTable<T> Select(string columnas)
    {
        _parametros.Add("select=" + Uri.EscapeDataString(columnas));
        return this;
    }

    /// <summary>El valor va como venga, sin revisar que sea del tipo de la columna.</summary>
    public IPostgrestTable<T> Set(Expression<Func<T, object>> columna, object? value)
    {
        _cambios[Columnas.NombreDe(typeof(T), columna)] = Columnas.Valor(value);
        return this;
    }

    public Task<ModeledResponse<T>> Get() => EnviarAsync(HttpMethod.Get, null);

    public Task<ModeledResponse<T>> Insert(T modelo, QueryOptions? opciones = null) =>
        EnviarAsync(HttpMethod.Post, Columnas.AObjeto(modelo, paraActualizar: false));

    public Task<ModeledResponse<T>> Insert(ICollection<T> modelos, QueryOptions? opciones = null) =>
        EnviarAsync(HttpMethod.Post, new JArray(modelos.Select(m => Columnas.AObjeto(m, paraActualizar: false))));

    public Task<ModeledResponse<T>> Update(T modelo, QueryOptions? opciones = null)
    {
        var llave = Columnas.Llave(typeof(T));
        Filter(llave.Nombre, Operator.Equals, llave.Propiedad.GetValue(modelo));
        return EnviarAsync(HttpMethod.Patch, Columnas.AObjeto(modelo, paraActualizar: true));
    }

    public Task<ModeledResponse<T>> Update() => EnviarAsync(HttpMethod.Patch, _cambios);

    public Task Delete() => EnviarAsync(HttpMethod.Delete, null);

    /// <summary>Las escrituras piden siempre la fila guardada de vuelta.</summary>
    private async Task<ModeledResponse<T>> EnviarAsync(HttpMethod metodo, JToken? cuerpo)
    {
        var partes = _orden.Count == 0 ? _parametros : _parametros.Append("order=" + Uri.EscapeDataString(string.Join(",", _orden)));
        var ruta = Ruta + (partes.Any() ? "?" + string.Join("&", partes) : "");
        var r = await conexion.EnviarAsync(metodo, ruta,
            cuerpo is null ? null : Conexion.Json(cuerpo.ToString(Formatting.None)),
            cabeceras: metodo == HttpMethod.Get ? [] : [("Prefer", "return=representation")]).ConfigureAwait(false);
        if (!r.Exito) throw new PostgrestException(r.Texto, r.Estado);
        return new ModeledResponse<T> { Content = r.Texto, Models = Columnas.Leer<T>(r.Texto) };
    }

    /// <summary><c>op.valor</c>: listas como <c>in.("a","b")</c>, fechas en ISO, números sin cultura.</summary>
    private static string Condicion(Operator operador, object? criterio)
    {
        // Any operator other than the five listed goes out as "in" in this stub, unlike the real
        // Supabase client, which sends each operator's own PostgREST code (such as "lte" or
        // "neq").
        var op = operador switch
        {
            Operator.Equals => "eq",
            Operator.GreaterThan => "gt",
            Operator.GreaterThanOrEqual => "gte",
            Operator.LessThan => "lt",
            Operator.Is => "is",
            _ => "in"
        };
        return op + "." + (criterio is IEnumerable lista and not string
            ? "(" + string.Join(",", lista.Cast<object?>().Select(v => "\"" + Texto(v) + "\"")) + ")"
            : Texto(criterio));
    }

    private static string Texto(object? valor) => valor switch
    {
        null => "null",
        string s => s,
        bool b => b ? "true" : "false",
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => valor.ToString() ?? ""
    };
}

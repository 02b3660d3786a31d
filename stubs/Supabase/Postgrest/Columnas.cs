// Stand-in del cliente de Supabase para C# (ningún registro lo sirve aquí): habla por HTTP con el servidor LC (003).
// Aquí va el paso de modelo a JSON y de vuelta, por los nombres de columna de sus atributos.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Attributes;

namespace Supabase.Postgrest;

internal sealed record Columna(PropertyInfo Propiedad, string Nombre, bool EsLlave, bool SeInserta,
    bool FueraDeUpdate, bool OmitirNulo);

internal static class Columnas
{
    private static readonly ConcurrentDictionary<Type, Columna[]> Cache = new();

    /// <summary>
    /// Las fechas quedan como texto al leer: la mayoría de los modelos las guardan en string y
    /// así llegan tal como las mandó el servidor.
    /// </summary>
    private static readonly JsonSerializerSettings Ajustes = new() { DateParseHandling = DateParseHandling.None };
    private static readonly JsonSerializer Serializador = JsonSerializer.Create(Ajustes);

    public static string Tabla(Type tipo) =>
        tipo.GetCustomAttribute<TableAttribute>()?.Name ?? throw new InvalidOperationException($"{tipo.Name} no tiene [Table].");

    public static Columna[] De(Type tipo) => Cache.GetOrAdd(tipo, t => t.GetProperties()
        .Select(p => p.GetCustomAttribute<PrimaryKeyAttribute>() is { } pk
            ? new Columna(p, pk.ColumnName, true, pk.ShouldInsert, true, false)
            : p.GetCustomAttribute<ColumnAttribute>() is { } c
                ? new Columna(p, c.ColumnName, false, true, c.IgnoreOnUpdate, c.NullValueHandling == NullValueHandling.Ignore)
                : null)
        .OfType<Columna>().ToArray());

    public static Columna Llave(Type tipo) =>
        De(tipo).FirstOrDefault(c => c.EsLlave) ?? throw new InvalidOperationException($"{tipo.Name} no tiene [PrimaryKey].");

    /// <summary>El cuerpo de una escritura: la llave solo si se inserta y así lo pide.</summary>
    public static JObject AObjeto(object modelo, bool paraActualizar)
    {
        var objeto = new JObject();
        foreach (var c in De(modelo.GetType()))
        {
            if ((c.EsLlave && (paraActualizar || !c.SeInserta)) || (paraActualizar && c.FueraDeUpdate)) continue;
            var valor = c.Propiedad.GetValue(modelo);
            if (valor is null && c.OmitirNulo) continue;
            objeto[c.Nombre] = Valor(valor);
        }
        return objeto;
    }

    public static JToken Valor(object? valor) => valor is null ? JValue.CreateNull() : JToken.FromObject(valor, Serializador);

    /// <summary>Las filas del cuerpo: un arreglo, un objeto suelto o nada.</summary>
    public static List<T> Leer<T>(string cuerpo) where T : new()
    {
        if (string.IsNullOrWhiteSpace(cuerpo)) return new();
        return JsonConvert.DeserializeObject<JToken>(cuerpo, Ajustes) switch
        {
            JArray filas => filas.OfType<JObject>().Select(DeObjeto<T>).ToList(),
            JObject fila => [DeObjeto<T>(fila)],
            _ => new()
        };
    }

    /// <summary>Lo que no viene o viene nulo en una columna que no admite nulos se queda como está.</summary>
    private static T DeObjeto<T>(JObject fila) where T : new()
    {
        var modelo = new T();
        foreach (var c in De(typeof(T)))
        {
            if (!fila.TryGetValue(c.Nombre, out var valor)) continue;
            var tipo = c.Propiedad.PropertyType;
            if (valor.Type == JTokenType.Null && tipo.IsValueType && Nullable.GetUnderlyingType(tipo) is null) continue;
            c.Propiedad.SetValue(modelo, valor.ToObject(tipo, Serializador));
        }
        return modelo;
    }

    /// <summary>La columna de <c>x =&gt; x.Propiedad</c>, con o sin la conversión a object.</summary>
    public static string NombreDe(Type tipo, LambdaExpression selector)
    {
        var cuerpo = selector.Body is UnaryExpression { NodeType: ExpressionType.Convert } u ? u.Operand : selector.Body;
        var propiedad = (cuerpo as MemberExpression)?.Member as PropertyInfo
            ?? throw new ArgumentException("Set espera x => x.Propiedad.");
        return De(tipo).FirstOrDefault(c => c.Propiedad.Name == propiedad.Name)?.Nombre
            ?? throw new ArgumentException($"{propiedad.Name} no es una columna.");
    }
}

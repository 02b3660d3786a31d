using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelriVik.LC.Servidor;

/// <summary>
/// Entendedor del idioma de consultas de PostgREST. Recibe los parámetros de la
/// petición —<c>col=op.valor</c>, <c>select</c>, <c>order</c>, <c>limit</c>,
/// <c>offset</c>, la cabecera <c>Range</c>— y produce tres cosas: un predicado por fila
/// (<see cref="Cumple"/>), el número de filas antes de paginar, y la función que extrae
/// sólo las columnas pedidas.
/// </summary>
public sealed class Consulta
{
    /// <summary>Parámetros reservados de PostgREST: ninguno es una columna filtrable.</summary>
    private static readonly HashSet<string> Reservados = new(StringComparer.Ordinal)
    {
        "select", "order", "limit", "offset", "on_conflict", "columns"
    };

    /// <summary>
    /// Each entry is one top-level parameter or group; a row passes only if every entry accepts it,
    /// so repeated parameters combine with AND.
    /// </summary>
    private readonly List<Func<JsonObject, bool>> _filtros = new();
    /// <summary>
    /// Null means no usable select was given, and Proyectar then returns rows whole.
    /// </summary>
    private readonly string[]? _columnas;
    /// <summary>
    /// The first key that tells two rows apart decides; a null third field means no nulls clause
    /// was given.
    /// </summary>
    private readonly List<(string Columna, bool Descendente, bool? NullesPrimero)> _orden = new();

    public int? Limite { get; private set; }
    public int Desplazamiento { get; private set; }

    public Consulta(HttpRequest req)
    {
        // A key may repeat in the query string, so every value of every key is visited.
        foreach (var (clave, valores) in req.Query)
        {
            foreach (var valor in (StringValues)valores!)
            {
                if (valor is null) continue;

                switch (clave)
                {
                    case "select":
                        // select=a,b,c
                        var pedidas = valor.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // An empty list keeps any earlier select rather than clearing it.
                        if (pedidas.Length == 0) continue;
                        // Sólo identificadores desnudos; si alguno no lo es, el select se ignora.
                        if (!pedidas.All(c => Regex.IsMatch(c, "^[A-Za-z_][A-Za-z0-9_]*$"))) continue;
                        _columnas = pedidas;
                        break;

                    case "order":
                        foreach (var parte in valor.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            // The first piece is the column; "desc", "nullsfirst" and "nullslast"
                            // may appear in any later piece, and unknown pieces are ignored.
                            var trozos = parte.Split('.');
                            _orden.Add((
                                trozos[0],
                                trozos.Contains("desc"),
                                trozos.Contains("nullsfirst") ? true : trozos.Contains("nullslast") ? false : null));
                        }
                        break;

                    case "limit":
                        // A value that is not an integer leaves any earlier limit in place.
                        if (int.TryParse(valor, out var lim)) Limite = lim;
                        break;

                    case "offset":
                        if (int.TryParse(valor, out var off)) Desplazamiento = off;
                        break;

                    case "or":
                    case "and":
                    case "not.or":
                    case "not.and":
                        // The key decides OR versus AND and the negation; the value's outer
                        // parentheses are removed before splitting.
                        _filtros.Add(Grupo(clave.EndsWith("or"), clave.StartsWith("not."), Interior(valor)));
                        break;

                    default:
                        // Reserved names are skipped here because they are either handled above or
                        // not filters.
                        if (!Reservados.Contains(clave))
                            _filtros.Add(Filtro(clave, valor));
                        break;
                }
            }
        }

        // La cabecera Range («i-j» o «i-») fija el desplazamiento y, si trae fin, el límite.
        var intervalo = Regex.Match(req.Headers["Range"].ToString(), @"^\s*(\d+)\s*-\s*(\d*)\s*$");
        // A malformed or absent header leaves limit and offset from the query string untouched.
        if (intervalo.Success)
        {
            Desplazamiento = int.Parse(intervalo.Groups[1].Value, CultureInfo.InvariantCulture);
            // An inclusive range holds end minus start plus one rows: "10-19" gives offset 10 and
            // limit 10.
            if (intervalo.Groups[2].Value.Length > 0)
                Limite = int.Parse(intervalo.Groups[2].Value, CultureInfo.InvariantCulture) - Desplazamiento + 1;
        }
    }

    /// <summary>
    /// With no filters, All returns true and every row matches.
    /// </summary>
    public bool Cumple(JsonObject fila) => _filtros.All(f => f(fila));

    /// <summary>Filtra, ordena y pagina. <paramref name="total"/> es el número de filas antes de paginar, para el <c>Content-Range</c>.</summary>
    public List<JsonObject> Aplicar(IEnumerable<JsonObject> filas, out int total)
    {
        var coincidentes = filas.Where(Cumple).ToList();
        // The total is counted after filtering but before paging, so it stays the same across
        // pages.
        total = coincidentes.Count;

        // List.Sort is not stable, so rows that compare equal on every key may come back in any
        // order.
        if (_orden.Count > 0)
            coincidentes.Sort(Comparar);

        IEnumerable<JsonObject> pagina = coincidentes.Skip(Desplazamiento);
        if (Limite is { } n) pagina = pagina.Take(n);

        return pagina.ToList();
    }

    /// <summary>Deja sólo las columnas pedidas, en el orden del <c>select</c>, y devuelve la fila de la respuesta; la que está guardada no se toca.</summary>
    public JsonObject Proyectar(JsonObject fila)
    {
        // The stored row itself is returned here, not a copy.
        if (_columnas is null) return fila;
        var proyectada = new JsonObject();
        foreach (var columna in _columnas)
            proyectada[columna] = fila[columna]?.DeepClone();
        return proyectada;
    }

    private int Comparar(JsonObject a, JsonObject b)
    {
        foreach (var (col, desc, nullsFirst) in _orden)
        {
            var va = a[col];
            var vb = b[col];
            var an = EsNulo(va);
            var bn = EsNulo(vb);
            if (an || bn)
            {
                // Two nulls tie on this key, so the next key decides.
                if (an && bn) continue;
                // Without a nulls clause, nulls go last ascending and first descending, as if they
                // were larger than any value.
                var first = nullsFirst ?? desc;   // por defecto, los nulos cuentan como los mayores
                return an ? (first ? -1 : 1) : (first ? 1 : -1);
            }

            // The second row's value goes in as text, so CompararValores parses it back by the
            // first row's kind.
            var cmp = CompararValores(va!, Texto(vb!));
            if (desc) cmp = -cmp;
            if (cmp != 0) return cmp;
        }
        return 0;
    }

    /// <summary>Un parámetro <c>columna=[not.]operación</c>. Si cualquier trozo no se entiende, el filtro deja pasar —fallo abierto.</summary>
    private static Func<JsonObject, bool> Filtro(string columna, string expresion)
    {
        var negado = false;
        if (expresion.StartsWith("not.", StringComparison.Ordinal))
        {
            negado = true;
            expresion = expresion[4..];
        }

        var punto = expresion.IndexOf('.');
        // An expression with no operator, such as "eq" alone, filters nothing.
        if (punto < 0) return _ => true;

        var op = expresion[..punto];
        var valor = expresion[(punto + 1)..];
        var filtro = Operacion(columna, op, valor);
        // Negation wraps the whole operation, so "not.eq" also accepts rows whose column is null.
        return negado ? fila => !filtro(fila) : filtro;
    }

    private static Func<JsonObject, bool> Operacion(string col, string op, string valor)
        => op switch
        {
            // Las comparaciones dejan fuera las filas sin valor en la columna.
            "eq"  => f => !EsNulo(f[col]) && CompararValores(f[col]!, valor) == 0,
            "neq" => f => !EsNulo(f[col]) && CompararValores(f[col]!, valor) != 0,
            "gt"  => f => !EsNulo(f[col]) && CompararValores(f[col]!, valor) > 0,
            "gte" => f => !EsNulo(f[col]) && CompararValores(f[col]!, valor) >= 0,
            "lt"  => f => !EsNulo(f[col]) && CompararValores(f[col]!, valor) < 0,
            "lte" => f => !EsNulo(f[col]) && CompararValores(f[col]!, valor) <= 0,
            // is: ausencia, verdad o falsedad.
            "is" => valor.ToLowerInvariant() switch
            {
                "null"  => f => EsNulo(f[col]),
                "true"  => f => f[col] is JsonValue v && v.TryGetValue<bool>(out var b) && b,
                "false" => f => f[col] is JsonValue v && v.TryGetValue<bool>(out var b) && !b,
                _ => _ => false,
            },
            // like distingue mayúsculas; ilike no.
            "like" or "ilike" => Texto(col, valor, ilike: op == "ilike"),
            "in" => In(col, valor),
            _ => _ => true, // operador que no se entiende → no se filtra.
        };

    private static Func<JsonObject, bool> Texto(string col, string valor, bool ilike)
    {
        // The value is escaped first so only the wildcards below act as pattern symbols; anchors
        // make it match the whole text.
        var patron = "^" + Regex.Escape(valor)
            // % y * valen por cualquier texto; _ por un carácter.
            .Replace("%", ".*")
            .Replace(@"\*", ".*")
            .Replace("_", ".") + "$";
        var rx = new Regex(patron, ilike
            ? RegexOptions.Singleline | RegexOptions.IgnoreCase
            : RegexOptions.Singleline);

        // Non-string values are matched against their text form, for example true against "true".
        return f => !EsNulo(f[col]) && rx.IsMatch(Texto(f[col]!));
    }

    /// <summary>in=("a","b","c") con paréntesis y comillas opcionales, como en PostgREST.</summary>
    private static Func<JsonObject, bool> In(string col, string valor)
    {
        // The list is parsed once when the filter is built, not for each row.
        var conjuntos = ListaIn(valor);
        return f => !EsNulo(f[col]) && conjuntos.Any(v => CompararValores(f[col]!, v) == 0);
    }

    /// <summary>
    /// or=(…), and=(…) y sus negaciones. Las comas y paréntesis de <em>dentro</em> de las
    /// comillas no cuentan (<c>or=(nombre.eq."a, b",id.eq.1)</c>). Un elemento que no se
    /// entiende deja pasar, como el resto de filtros; un elemento válido que no coincide
    /// sí cuenta para el grupo.
    /// </summary>
    private static Func<JsonObject, bool> Grupo(bool esOr, bool negar, string interior)
    {
        var elementos = PartirNivelSuperior(interior);
        var subfiltros = new List<Func<JsonObject, bool>>();

        foreach (var parte in elementos)
        {
            var expresion = parte.Trim();
            var negado = false;
            if (expresion.StartsWith("not.", StringComparison.Ordinal))
            {
                negado = true;
                expresion = expresion[4..];
            }

            Func<JsonObject, bool> sub;
            // A nested group's own "not." was already removed above, so it is applied by the
            // wrapper below.
            if (expresion.StartsWith("or(", StringComparison.Ordinal) ||
                expresion.StartsWith("and(", StringComparison.Ordinal))
                sub = Grupo(expresion.StartsWith("or("), false, expresion[(expresion.IndexOf('(') + 1)..^1]);
            else
            {
                // columna.operación, igual que en un filtro suelto de nivel uno.
                var punto = expresion.IndexOf('.');
                // The element is split at its first dot into column and operation, the same shape
                // as a top-level parameter.
                var resto = expresion[(punto + 1)..];
                var comilla = resto.IndexOf(".\"", StringComparison.Ordinal);
                if (comilla >= 0 && resto.Length > comilla + 2 && resto.EndsWith('"'))
                    resto = resto[..(comilla + 1)] + resto[(comilla + 2)..^1];
                sub = punto < 0 ? _ => true : Filtro(expresion[..punto], resto);
            }

            subfiltros.Add(negado ? fila => !sub(fila) : sub);
        }

        // An empty group accepts every row under AND and rejects every row under OR.
        Func<JsonObject, bool> grupo = esOr
            ? fila => subfiltros.Any(f => f(fila))
            : fila => subfiltros.All(f => f(fila));
        return negar ? fila => !grupo(fila) : grupo;
    }

    /// <summary>Entre <c>(</c> y <c>)</c> exteriores, si los hay.</summary>
    private static string Interior(string valor)
    {
        valor = valor.Trim();
        return valor.StartsWith('(') && valor.EndsWith(')') ? valor[1..^1] : valor;
    }

    /// <summary>Trocea por comas de nivel uno: las de paréntesis anidados o dentro de comillas dobles no parten.</summary>
    private static List<string> PartirNivelSuperior(string s)
    {
        var partes = new List<string>();
        var nivel = 0;
        var enComillas = false;
        var actual = new StringBuilder();

        foreach (var c in s)
        {
            // Quotes switch quoted mode on and off before the parenthesis checks, so brackets
            // inside quotes never change the depth.
            if (c == '"') enComillas = !enComillas;
            if (!enComillas && c == '(') nivel++;
            if (!enComillas && c == ')') nivel--;
            if (!enComillas && nivel == 0 && c == ',')
            {
                partes.Add(actual.ToString());
                actual.Clear();
            }
            else actual.Append(c);
        }
        // A trailing comma does not produce an empty final element.
        if (actual.Length > 0) partes.Add(actual.ToString());
        return partes;
    }

    private static List<string> ListaIn(string valor)
        => PartirNivelSuperior(Interior(valor))
            .Select(v => v.Trim().Trim('"')).ToList();

    // ---- comparación ------------------------------------------------------

    public static bool EsNulo(JsonNode? n) => n is null || (n is JsonValue jv && jv.GetValueKind() == JsonValueKind.Null);

    public static string Texto(JsonNode? n) => n switch
    {
        null => string.Empty,
        JsonValue jv when jv.GetValueKind() == JsonValueKind.String => jv.GetValue<string>(),
        JsonValue jv when jv.GetValueKind() == JsonValueKind.True => "true",
        JsonValue jv when jv.GetValueKind() == JsonValueKind.False => "false",
        _ => n.ToJsonString()
    };

    /// <summary>
    /// Compara el valor de una fila con el literal del filtro. Los valores del cliente
    /// llegan de la URL como texto, así que un campo numérico o booleano se compara como
    /// tal y una fecha como instante. El orden ordinal puro fallaría con «9» frente a «10»
    /// y con fechas de distinto desfase horario.
    /// </summary>
    public static int CompararValores(JsonNode campo, string valor)
    {
        if (campo is JsonValue jv)
        {
            var tipo = jv.GetValueKind();

            // Both sides are parsed as decimal, so "9" sorts before "10" and "1.0" equals "1".
            if (tipo == JsonValueKind.Number
                && decimal.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out var numValor)
                && decimal.TryParse(jv.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var numCampo))
                return numCampo.CompareTo(numValor);

            if ((tipo == JsonValueKind.True || tipo == JsonValueKind.False)
                && bool.TryParse(valor, out var b))
                return (tipo == JsonValueKind.True).CompareTo(b);

            if (tipo == JsonValueKind.String)
            {
                var s = jv.GetValue<string>();
                // Both sides must look like dates, or an ordinary string could be parsed as one;
                // without an offset, UTC is assumed.
                if (PareceFecha(s) && PareceFecha(valor)
                    && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var fecha)
                    && DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var fechaValor))
                    return fecha.CompareTo(fechaValor);

                // Text containing '-' is never compared as a number, which keeps dates and codes
                // such as "2024-01" in ordinal order.
                if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var numTexto)
                    && decimal.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out var numTextoValor)
                    && !s.Contains('-', StringComparison.Ordinal))
                    return numTexto.CompareTo(numTextoValor);

                return string.CompareOrdinal(s, valor);
            }
        }

        // Objects and arrays are compared through their JSON text.
        return string.CompareOrdinal(Texto(campo), valor);
    }

    /// <summary>
    /// The length check comes first, so s[4] and s[7] are always in range.
    /// </summary>
    private static bool PareceFecha(string s) => s.Length >= 10 && char.IsDigit(s[0]) && s[4] == '-' && s[7] == '-';
}

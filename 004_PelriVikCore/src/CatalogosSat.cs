using System.Globalization;
using System.Text.RegularExpressions;

namespace PelriVik.Core;

/// <summary>
/// Catálogos oficiales del Anexo 20 del SAT que se usan en la factura y datos que
/// la operación simplemente no captura.
/// </summary>
public static class CatalogosSat
{
    public sealed record Opcion(string Clave, string Nombre)
    {
        public string Etiqueta => Clave + " · " + Nombre;
    }

    public const string RfcPublicoGeneral = "XAXX010101000";
    public const string ClaveProducto = "01010101";
    public const string UnidadProducto = "H87";
    public const string ClaveServicio = "01010101";
    public const string UnidadServicio = "E48";
    public const string RfcExtranjero = "XEXX010101000";

    public static readonly IReadOnlyList<Opcion> Regimenes =
    [
        new("601", "General de Ley Personas Morales"),
        new("603", "Personas Morales con Fines no Lucrativos"),
        new("605", "Sueldos y Salarios"),
        new("606", "Arrendamiento"),
        new("608", "Demás ingresos"),
        new("610", "Residentes en el Extranjero"),
        new("611", "Ingresos por Dividendos"),
        new("612", "Personas Físicas con Actividades Empresariales y Profesionales"),
        new("614", "Ingresos por intereses"),
        new("616", "Sin obligaciones fiscales"),
        new("620", "Sociedades Cooperativas de Producción"),
        new("621", "Incorporación Fiscal"),
        new("622", "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras"),
        new("623", "Opcional para Grupos de Sociedades"),
        new("624", "Coordinados"),
        new("625", "Actividades Empresariales con ingresos a través de Plataformas Tecnológicas"),
        new("626", "Régimen Simplificado de Confianza"),
    ];

    public static readonly IReadOnlyList<Opcion> UsosCfdi =
    [
        new("G01", "Adquisición de mercancías"),
        new("G03", "Gastos en general"),
        new("I04", "Equipo de cómputo y accesorios"),
        new("I08", "Otra maquinaria y equipo"),
        new("S01", "Sin efectos fiscales"),
        new("CP01", "Pagos"),
    ];

    public static readonly IReadOnlyList<Opcion> FormasPago =
    [
        new("01", "Efectivo"),
        new("03", "Transferencia electrónica"),
        new("04", "Tarjeta de crédito"),
        new("28", "Tarjeta de débito"),
        new("02", "Cheque nominativo"),
        new("99", "Por definir"),
    ];

    public static readonly IReadOnlyList<Opcion> MetodosPago =
    [
        new("PUE", "Pago en una sola exhibición"),
        new("PPD", "Pago en parcialidades o diferido"),
    ];

    /// <summary>Mapea el método de pago de PelriVik al catálogo c_FormaPago.</summary>
    public static string FormaDesdeMetodo(string metodo) => metodo switch
    {
        "CARD" => "04",
        "TRANSFER" => "03",
        _ => "01",
    };

    /// <summary>
    /// Returns the key itself when it is not in the catalog, and an empty string when the key is
    /// null, so a label never comes back null.
    /// </summary>
    public static string Etiqueta(IReadOnlyList<Opcion> catalogo, string clave) =>
        catalogo.FirstOrDefault(o => o.Clave == clave)?.Etiqueta ?? (clave ?? string.Empty);

    // ------------------------------------------------------------
    // Validación del RFC, en el lado del SAT.
    //
    // Aquí se calcula el dígito verificador en vez de solo medir la longitud,
    // para atrapar el error en el mostrador.
    // ------------------------------------------------------------

    private const string TablaRfc = "0123456789ABCDEFGHIJKLMN&OPQRSTUVWXYZ Ñ";

    /// <summary>
    /// Accepts 3 or 4 letters, 6 digits and 3 letters or digits, which is 12 characters for a
    /// company and 13 for an individual.
    /// </summary>
    private static readonly Regex RegexRfc = new("^[A-ZÑ&]{3,4}\\d{6}[A-Z\\d]{3}$");
    private static readonly HashSet<string> RegimenesFisica =
        ["605", "606", "607", "608", "610", "611", "612", "614", "615", "616", "621", "625", "626"];
    private static readonly HashSet<string> RegimenesMoral =
        ["601", "603", "609", "610", "620", "622", "623", "624", "626"];

    /// <summary>
    /// Mensaje cuando el RFC no puede ser válido, o null si parece correcto.
    /// Acepta los dos genéricos del SAT: el público en general y el extranjero.
    /// </summary>
    public static string? ProblemaRfc(string? rfc)
    {
        // The input is trimmed and upper-cased first, so the pattern, the generic RFCs and the
        // check digit all see the same form.
        string r = (rfc ?? string.Empty).Trim().ToUpperInvariant();
        if (!RegexRfc.IsMatch(r))
        {
            return "El RFC debe tener 12 caracteres (empresa) o 13 (persona física), como en la constancia.";
        }

        // The two generic RFCs return before the date and check-digit steps run.
        if (r == RfcPublicoGeneral || r == RfcExtranjero)
        {
            return null;
        }

        // La fecha del RFC: los 6 números antes de la homoclave.
        if (!DateTime.TryParseExact(r[^9..^3], "yyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            return "La fecha dentro del RFC no existe: revisa los 6 números.";
        }

        // The computed digit is compared with the last character, so the first 12 characters after
        // padding decide it.
        return DigitoVerificador(r) != r[^1]
            ? "El RFC no es válido: el último carácter (dígito verificador) no corresponde. Cópialo tal cual de la constancia de situación fiscal."
            : null;
    }

    public static bool RfcValido(string? rfc) => ProblemaRfc(rfc) is null;

    /// <summary>
    /// Algoritmo oficial del SAT: cada uno de los 12 primeros caracteres recibe un
    /// valor de la tabla, y cada uno pesa distinto según su posición.
    /// </summary>
    private static char DigitoVerificador(string rfc)
    {
        var baseRfc = rfc[..^1];
        // An 11-character base comes from a 12-character company RFC. Padding it to 12 keeps the
        // weights 13..2 aligned with an individual's RFC.
        if (baseRfc.Length == 11)
        {
            // Las personas morales van con un espacio al frente para igualar longitudes.
            baseRfc = " " + baseRfc;
        }

        var suma = 0;
        for (var i = 0; i < 12; i++)
        {
            // Position i gets weight 13 - i, from 13 down to 2. Characters that passed the
            // pattern, and the padding space, all appear in the table.
            suma += TablaRfc.IndexOf(baseRfc[i]) * (13 - i);
        }

        var residuo = suma % 11;
        // For example, a sum of 99 leaves remainder 0 and gives '0'. A sum of 100 leaves 1, so 11
        // - 1 = 10, which becomes 'A'. Any other remainder gives a digit from 1 to 9.
        if (residuo == 0)
        {
            return '0';
        }

        var verificador = 11 - residuo;
        return verificador == 10 ? 'A' : (char)('0' + verificador);
    }

    /// <summary>
    /// El régimen va de la mano del tipo de persona: el SAT rechaza, por ejemplo, el
    /// 612 —Actividades Empresariales y Profesionales— en un RFC de empresa.
    /// </summary>
    public static string? ProblemaRegimen(string? rfc, string? regimen)
    {
        var r = (rfc ?? string.Empty).Trim().ToUpperInvariant();
        // With no regime, or with a generic RFC, this check does not apply.
        if (string.IsNullOrEmpty(regimen) || r == RfcPublicoGeneral || r == RfcExtranjero)
        {
            return null;
        }

        // Only the length picks the list here. 610 and 626 appear in both lists, so either type of
        // RFC accepts them.
        if (r.Length == 13 && !RegimenesFisica.Contains(regimen))
        {
            return "El régimen " + regimen + " es de personas morales y el RFC es de persona física (13 caracteres): usa, por ejemplo, 612, 626 o 605.";
        }
        if (r.Length == 12 && !RegimenesMoral.Contains(regimen))
        {
            return "El régimen " + regimen + " es de personas físicas y el RFC es de empresa (12 caracteres): usa, por ejemplo, 601 o 626.";
        }
        return null;
    }

    /// <summary>El código postal de la emisión (lugar de expedición) va a la factura.</summary>
    public static bool CodigoPostalValido(string? cp) =>
        cp is not null && System.Text.RegularExpressions.Regex.IsMatch(cp.Trim(), @"^\d{5}$");
}

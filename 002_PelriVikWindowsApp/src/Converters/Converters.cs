using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using PelriVik.Core.Models;
using PelriVik.Windows.App.Controls;
using PelriVik.Windows.App.ViewModels;

namespace PelriVik.Windows.App.Converters;

/// <summary>
/// Convierte el estado de un dispositivo en un color de Badge.
/// </summary>
public sealed class EstadoDispositivoColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value skips every case and falls to the grey default, so an unknown
        // state never throws.
        var color = value as string switch
        {
            "RECIBIDO" => "#0A84FF",
            "DIAGNOSTICO" => "#FF9F0A",
            "REPARANDO" => "#8B5CF6",
            "TERMINADO" => "#30D158",
            "ENTREGADO" => "#6B7280",
            "SIN_REPARACION" => "#FF3B30",
            _ => "#6B7280"
        };

        // ConvertFromString returns object, so the cast is needed. Every hex string above must
        // stay parseable or this line throws while rendering.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Convierte el código de estado de un dispositivo en su etiqueta legible
/// (<see cref="Services.DocumentosOrden.EtiquetasEstado"/>); un código desconocido sale tal cual
/// y null sale vacío.
/// </summary>
public sealed class EstadoDispositivoLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string codigo
            ? Services.DocumentosOrden.EtiquetasEstado.GetValueOrDefault(codigo, codigo)
            : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Formatea una fecha ISO 8601 recibida del backend a formato local corto.
/// </summary>
public sealed class IsoDateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A DateTime is used as it comes. Only strings are parsed, and with the invariant culture,
        // so the backend format does not depend on the user's locale.
        DateTime? parsed = value switch
        {
            DateTime dt => dt,
            string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) => dt,
            _ => null
        };

        // Null, unparseable or non-date input shows as an empty cell rather than an error.
        if (parsed is null) return "";

        // A DateTime with Kind Unspecified is treated as UTC by ToLocalTime, while one with Kind
        // Local is left unchanged.
        var local = parsed.Value.ToLocalTime();
        // Only the exact string "corta" drops the time. Any other parameter, including none, keeps
        // hours and minutes.
        return parameter is string p && p == "corta"
            ? local.ToString("dd/MM/yyyy")
            : local.ToString("dd/MM/yyyy HH:mm");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Etiqueta legible de un tipo de movimiento de caja (evita el nombre del enum en pantalla).
/// </summary>
public sealed class MovementTypeLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value as string switch
        {
            "SALE" => "Venta",
            "EXPENSE" => "Gasto",
            "WITHDRAWAL" => "Retiro",
            "ADJUSTMENT" => "Ajuste",
            "APORTACION_CAPITAL" => "Aportación de capital",
            "RETIRO_CAPITAL" => "Retiro de capital",
            "ANTICIPO" => "Anticipo",
            "TRASPASO_SALIDA" => "Traspaso (salida)",
            "TRASPASO_ENTRADA" => "Traspaso (entrada)",
            _ => value as string ?? ""
        };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Convierte el tipo de movimiento de caja en un color de Badge.
/// </summary>
public sealed class MovementTypeColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = value as string switch
        {
            "SALE" => "#30D158",
            "EXPENSE" => "#FF3B30",
            "WITHDRAWAL" => "#FF9F0A",
            "APORTACION_CAPITAL" => "#0A84FF",
            "RETIRO_CAPITAL" => "#0A84FF",
            "ANTICIPO" => "#30D158",
            // Los dos lados de un traspaso usan el mismo color.
            "TRASPASO_SALIDA" or "TRASPASO_ENTRADA" => "#14B8A6",
            _ => "#6B7280"
        };

        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Resalta en el color del tema un valor monetario cuando es positivo y en rojo cuando
/// es negativo.
/// </summary>
public sealed class SignedMoneyColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only double and int are read. Any other numeric type, or null, counts as 0 and gets the
        // positive colour.
        var n = value is double d ? d : value is int i ? i : 0d;
        // Zero is treated as positive, so a zero balance never shows red.
        var resourceKey = n >= 0 ? "Fs.Brush.SuccessText" : "Fs.Brush.ErrorText";
        var fallback = n >= 0 ? "#30D158" : "#FF3B30";

        // The theme brush is preferred so colours follow the active theme. The hex fallback covers
        // design time, a missing key, or a resource that is not a Brush.
        return Application.Current?.TryFindResource(resourceKey) as Brush
               ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Traduce el signo de un número a bool: true si es positivo, false si es negativo y
/// null si es cero. parameter="invertir" invierte el resultado.
/// </summary>
public sealed class SignoAPositivoConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var n = value is double d ? d : value is int i ? i : 0d;
        // Zero returns null instead of false, so a bound nullable state can stay neither positive
        // nor negative. This also applies to unsupported types, which read as 0.
        if (n == 0) return null;

        var positivo = n > 0;
        // Inverting only flips true and false. Zero still returns null.
        return parameter is string param && param == "invertir"
            ? !positivo
            : positivo;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Etiqueta del periodo de Finanzas —llega tipado como <see cref="PeriodoFinanzas"/>,
/// no como string—. Sin parámetro da el nombre del periodo; parameter="comparacion" da
/// la frase de la variación vs. el periodo anterior y parameter="serie" el rótulo de la
/// gráfica ("Por día", "Por semana"...).
/// </summary>
public sealed class PeriodoFinanzasTextoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a PeriodoFinanzas is shown as the current month, matching the
        // default arms below.
        var periodo = value is PeriodoFinanzas p ? p : PeriodoFinanzas.Mes;

        // The patterns match only string parameters. Null or any other parameter gives the period
        // name.
        return parameter switch
        {
            "comparacion" => periodo switch
            {
                PeriodoFinanzas.Dia => "vs. ayer",
                PeriodoFinanzas.Semana => "vs. los 7 días anteriores",
                PeriodoFinanzas.Rango => "vs. los días previos de igual duración",
                _ => "vs. el mes anterior completo"
            },
            "serie" => periodo switch
            {
                PeriodoFinanzas.Dia => "Por día · últimos 7 días",
                PeriodoFinanzas.Semana => "Por semana · últimas 4 semanas",
                PeriodoFinanzas.Rango => "Dentro del rango de fechas elegido",
                _ => "Por mes · últimos 6 meses"
            },
            _ => periodo switch
            {
                PeriodoFinanzas.Dia => "Hoy",
                PeriodoFinanzas.Semana => "Últimos 7 días",
                PeriodoFinanzas.Rango => "Rango de fechas elegido",
                _ => "Mes en curso"
            }
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// ---------------------------------------------------- piezas (del catálogo) --
// Movimientos de pieza: la etiqueta y el color del tipo de movimiento. Recibe el
// string crudo del dato (MovimientoPieza.Tipo).

/// <summary>
/// Etiqueta o estilo del tipo de un movimiento de pieza. <c>parameter="texto"</c> da la
/// etiqueta en español; cualquier otro parámetro da el tipo (<see cref="TipoEstado"/>) que
/// <see cref="PelriVik.Windows.App.Controls.StatusPil"/> traduce a su modelo
/// (Neutral/Info/Success/Warning/Error).
/// </summary>
public sealed class TipoMovimientoPiezaConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unknown types keep their raw code as the label with a neutral style. A non-string value
        // gets an empty label.
        var (texto, estilo) = value as string switch
        {
            "ENTRADA" => ("Entrada", TipoEstado.Success),
            "SALIDA_ORDEN" => ("Usada en orden", TipoEstado.Warning),
            "SALIDA_VENTA" => ("Venta", TipoEstado.Info),
            "SALIDA_AJUSTE" => ("Ajuste", TipoEstado.Neutral),
            _ => (value as string ?? string.Empty, TipoEstado.Neutral)
        };

        // Any parameter other than "texto", including null, returns the TipoEstado, not text.
        return parameter is string dato && dato == "texto" ? texto : estilo;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Cantidad del movimiento firmada según su tipo: "+" en entrada, "−" en salida y
/// sin signo en ajuste.
/// </summary>
public sealed class CantidadMovimientoPiezaConverter : IValueConverter
{
    /// <summary>
    /// Every type other than ENTRADA and SALIDA_AJUSTE gets the minus sign, including unknown ones.
    /// The sign is U+2212, not a hyphen. The invariant culture keeps digits free of locale
    /// grouping; for example, an ENTRADA of 5 shows "+5".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not MovimientoPieza movimiento
            ? string.Empty
            : (movimiento.Tipo switch
            {
                "ENTRADA" => "+",
                "SALIDA_AJUSTE" => string.Empty,
                _ => "−"
            }) + movimiento.Cantidad.ToString(CultureInfo.InvariantCulture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// --------------------------------------------------- pedidos a proveedor ---

/// <summary>
/// Indica si una pieza tiene destino de pedido a proveedor. Recibe la pieza y el
/// <see cref="PiezasViewModel"/>; parameter="tooltip" da la descripción del destino o,
/// si no lo hay, el motivo por el que no se puede pedir.
/// </summary>
public sealed class PedidoRefaccionConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var esTooltip = parameter is string param && param == "tooltip";

        // Unresolved bindings arrive as values that are not Pieza or PiezasViewModel. The result
        // keeps the type the target expects: text for the tooltip, otherwise false.
        if (values.Length < 2
            || values[0] is not Pieza pieza
            || values[1] is not PiezasViewModel viewModel)
        {
            if (esTooltip) return string.Empty;
            return false;
        }

        var destino = viewModel.DestinoPedido(pieza);
        // If there is no destination or its Descripcion is null, the view model explains why the
        // part cannot be ordered.
        if (esTooltip) return destino?.Descripcion ?? viewModel.MotivoSinPedido(pieza);
        return destino is not null;
    }

    public object?[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// ---------------------------------------------- reportes (barras y moneda) --

/// <summary>
/// Proyecta la colección de barras (<see cref="BarraReporte" />) a la serie de
/// la gráfica. parameter="2" devuelve la serie secundaria (Valor2) y
/// parameter="etiqueta" las etiquetas del eje; sin parámetro, la principal
/// (Valor1). Devuelve siempre una lista —aunque esté vacía— para que el XAML
/// nunca cargue un dato nulo.
/// </summary>
public sealed class SerieReporteConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // ToList reads the source once, so the projection below does not enumerate it again. A
        // missing, null or wrong-typed first value gives an empty list.
        var barras = (values.Length > 0 ? values[0] as IEnumerable<BarraReporte> : null)?.ToList()
                     ?? [];

        // Each call builds a new list, so the chart receives a new object on every conversion.
        return (parameter as string) switch
        {
            "2" => barras.Select(b => b.Valor2).ToList(),
            "etiqueta" => barras.Select(b => b.Etiqueta).ToList(),
            _ => barras.Select(b => b.Valor1).ToList()
        };
    }

    public object?[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Formatea un valor a moneda mexicana (es-MX) con dos decimales.
/// </summary>
public sealed class MonedaMxConverter : IValueConverter
{
    private static readonly CultureInfo EsMx = new("es-MX");

    /// <summary>
    /// El signo va antes del símbolo de moneda (-$2,100.00).
    /// </summary>
    public static string Formatear(double n) =>
        (n < 0 ? "-" : string.Empty) + Math.Abs(n).ToString("C2", EsMx);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Formatear(value switch { double d => d, decimal m => (double)m, int i => i, long l => l, _ => 0d });

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Clave de un recurso de la app (p. ej. "Fs.Glyph.Devices", la que da KpiReporte.ClaveGlyph) →
/// el recurso. Una clave vacía o que no existe no da valor.
/// </summary>
public sealed class RecursoPorClaveConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is string { Length: > 0 } clave ? Application.Current?.TryFindResource(clave) : null)
        ?? DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/*
 * Avalonia value converters that turn bound values into booleans, brushes, display text, symbols
 * and readable byte sizes for XAML bindings. Each Convert looks only at its own input; the only
 * shared data are the static brushes and the unit table, created once per type.
 * BoolToVisibilityConverter and InverseBoolConverter convert back with the same rule, while every
 * other ConvertBack throws NotSupportedException, so those are for one-way bindings.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NorveDor.Core.Comparison;
using NorveDor.Core.Security;

namespace NorveDor.App.Converters;

/// <summary>Un bool tal cual, para <c>IsVisible</c>.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives true; null, false or any non-bool value gives false, so an unset
    /// binding hides the element.
    /// </summary>
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) => valor is true;
    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) => valor is true;
}

/// <summary>Niega un bool.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values count as false and so come out true; ConvertBack applies the same
    /// negation, which is its own inverse.
    /// </summary>
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) => valor is not true;
    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) => valor is not true;
}

/// <summary>True si hay valor (un texto vacío cuenta como nada). Clave <c>NoEsNulo</c>.</summary>
public sealed class NullToBoolConverter : IValueConverter
{
    /// <summary>
    /// Only null and the exact empty string count as no value; a string of spaces still gives true.
    /// </summary>
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        valor is not (null or "");
    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        throw new NotSupportedException();
}

/// <summary>
/// Un color <c>#RRGGBB</c> (o el estado que lo tiene) a pincel. Clave <c>HexAPincel</c>.
/// </summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura)
    {
        // Strings pass through as given, DifferenceState and RiskLevel supply their own ColorHex,
        // and TenantState maps to fixed colours with any unlisted state falling to the grey
        // default; any other type yields null.
        string? hex = valor switch
        {
            string texto => texto,
            DifferenceState estado => estado.ColorHex(),
            RiskLevel nivel => nivel.ColorHex(),
            TenantState tenant => tenant switch
            {
                TenantState.AlDia => "#4CAF50",
                TenantState.Desfasada => "#FF9800",
                TenantState.Error => "#E53935",
                TenantState.Comparando => "#2196F3",
                _ => "#9E9E9E",
            },
            _ => null,
        };
        // An unknown type and a text that Color.TryParse rejects both end as a transparent brush
        // rather than an exception; a new brush is built on each call.
        return hex is not null && Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;
    }

    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        throw new NotSupportedException();
}

/// <summary>El texto de un valor de enumeración para mostrarlo. Clave <c>EnumATexto</c>.</summary>
public sealed class EnumDisplayConverter : IValueConverter
{
    /// <summary>
    /// DifferenceState gets its display name, null an empty string, and any other value its
    /// ToString, so other enums show their member name.
    /// </summary>
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) => valor switch
    {
        DifferenceState estado => estado.DisplayName(),
        null => string.Empty,
        _ => valor.ToString(),
    };

    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        throw new NotSupportedException();
}

/// <summary>Un tamaño en bytes, legible (KB, MB, GB).</summary>
public sealed class ByteSizeConverter : IValueConverter
{
    private static readonly string[] Unidades = ["B", "KB", "MB", "GB", "TB"];

    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura)
    {
        // A null value counts as zero bytes and shows as 0 B.
        double tamano = System.Convert.ToDouble(valor ?? 0, CultureInfo.InvariantCulture);
        int unidad = 0;
        // Divides by 1024 until the value is below it or the unit is TB: 1536 gives 1.5 KB, while
        // 1024 TB stays in TB as 1024 TB.
        while (tamano >= 1024 && unidad < Unidades.Length - 1)
        {
            tamano /= 1024;
            unidad++;
        }
        // The 0.# format keeps at most one decimal and the binding culture picks the separator, so
        // 1536 shows as 1,5 KB under a Spanish culture.
        return string.Create(cultura, $"{tamano:0.#} {Unidades[unidad]}");
    }

    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        throw new NotSupportedException();
}

/// <summary>True en verde, false en rojo: el resultado de una prueba. Clave <c>PruebaAPincel</c>.</summary>
public sealed class BoolToBrushConverter : IValueConverter
{
    private static readonly IBrush Bien = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush Mal = new SolidColorBrush(Color.Parse("#E53935"));

    /// <summary>
    /// Null and any non-bool value get the red brush, as false does.
    /// </summary>
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        valor is true ? Bien : Mal;

    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        throw new NotSupportedException();
}

/// <summary>El símbolo de un estado de diferencia (=, →, ←, ≠). Clave <c>SimboloEstado</c>.</summary>
public sealed class DifferenceSymbolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a DifferenceState, including null, shows no symbol.
    /// </summary>
    public object? Convert(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        valor is DifferenceState estado ? estado.Symbol() : string.Empty;

    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro, CultureInfo cultura) =>
        throw new NotSupportedException();
}

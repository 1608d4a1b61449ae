/*
 * Maps a comparison row's DifferenceState to a translucent background brush, one shared static
 * brush per known state; anything else, including null or non-state values, gives a transparent
 * brush. Converting back is not supported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NorveDor.Core.Comparison;

namespace NorveDor.App.Views;

public sealed class RowStateBrushConverter : IValueConverter
{
    /// <summary>
    /// Alpha 34 of 255 (about 13% opacity) makes equal rows fainter than the other three states,
    /// which use 51 (20%).
    /// </summary>
    private static readonly IBrush Igual =
        new SolidColorBrush(Color.FromArgb(34, 255, 193, 7));
    private static readonly IBrush Diferente =
        new SolidColorBrush(Color.FromArgb(51, 255, 152, 0));
    private static readonly IBrush SoloOrigen =
        new SolidColorBrush(Color.FromArgb(51, 76, 175, 80));
    private static readonly IBrush SoloDestino =
        new SolidColorBrush(Color.FromArgb(51, 33, 150, 243));

    public object? Convert(
        object? valor,
        Type tipoDestino,
        object? parametro,
        CultureInfo cultura)
    {
        // Enum values outside the four listed states also fall to the transparent default.
        return valor is DifferenceState estado
            ? estado switch
            {
                DifferenceState.Igual => Igual,
                DifferenceState.Diferente => Diferente,
                DifferenceState.SoloEnOrigen => SoloOrigen,
                DifferenceState.SoloEnDestino => SoloDestino,
                _ => Brushes.Transparent
            }
            : Brushes.Transparent;
    }

    public object? ConvertBack(
        object? valor,
        Type tipoDestino,
        object? parametro,
        CultureInfo cultura)
        => throw new NotSupportedException();
}

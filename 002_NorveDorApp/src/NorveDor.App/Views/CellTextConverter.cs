/*
 * Turns a bound DataRowViewModel into one column's text, using the index fixed at construction;
 * any other value gives empty text.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

internal sealed class CellTextConverter(int indice) : IValueConverter
{
    public object? Convert(
        object? valor,
        Type tipoDestino,
        object? parametro,
        CultureInfo cultura)
    {
        if (valor is not DataRowViewModel fila)
        {
            return string.Empty;
        }

        return fila.Texto(indice);
    }

    public object? ConvertBack(
        object? valor,
        Type tipoDestino,
        object? parametro,
        CultureInfo cultura)
    {
        // Binding is one-way only; writing back throws.
        throw new NotSupportedException();
    }
}

/*
 * Builds item-template controls in code: a text block that shows its item through the "EnumATexto"
 * converter resource, and a value editor that stacks a check box, a number box and a text box in
 * one grid cell, each visible only while its matching flag on the bound item is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace NorveDor.App.Views;

public partial class ProjectEditorView : UserControl
{
    private Control CrearTextoEnum()
    {
        var texto = new TextBlock();
        // A binding with no path targets the whole data context, so the converter receives the
        // item itself.
        texto.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("EnumATexto") as IValueConverter
        });
        return texto;
    }

    private static Control CrearEditorValor()
    {
        var grid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };

        var check = new CheckBox();
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("ValorBooleano"));
        check.Bind(IsVisibleProperty, new Binding("EsBooleana"));
        grid.Children.Add(check);

        // The number box is limited to 0 through int.MaxValue, and the "0" format displays it with
        // no decimal places.
        var numero = new NumericUpDown
        {
            ShowButtonSpinner = false,
            Minimum = 0,
            Maximum = int.MaxValue,
            FormatString = "0"
        };
        numero.Bind(NumericUpDown.ValueProperty, new Binding("ValorNumerico"));
        numero.Bind(IsVisibleProperty, new Binding("EsNumerica"));
        grid.Children.Add(numero);

        var texto = new TextBox();
        texto.Bind(TextBox.TextProperty, new Binding("ValorCadena"));
        texto.Bind(IsVisibleProperty, new Binding("EsTexto"));
        grid.Children.Add(texto);

        return grid;
    }
}

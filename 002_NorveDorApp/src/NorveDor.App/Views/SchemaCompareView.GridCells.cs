/*
 * Builds the grid cells for a schema comparison in code: a difference symbol, a selection checkbox
 * and a risk pill with its reason. Each cell binds by property name to its row's data context, so
 * a renamed row property only fails at run time. Converters are looked up by resource key when a
 * cell is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

public partial class SchemaCompareView : UserControl
{
    /// <summary>
    /// Searches this control's resource tree for the key; a missing key or a resource that is not a
    /// converter gives null, and the binding then passes the raw value.
    /// </summary>
    private IValueConverter? FindConverter(string key) =>
        this.TryFindResource(key, out var resource) ? resource as IValueConverter : null;

    private Control BuildDifferenceSymbolCell()
    {
        var symbol = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        symbol.Bind(TextBlock.TextProperty, new Binding("Simbolo"));
        // The same Estado value feeds two bindings: one converter gives the tooltip text, the
        // other the foreground brush.
        symbol.Bind(ToolTip.TipProperty, new Binding("Estado") { Converter = FindConverter("EnumATexto") });
        symbol.Bind(TextBlock.ForegroundProperty, new Binding("Estado") { Converter = FindConverter("HexAPincel") });
        return symbol;
    }

    private Control BuildSelectionCell()
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        check.Bind(CheckBox.IsCheckedProperty, new Binding("Incluido"));
        // Rows that cannot be marked hide the checkbox rather than disable it, and IsChecked stays
        // bound.
        check.Bind(Visual.IsVisibleProperty, new Binding("SePuedeMarcar"));
        return check;
    }

    private Control BuildRiskCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        // Hiding the panel hides the pill and the reason together when there is no risk.
        panel.Bind(Visual.IsVisibleProperty, new Binding("TieneRiesgo"));

        var pill = new Border();
        // The class lets style selectors target the pill.
        pill.Classes.Add("pastilla");
        pill.Bind(Border.BackgroundProperty, new Binding("Riesgo") { Converter = FindConverter("HexAPincel") });

        var pillText = new TextBlock();
        pillText.Bind(TextBlock.TextProperty, new Binding("Riesgo") { Converter = FindConverter("EnumATexto") });
        pill.Child = pillText;
        panel.Children.Add(pill);

        // Long reasons are cut with an ellipsis so they stay on one line.
        var detail = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.8,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Bind(TextBlock.TextProperty, new Binding("MotivoRiesgo"));
        panel.Children.Add(detail);

        return panel;
    }
}

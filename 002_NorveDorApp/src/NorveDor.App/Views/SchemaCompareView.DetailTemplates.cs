/*
 * Builds in code the data templates for the schema comparison view: a table of differences and a
 * header. The table template binds a read-only DataGrid to the whole data context, with a
 * status-symbol column and text columns for name, type, state and risk. It also lays a message
 * over the grid that appears when the collection's Count is zero. Converters are looked up by
 * resource key, first in the view and then in the application. The header shows either a group
 * title or a type description, switched by EsGrupo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorveDor.Core.Comparison;

namespace NorveDor.App.Views;

public partial class SchemaCompareView : UserControl
{
    /// <summary>
    /// The predicate accepts any data object, so this template applies to whatever it is given.
    /// </summary>
    private IDataTemplate CrearPlantillaDiferencias() =>
        new FuncDataTemplate(_ => true, (_, _) => CrearTablaDiferencias());

    private IDataTemplate CrearPlantillaCabecera() =>
        new FuncDataTemplate(_ => true, (_, _) => CrearCabecera());

    /// <summary>
    /// Returns null when neither the view nor the application has a converter under the key, so the
    /// binding gets no converter.
    /// </summary>
    private IValueConverter? Convertidor(string clave) =>
        this.FindResource(clave) as IValueConverter
        ?? Application.Current?.FindResource(clave) as IValueConverter;

    private Control CrearTablaDiferencias()
    {
        var tabla = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false
        };
        // A binding with no path targets the DataContext itself, so the templated object is used
        // directly as the row collection.
        tabla.Bind(DataGrid.ItemsSourceProperty, new Binding());

        tabla.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(46),
            CellTemplate = new FuncDataTemplate<SchemaDifference>((_, _) => CrearCeldaEstado())
        });
        // The Name and Risk columns split the leftover width 2:3 after the fixed columns.
        tabla.Columns.Add(new DataGridTextColumn
        {
            Header = "Nombre",
            Binding = new Binding("Nombre"),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });
        tabla.Columns.Add(new DataGridTextColumn
        {
            Header = "Tipo",
            Binding = new Binding("TipoDacFx"),
            Width = new DataGridLength(180)
        });
        tabla.Columns.Add(new DataGridTextColumn
        {
            Header = "Estado",
            Binding = new Binding("Estado") { Converter = Convertidor("EnumATexto") },
            Width = new DataGridLength(140)
        });
        tabla.Columns.Add(new DataGridTextColumn
        {
            Header = "Riesgo",
            Binding = new Binding("MotivoRiesgo"),
            Width = new DataGridLength(3, DataGridLengthUnitType.Star)
        });

        var vacio = new TextBlock
        {
            Text = "Sin diferencias en esta categoría para el objeto seleccionado."
        };
        vacio.Classes.Add("vacio");
        // The "!" negates Count, so 0 gives true and shows the message, and any rows hide it.
        vacio.Bind(Visual.IsVisibleProperty, new Binding("!Count"));

        // Both children sit in the Grid's single cell, so the message overlays the table.
        return new Grid { Children = { tabla, vacio } };
    }

    private Control CrearCeldaEstado()
    {
        var simbolo = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The same Estado value feeds three converters, giving the symbol text, tooltip text and
        // foreground brush.
        simbolo.Bind(TextBlock.TextProperty,
            new Binding("Estado") { Converter = Convertidor("SimboloEstado") });
        simbolo.Bind(ToolTip.TipProperty,
            new Binding("Estado") { Converter = Convertidor("EnumATexto") });
        simbolo.Bind(TextBlock.ForegroundProperty,
            new Binding("Estado") { Converter = Convertidor("HexAPincel") });
        return simbolo;
    }

    private Control CrearCabecera()
    {
        var titulo = new TextBlock { FontWeight = FontWeight.SemiBold };
        titulo.Bind(TextBlock.TextProperty, new Binding("TextoGrupo"));
        // The title and the description use opposite visibility bindings, so only one of them
        // shows in the shared cell.
        titulo.Bind(Visual.IsVisibleProperty, new Binding("EsGrupo"));

        var descripcion = new TextBlock();
        descripcion.Bind(TextBlock.TextProperty, new Binding("Tipo"));
        descripcion.Bind(Visual.IsVisibleProperty, new Binding("!EsGrupo"));

        return new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
            Children = { titulo, descripcion }
        };
    }
}

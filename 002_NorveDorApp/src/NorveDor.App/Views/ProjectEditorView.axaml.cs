/*
 * Sets up the project editor view: it gives the Tipos list an item template, adds a "Valor" column
 * to the options grid, and fills the origin and destination panels once the view joins the logical
 * tree.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using NorveDor.App.ViewModels;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace NorveDor.App.Views;

public partial class ProjectEditorView : UserControl
{
    public ProjectEditorView()
    {
        InitializeComponent();
        // The template ignores both of its arguments, so every item in Tipos gets the same kind of
        // control from CrearTextoEnum.
        Tipos.ItemTemplate = new FuncDataTemplate<object>((_, _) => CrearTextoEnum());
        // Index 2 makes this the third column, so the grid must already have at least two columns.
        RejillaOpciones.Columns.Insert(2, new DataGridTemplateColumn
        {
            Header = "Valor",
            Width = new DataGridLength(200),
            CellTemplate = new FuncDataTemplate<OptionItemViewModel>((_, _) => CrearEditorValor())
        });
    }

    /// <summary>Los paneles de origen y destino buscan sus convertidores en los recursos: se montan ya en el árbol.</summary>
    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        // With ??= the editors are built only on the first attachment; later re-attachments keep
        // the existing content.
        PanelOrigen.Content ??= BuildEndpointEditor();
        PanelDestino.Content ??= BuildEndpointEditor();
    }
}

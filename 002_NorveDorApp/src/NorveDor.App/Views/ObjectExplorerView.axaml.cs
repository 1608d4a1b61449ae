/*
 * Loads the view's markup, then gives its definition editor T-SQL highlighting.
 */
using Avalonia.Controls;
using NorveDor.App.Services;

namespace NorveDor.App.Views;

public partial class ObjectExplorerView : UserControl
{
    public ObjectExplorerView()
    {
        InitializeComponent();

        // Must follow InitializeComponent, which assigns EditorDefinicion.
        SyntaxHighlighting.AplicarTSql(EditorDefinicion);
    }
}

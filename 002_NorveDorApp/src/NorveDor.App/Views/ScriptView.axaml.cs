/*
 * Loads the view's markup, then applies T-SQL highlighting to its script editor.
 */
using Avalonia.Controls;
using NorveDor.App.Services;

namespace NorveDor.App.Views;

public partial class ScriptView : UserControl
{
	public ScriptView()
	{
		InitializeComponent();
		SyntaxHighlighting.AplicarTSql(EditorScript);
	}
}

using AvaloniaEdit;
using AvaloniaEdit.Highlighting;

namespace NorveDor.App.Services;

/// <summary>Resaltado de sintaxis de los editores de SQL.</summary>
public static class SyntaxHighlighting
{
    /// <summary>Pone en el editor el resaltado de T-SQL que trae AvaloniaEdit.</summary>
    public static void AplicarTSql(TextEditor editor) =>
        editor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL");
}

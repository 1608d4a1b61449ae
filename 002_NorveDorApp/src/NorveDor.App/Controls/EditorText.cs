using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Data;
using AvaloniaEdit;

namespace NorveDor.App.Controls;

/// <summary>
/// Enlaza en las dos direcciones el texto del editor de SQL con el <c>ViewModel</c>. Cuando cambia
/// el documento, el texto se empuja al <c>ViewModel</c>. Cuando cambia el <c>ViewModel</c> (abrir
/// reporte, duplicar, nueva consulta&#x2026;), se actualiza el editor.
///
/// <para>Es una propiedad adjunta propia con un nombre que no choca con <c>TextEditor.Text</c>.
/// Su modo de enlace por defecto es de dos vías. El editor empuja su texto al cambiar, sin
/// depender de que nadie lea el valor.</para>
///
/// <para>Vive en la interfaz y no en el <c>ViewModel</c>, porque la VM no debe saber de
/// <c>TextEditor</c>.</para>
/// </summary>
public static class EditorText
{
    public static readonly AttachedProperty<string?> TextoProperty =
        AvaloniaProperty.RegisterAttached<TextEditor, string?>("Texto", typeof(EditorText),
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Editores ya enganchados. Sirve para no colgarles el manejador dos veces si el enlace se
    /// re-evalúa. Las claves son débiles, así que la tabla no sostiene al editor.
    /// </summary>
    private static readonly ConditionalWeakTable<TextEditor, object> _tabla = [];

    private static readonly EditorSet _enganchados = new(_tabla);

    /// <summary>
    /// Registered once per process and fires for every TextEditor whose Texto changes.
    /// </summary>
    static EditorText() =>
        TextoProperty.Changed.AddClassHandler<TextEditor>(AlCambiar);

    public static string? GetTexto(TextEditor editor) => editor.GetValue(TextoProperty);
    public static void SetTexto(TextEditor editor, string? valor) => editor.SetValue(TextoProperty, valor);

    /// <summary>ViewModel → editor.</summary>
    private static void AlCambiar(TextEditor editor, AvaloniaPropertyChangedEventArgs cambio)
    {
        // Hooking happens on the first value change, so an editor whose property is never set
        // never pushes its text back.
        Enganchar(editor);

        var texto = cambio.NewValue as string ?? string.Empty;

        // This check breaks the loop: TextChanged calls SetTexto, which fires AlCambiar again, and
        // it returns here because the texts already match.
        if (editor.Document is not null && editor.Document.Text == texto) return;

        // Reasignar el texto entero tira el cursor al principio: se conserva dónde estaba.
        var cursor = editor.CaretOffset;

        // Si el editor todavía no tiene documento, se le crea uno.
        editor.Document ??= new AvaloniaEdit.Document.TextDocument();

        editor.Document.Text = texto;
        // The old caret is clamped to the new length, e.g. caret at 120 with new text of 80
        // characters lands at 80.
        editor.CaretOffset = Math.Min(cursor, texto.Length);
    }

    /// <summary>Editor → ViewModel.</summary>
    private static void Enganchar(TextEditor editor)
    {
        if (_enganchados.Contains(editor)) return;
        _enganchados.Add(editor);

        // The lambda captures the editor, so the handler lives exactly as long as the editor does.
        // Only the table keys are weak.
        editor.TextChanged += (_, _) => SetTexto(editor, editor.Document?.Text ?? string.Empty);
    }

    /// <summary>
    /// Editores ya enganchados, como conjunto. Las <b>claves son débiles</b>, así que el conjunto no
    /// sostiene al editor.
    /// </summary>
    private sealed class EditorSet(ConditionalWeakTable<TextEditor, object> tabla)
    {
        public bool Contains(TextEditor editor) => tabla.TryGetValue(editor, out _);
        /// <summary>
        /// AddOrUpdate instead of Add avoids an exception if the editor is somehow already present.
        /// </summary>
        public void Add(TextEditor editor) => tabla.AddOrUpdate(editor, new object());
    }
}

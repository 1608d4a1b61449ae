/*
 * Sets up the SQL editor in the project editor view. When the view first loads, it hooks
 * text-entry and key events, resolves version placeholders against the SQL catalog, attaches
 * cached syntax highlighting and prefetches suggestions. Typing a word character, '.' or Backspace
 * calls ShowAutoComplete, which binds the view model's suggestions as the prefix source and queues
 * a refresh; each new call cancels the previous token. F5 or the Run button calls OnExecuteQuery,
 * which runs the editor text through the view model's command and then toggles correction pausing.
 * Each handler returns early unless DataContext is a ProjectEditorViewModel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using NorveDor.App.Controls;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.Core.Sql;
using System.Xml;

namespace NorveDor.App.Views;

public partial class ProjectEditorView : UserControl
{
    /// <summary>
    /// Cancelled and replaced at the start of every execution.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Cancelled and replaced on every auto-complete request, so only the newest queued refresh
    /// sees an uncancelled token.
    /// </summary>
    private CancellationTokenSource? _autoCompleteCts;
    /// <summary>
    /// Static, so the .xshd asset is parsed once and reused by every instance of this view.
    /// </summary>
    private static IHighlightingDefinition? _cachedHighlighting;

    public ProjectEditorView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The handler unsubscribes itself first, so loading the view again cannot attach the editor
    /// handlers twice; versions and highlighting are set up before the prefetch is awaited.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        SqlEditor.TextArea.TextEntered += OnEditorTextEntered;
        SqlEditor.TextArea.TextEntering += OnEditorTextEntering;

        SqlEditor.TextArea.KeyUp += (s, args) =>
        {
            if (args.Key == Avalonia.Input.Key.F5)
            {
                // Here the sender is the TextArea, not a Button, so OnExecuteQuery leaves the Run
                // button's enabled state alone.
                OnExecuteQuery(s, new RoutedEventArgs());
            }
            else if (args.Key == Avalonia.Input.Key.Back)
            {
                // Always try on backspace
                ShowAutoComplete();
            }
        };

        ResolveSqlVersions();
        SetupHighlighting();
        await PrefetchDynamicSuggestionsAsync();
    }

    private void ResolveSqlVersions()
    {
        // A version whose Version is 0 is looked up in the catalog by Codigo; if the catalog has
        // no match, the existing object is kept.
        if (DataContext is not ViewModels.ProjectEditorViewModel vm) return;
        var catalogSvc = new SqlCatalogService();
        var catalog = catalogSvc.LoadCatalog();
        if (vm.VersionOrigen != null && vm.VersionOrigen.Version == 0)
        {
            vm.VersionOrigen = catalog!.PorCodigo(vm.VersionOrigen.Codigo) ?? vm.VersionOrigen;
        }
        if (vm.VersionDestino != null && vm.VersionDestino.Version == 0)
        {
            vm.VersionDestino = catalog!.PorCodigo(vm.VersionDestino.Codigo) ?? vm.VersionDestino;
        }
    }

    private void SetupHighlighting()
    {
        try
        {
            // If loading throws, the cache stays null and the next view that loads tries again.
            if (_cachedHighlighting == null)
            {
                var uri = new Uri("avares://NorveDor.App/Resources/SQL.xshd");
                using var stream = Avalonia.Platform.AssetLoader.Open(uri);
                using var reader = new XmlTextReader(stream);
                _cachedHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
            }

            if (SqlEditor.TextArea != null)
            {
                // ??= keeps any highlighting that is already assigned and only fills an empty
                // slot.
                SqlEditor.TextArea.TextView.LineTransformers.Add(new SchemaHighlightTransformer(_cachedHighlighting));
                ((AvaloniaEdit.TextEditor)SqlEditor).SyntaxHighlighting ??= _cachedHighlighting;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading syntax highlighting: {ex.Message}");
        }
    }

    private void ShowAutoComplete()
    {
        var vm = DataContext as ViewModels.ProjectEditorViewModel;
        if (vm == null) return;

        // Do not trigger auto-completion if selecting text or inside a comment
        if (SqlEditor.TextArea.Selection.Length > 0 || IsInsideComment(SqlEditor.TextArea)) return;

        // Cancels a refresh that is still queued from an earlier keystroke.
        _autoCompleteCts?.Cancel();
        _autoCompleteCts = new CancellationTokenSource();
        var token = _autoCompleteCts.Token;

        // True only when the first character falls between 'Z' and 'a' in character order; for
        // example "_cliente" gives true and "Cliente" gives false.
        var useCaseInsensitive = vm.TextoBusqueda?.Length > 0 && vm.TextoBusqueda[0] < 'a' && vm.TextoBusqueda[0] > 'Z';

        // Bind prefix to ReadOnlyObservableCollection
        SqlEditor.TextArea.PrefixProvider = new ReadOnlyObservableCollection<string>(vm.SqlSuggestions);
        HighlightManager.UseCaseInsensitiveMatching = useCaseInsensitive;

        // Trigger background database fetch to populate data (fire-and-forget)
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (token.IsCancellationRequested) return;
            try
            {
                await vm.AutoCompleteSuggestionsAsync();
            }
            catch { }
        });
    }

    private void OnEditorTextEntered(object? sender, TextInputEventArgs e)
    {
        // Only the first character counts, so a pasted "abc" is treated like typing 'a'.
        if (e.Text == null || e.Text.Length == 0) return;
        char c = e.Text[0];
        if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
        {
            ShowAutoComplete();
        }
    }

    private void OnEditorTextEntering(object? sender, TextInputEventArgs e)
    {
        // Runs only while the suggestion list is open. A separator such as a space or '(' narrows
        // the prefix to the word before the caret, or clears it when there is none.
        if (e.Text == null || e.Text.Length == 0 || !SqlEditor.TextArea.IsSuggestWindowOpen) return;
        char c = e.Text[0];
        if (!char.IsLetterOrDigit(c) && c != '_')
        {
            var word = GetCurrentWord();
            if (word.Length > 0)
            {
                SqlEditor.TextArea.PrefixProvider = new SingleElementReadOnlyCollection(word);
            }
            else
            {
                SqlEditor.TextArea.PrefixProvider = null;
            }
        }
    }

    private string GetCurrentWord()
    {
        try
        {
            // Looks only at the text from the start of the document up to the caret.
            var text = SqlEditor.TextArea.Document.GetText(0, SqlEditor.TextArea.Caret.Offset);
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int endIdx = text.Length - 1;
            if (!IsWordChar(text[endIdx])) return string.Empty;
            int startIdx = endIdx;
            // Walks back over word characters. For "SELECT t.col" with the caret at the end, the
            // walk stops at the space at index 6 and returns "t.col".
            while (startIdx >= 0 && IsWordChar(text[startIdx]))
            {
                startIdx--;
            }
            return text.Substring(startIdx + 1);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// The dot counts as a word character, so qualified names such as schema.table stay a single
    /// word.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';

    private static bool IsInsideComment(AvaloniaEdit.Editing.TextArea textArea)
    {
        try
        {
            var offset = textArea.Caret.Offset;
            var text = textArea.Document.GetText(0, offset);
            
            // Check if inside a line comment (-- ... \n)
            var lastLineComment = text.LastIndexOf("--", StringComparison.Ordinal);
            if (lastLineComment != -1)
            {
                var lastNewline = text.LastIndexOf('\n');
                // The caret is inside a line comment when the last "--" comes after the last
                // newline.
                if (lastNewline < lastLineComment) return true;
            }
            
            // Check if inside a block comment (/* ... */)
            var lastOpen = text.LastIndexOf("/*", StringComparison.Ordinal);
            if (lastOpen != -1)
            {
                var lastClose = text.LastIndexOf("*/", StringComparison.Ordinal);
                if (lastClose < lastOpen) return true;
            }
            return false;
        }
        catch { return false; }
    }

    private async Task PrefetchDynamicSuggestionsAsync()
    {
        var vm = DataContext as ViewModels.ProjectEditorViewModel;
        if (vm == null) return;
        // Prefetch errors are ignored; the next ShowAutoComplete tries the fetch again.
        try { await vm.AutoCompleteSuggestionsAsync(); } catch { }
    }

    private async void OnExecuteQuery(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProjectEditorViewModel vm) return;

        try
        {
            _runCts?.Cancel();
            _runCts = new CancellationTokenSource();

            // Switches from the General tab to Messages so the output of the run is visible.
            if (vm.SelectedTabSection == "General")
            {
                vm.SelectedTabSection = "Messages";
            }
            vm.IsExecuting = true;
            
            // Disable Run button visually and give feedback
            if (sender is Button b) 
            {
               b.IsEnabled = false;
            }

            int precedenteCount = vm.Messages.Count;
            var textoActual = SqlEditor.Text ?? "";

            // Unifying log message rendering inside ResultsViewModel
            vm.ExecuteSqlCommand.Execute(textoActual);
            // Waits for the command's own task, so the correction handling below runs only after
            // execution has finished.
            await vm.ExecuteSqlCommand.ExecutionTask!;

            // Toggles the pause and yields on each pass until the view model's AutoCorrectionLogs
            // is empty.
            while (vm.AutoCorrectionLogs.Any())
            {
                vm.Correccion.TogglePausa();
                await Task.Yield();
            }

            // The flag is reset and the pause toggled once more after the logs are drained; the
            // failure path below toggles it too.
            vm.Correccion.SetNoPausarEnError(false);
            vm.Correccion.TogglePausa();
        }
        catch (Exception ex)
        {
            // Los fallos de ejecución se muestran en Messages, sin cuadro de diálogo
            vm.AddRetryMessage($"Error General de Ejecución Dravonix (No recuperado en DB ni VM):\n{ex.Message}", MessageType.Error);
            vm.Correccion.TogglePausa();
        }
        finally
        {
            // Runs on both paths, so IsExecuting and the Run button are restored even after an
            // error.
            vm.IsExecuting = false;
            
            // Re-enable Run button explicitly
            if (sender is Button btn) 
            {
               btn.IsEnabled = true;
            }
            // Refreshes the command's CanExecute now that IsExecuting has changed.
            vm.EjecutarCancelarCommand.NotifyCanExecuteChanged();
        }
    }

    // Text cell that shows the bound enum value through the "EnumATexto" converter
    private TextBlock BuildEnumTextBlock()
    {
        var textBlock = new TextBlock();
        // A Binding with no Path binds to the cell's DataContext itself; if the resource is
        // missing or is not an IValueConverter, the cast gives null and the binding has no
        // converter.
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("EnumATexto") as IValueConverter
        });
        return textBlock;
    }

}

using Avalonia.Controls;
using Avalonia.Interactivity;
using NorveDor.App.ViewModels;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace NorveDor.App.Views;

public partial class ProjectEditorView : UserControl
{
    public ProjectEditorView()       { InitializeComponent(); }
}

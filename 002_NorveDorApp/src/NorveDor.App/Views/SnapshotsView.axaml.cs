using Avalonia.Controls;

namespace NorveDor.App.Views;

/// <summary>Explorador e importador de snapshots <c>.dacpac</c>.</summary>
public partial class SnapshotsView : UserControl
{
    public SnapshotsView()
    {
        // Loads the paired .axaml markup; named controls exist only after this.
        InitializeComponent();
    }
}

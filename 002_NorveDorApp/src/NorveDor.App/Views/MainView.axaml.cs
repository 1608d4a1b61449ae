using Avalonia.Controls;

namespace NorveDor.App.Views;

/// <summary>Vista principal del IDE.</summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// Loads the paired markup; named controls exist only after this call.
    /// </summary>
    public MainView() => InitializeComponent();
}

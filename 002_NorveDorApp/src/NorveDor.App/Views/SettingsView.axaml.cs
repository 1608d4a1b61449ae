/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the XAML layout; named controls exist only after this runs.
        InitializeComponent();
    }
}

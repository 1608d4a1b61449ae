/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NorveDor.App.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}

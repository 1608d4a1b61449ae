/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace NorveDor.App.Views;

public partial class MultiTenantView : UserControl
{
    /// <summary>
    /// Loads that markup; without this call the control has no content.
    /// </summary>
    public MultiTenantView() => InitializeComponent();
}

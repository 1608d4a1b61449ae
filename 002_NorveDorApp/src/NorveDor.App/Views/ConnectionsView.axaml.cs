/*
 * Avalonia user control code-behind whose constructor only builds its XAML-defined content.
 */
using Avalonia.Controls;

namespace NorveDor.App.Views;

/// <summary>Vista “Conexiones SQL”.</summary>
public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        InitializeComponent();
    }
}

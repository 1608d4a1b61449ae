/*
 * Avalonia user control whose constructor just loads its declared markup layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

public partial class SchemaCompareView : UserControl
{
    public SchemaCompareView()
    {
        InitializeComponent();
    }
}

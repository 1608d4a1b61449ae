using Avalonia.Controls;

namespace NorveDor.App.Desktop;

/// <summary>La ventana principal del escritorio: aloja <see cref="Views.MainView"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}

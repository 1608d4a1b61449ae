using Avalonia.Controls;

namespace NorveDor.App.Views;

/// <summary>
/// Gestor de proyectos guardados. La vista es pasiva (ni eventos ni clicks ni estado);
/// todo lo resuelve su ViewModel.
/// </summary>
public partial class ProjectManagerView : UserControl
{
    public ProjectManagerView()
    {
        // Loads the AXAML markup; named controls exist only after this call.
        InitializeComponent();
    }
}

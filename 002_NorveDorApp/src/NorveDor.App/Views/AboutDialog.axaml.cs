/*
 * Builds an About dialog for a host that works through IDialogContent. The constructor fills the
 * version and platform labels from the running assembly and operating system. The close button
 * raises Cerrado with a null result, and the title and preferred size are fixed values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NorveDor.App.Services;

namespace NorveDor.App.Views;

/// <summary>Cuadro Acerca de con los datos del autor y letrero versionado.</summary>
public partial class AboutDialog : UserControl, IDialogContent
{
    public AboutDialog()
    {
        // Runs first so the named labels are loaded before their text is set.
        InitializeComponent();
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        EtiquetaVersion.Text = $"Versión {version} · .NET {Environment.Version.ToString(3)}";
        EtiquetaPlataforma.Text = DescribirPlataforma();
        BotonCerrar.Click += (_, _) => Cerrado?.Invoke(this, null);
    }

    public string TituloDialogo => "Acerca de DravonixSQL Studio";

    public double AnchoPreferido => 640;

    public double AltoPreferido => 560;

    public event EventHandler<object?>? Cerrado;

    /// <summary>Nota de plataforma visible en el cuadro.</summary>
    private static string DescribirPlataforma()
    {
        // The first matching check names the platform; otherwise "desconocida".
        string nombre = OperatingSystem.IsAndroid() ? "Android"
            : OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsLinux() ? "Linux"
            : OperatingSystem.IsMacOS() ? "macOS" : "desconocida";
        var mensaje = $"Ejecutándose en {nombre} ({Environment.OSVersion.VersionString}).";

        if (OperatingSystem.IsAndroid())
        {
            mensaje += "\n\nLa comparación de esquemas, los snapshots .dacpac y la comparación multi-tenant "
                + "necesitan DacFx, que solo existe para escritorio. En Android quedan disponibles las conexiones, "
                + "el explorador de objetos, el editor de consultas y la comparación de datos.";
        }
        // Checked separately from Android, so on Android both notes are appended.
        if (!OperatingSystem.IsWindows())
        {
            mensaje += "\n\nDPAPI solo existe en Windows: fuera de Windows las contraseñas no se guardan en disco y se piden en cada sesión.";
        }
        return mensaje;
    }
}

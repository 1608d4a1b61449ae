using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace NorveDor.App.Services;

/// <summary>
/// Muestra un diálogo como una ventana independiente, centrada y modal sobre la
/// principal (en lugar de superponerse dentro de ella). Así el diálogo se dimensiona
/// por sí mismo, sin quedar acotado al área de contenido y evitar el scroll interno.
/// </summary>
public sealed class WindowDialogHost : IDialogHost
{
    /// <summary>La ventana principal, dueña de las ventanas de diálogo.</summary>
    public TopLevel Raiz => VentanaPrincipal;

    /// <summary>
    /// Resolved on each access. It is null outside a classic desktop lifetime or before MainWindow
    /// is set, and then MostrarAsync returns default.
    /// </summary>
    private static Window VentanaPrincipal =>
        (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
        ?.MainWindow;

    /// <summary>
    /// Abre la ventana del diálogo, lo cierra con el resultado que llegue por su
    /// evento <see cref="IDialogContent.Cerrado"/> o al cerrarse manualmente, y
    /// devuelve ese resultado. Devuelve el valor por defecto si no se puede abrir.
    /// </summary>
    public async Task<TResultado> MostrarAsync<TResultado>(Control contenido)
    {
        var padre = VentanaPrincipal;
        if (padre is null || contenido is not IDialogContent informacion)
        {
            return default;
        }

        var ventana = new Window
        {
            Title = informacion.TituloDialogo,
            Content = contenido,
            Width = informacion.AnchoPreferido,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        if (double.IsNaN(informacion.AltoPreferido))
        {
            // Sin alto fijo: la ventana ajusta su altura al contenido (sin crecer de más).
            ventana.SizeToContent = SizeToContent.Height;
            ventana.CanResize = false;
            ventana.MaxHeight = 640;
        }
        else
        {
            ventana.Height = informacion.AltoPreferido;
        }

        // Close(resultado) ends ShowDialog with that value. Closing from the title bar yields
        // null, which becomes default.
        void AlCerrar(object _, object resultado) => ventana.Close(resultado);
        // Runs however the window closes, so a reused content no longer tries to close a window
        // that is gone.
        void AlCerrarVentana(object _, System.EventArgs __) => informacion.Cerrado -= AlCerrar;

        informacion.Cerrado += AlCerrar;
        ventana.Closed += AlCerrarVentana;

        // Resumes on the UI thread.
        var resultadoObtenido = await ventana.ShowDialog<object>(padre).ConfigureAwait(true);
        return resultadoObtenido is TResultado tipado ? tipado : default;
    }
}

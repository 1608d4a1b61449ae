using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using NorveDor.App.ViewModels;
using Serilog;

namespace NorveDor.App;

/// <summary>
/// Localiza la vista que corresponde a un vistamodelo por convención de nombres.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? parametro)
    {
        if (parametro is null) return new TextBlock { Text = "(sin contenido)" };

        // Every occurrence is replaced. For example, NorveDor.App.ViewModels.MainWindowViewModel
        // becomes NorveDor.App.Views.MainWindowView.
        var nombreVista = parametro.GetType().FullName!
            .Replace("ViewModels", "Views", StringComparison.Ordinal)
            .Replace("ViewModel", "View", StringComparison.Ordinal);

        // A name without an assembly only resolves in this assembly or the core library, so views
        // must live here.
        var tipo = Type.GetType(nombreVista);
        if (tipo is null) return Aviso($"No se encontró la vista «{nombreVista}».");

        try
        {
            // Needs a public parameterless constructor. Exceptions thrown inside the constructor
            // arrive wrapped, hence InnerException below.
            return (Control)Activator.CreateInstance(tipo)!;
        }
        catch (Exception ex)
        {
            // Una vista que lanza en su constructor dejaría la pestaña en blanco: se registra
            // el error y se muestra su causa en su lugar.
            var causa = ex.InnerException ?? ex;
            Log.Error(ex, "No se pudo construir la vista {Vista}", nombreVista);
            return Aviso($"No se pudo construir «{tipo.Name}».\n\n{causa.GetType().Name}: {causa.Message}");
        }
    }

    private static Control Aviso(string mensaje) => new TextBlock
    {
        Text = mensaje,
        Margin = new Avalonia.Thickness(24),
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.OrangeRed,
    };

    public bool Match(object? datos) => datos is ViewModelBase;
}

using Avalonia;
using NorveDor.Core.Utils;
using Serilog;

namespace NorveDor.App.Desktop;

/// <summary>
/// Cabecera de escritorio: configura el registro, asigna la plataforma y la ventana principal, y
/// arranca Avalonia con el ciclo de vida clásico de escritorio.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var rutas = new AppPaths();
        rutas.EnsureCreated();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(rutas.CarpetaLogs, "app-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        try
        {
            Log.Information("Arranca DravonixSQL Studio (escritorio)");
            App.Plataforma = new PlataformaEscritorio();
            App.FabricaVentanaPrincipal = modelo => new MainWindow { DataContext = modelo };
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "La aplicación terminó por un error no controlado");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>La configuración de Avalonia (la usa también el diseñador).</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}

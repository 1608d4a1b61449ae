using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.App.Views;

namespace NorveDor.App;

/// <summary>
/// Punto de arranque de NorveDor.
/// </summary>
public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        AplicarFuenteDeIconos();

        // With no lifetime there is no window or view to attach, so nothing is built and Servicios
        // keeps its null! placeholder.
        if (ApplicationLifetime is null)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // The host must assign Plataforma before Avalonia starts; otherwise start-up stops here
        // with an exception.
        Servicios = ServiciosApp.Construir(
            Plataforma ?? throw new InvalidOperationException(
                "La cabecera no asignó App.Plataforma antes de iniciar Avalonia."));

        var configuracion = Servicios.GetRequiredService<SettingsService>();
        // Blocks until the settings are loaded, because the theme below and the view model read
        // them.
        configuracion.LoadAsync().GetAwaiter().GetResult();

        // El tema se aplica en el arranque para que la ventana (y las ventanas
        // secundarias que lo heredan) nazcan ya con el color elegido.
        AplicarTema(configuracion.Actual.Tema);

        // One view model instance serves either the desktop window or the single view.
        var vistaModelo = Servicios.GetRequiredService<MainWindowViewModel>();

        // Any other lifetime gets neither window nor view, but InicializarAsync still runs.
        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime escritorio:
                escritorio.MainWindow = CrearVentanaPrincipal(vistaModelo);

                // La aplicación termina cuando se cierra la ventana principal.
                escritorio.ShutdownMode = ShutdownMode.OnMainWindowClose;
                break;

            case ISingleViewApplicationLifetime vista:
                vista.MainView = new MainView { DataContext = vistaModelo };
                break;
        }

        // Arranca después de fijar la ventana principal.
        vistaModelo.InicializarAsync();

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Only valid after OnFrameworkInitializationCompleted has run with a lifetime.
    /// </summary>
    public static IServiceProvider Servicios { get; private set; } = null!;
    public static IPlatformModule? Plataforma { get; set; }

    /// <summary>
    /// La cabecera de escritorio asigna la fábrica de la ventana principal.
    /// </summary>
    public static Func<MainWindowViewModel, Window>? FabricaVentanaPrincipal { get; set; }

    /// <summary>
    /// Asigna a los TextBlock con las clases `icono` e `iconoPequeno` el tipo de letra del
    /// sistema que dibuja los iconos en color.
    /// </summary>
    private void AplicarFuenteDeIconos()
    {
        // On other systems no style is added and those classes keep the inherited font.
        string? familia = OperatingSystem.IsWindows() ? "Segoe UI Emoji"
            : OperatingSystem.IsMacOS() ? "Apple Color Emoji"
            : null;
        if (familia is null) return;

        var fuente = new FontFamily(familia);
        foreach (var clase in new[] { "icono", "iconoPequeno" })
        {
            var estilo = new Style(x => x.OfType<Avalonia.Controls.TextBlock>().Class(clase));
            estilo.Setters.Add(new Setter(Avalonia.Controls.TextBlock.FontFamilyProperty, fuente));
            Styles.Add(estilo);
        }
    }

    /// <summary>
    /// Cambia el color de la aplicación en caliente. Sustituye el tema Fluent por uno con la
    /// paleta del tema elegido y fija la variante de Avalonia que le corresponde.
    /// </summary>
    public static void AplicarTema(string tema)
    {
        // Before an application exists this does nothing, and the theme is not stored for later.
        if (Current is not null) Temas.Aplicar(Current, tema);
    }

    private static Window CrearVentanaPrincipal(MainWindowViewModel modelo)
    {
        // Only the desktop lifetime needs the factory; the single-view path builds MainView
        // directly.
        var fabrica = FabricaVentanaPrincipal
            ?? throw new InvalidOperationException(
                "La cabecera de escritorio no asignó App.FabricaVentanaPrincipal.");
        return fabrica(modelo);
    }
}

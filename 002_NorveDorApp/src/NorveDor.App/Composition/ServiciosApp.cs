using Microsoft.Extensions.DependencyInjection;
using Dravonix.Licencias.Cliente;
using NorveDor.App.Licensing;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;
using NorveDor.Data.Execution;
using NorveDor.Data.Licensing;
using NorveDor.Data.Metadata;
using NorveDor.Data.Projects;
using NorveDor.Data.Security;
using NorveDor.DataCompare;
using NorveDor.Reports;
using Serilog;

namespace NorveDor.App.Composition;

/// <summary>
/// El cableado del motor. Es el único sitio que conoce las implementaciones concretas: todo lo demás
/// recibe sus abstracciones por inyección.
///
/// <para>Todo lo que es igual en todas las plataformas se registra aquí. Lo específico de cada
/// plataforma llega por <see cref="IPlatformModule"/>.</para>
/// </summary>
public static class ServiciosApp
{
    /// <param name="plataforma">
    /// Facilita los servicios propios de la plataforma. Lo que varía entre plataformas llega por aquí,
    /// y todo lo demás del método es igual en todas.
    /// </param>
    public static ServiceProvider Construir(IPlatformModule plataforma)
    {
        var servicios = new ServiceCollection();

        var paths = new AppPaths();
        // Folders are created before any registration, so services resolved later can rely on them
        // existing.
        paths.EnsureCreated();
        // La misma instancia se registra como tipo concreto y como IAppPaths.
        servicios.AddSingleton(paths);
        servicios.AddSingleton<IAppPaths>(paths);

        // Lo que esta plataforma sabe hacer dentro de la interfaz.
        servicios.AddSingleton(plataforma.Capacidades);

        servicios.AddSingleton<SettingsService>();

        // Diálogos: la VM pregunta qué archivo o carpeta quiere y este servicio abre el selector.
        servicios.AddSingleton<IDialogService, DialogService>();

        // El logger global de Serilog expuesto como ILogger para los servicios.
        servicios.AddSingleton<ILogger>(Log.Logger);

        // Infraestructura
        servicios.AddSingleton<IPasswordProtector, DpapiPasswordProtector>();
        // All infrastructure services are process-wide singletons, so none of them may keep
        // per-operation state.
        servicios.AddSingleton<IConnectionStringBuilder, SqlConnectionStringBuilderService>();
        servicios.AddSingleton<IConnectionRepository, JsonConnectionRepository>();
        servicios.AddSingleton<IMetadataReader, SqlMetadataReader>();
        servicios.AddSingleton<IScriptExecutor, SqlScriptExecutor>();
        servicios.AddSingleton<IProjectStore, JsonProjectStore>();
        servicios.AddSingleton<ITableMatcher, TableMatcher>();
        servicios.AddSingleton<IDataComparer, SqlDataComparer>();
        servicios.AddSingleton<IDataScriptGenerator, DataScriptGenerator>();

        // Generación de reportes HTML.
        servicios.AddSingleton<IReportGenerator, HtmlReportGenerator>();

        // Licensing is registered before the platform module, so a module registering the same
        // service types replaces these for single resolution.
        RegistrarLicencia(servicios);

        // Lo que cambia entre plataformas. Va <b>después</b> de lo de arriba y <b>antes</b> de la VM.
        plataforma.Registrar(servicios);

        // ViewModels
        servicios.AddSingleton<MainWindowViewModel>();

        // The provider disposes the singletons it constructs. Instances handed in ready-made, such
        // as paths and Log.Logger, are not disposed by it.
        return servicios.BuildServiceProvider();
    }

    /// <summary>
    /// Licenciamiento: huella del equipo, almacén de secretos, opciones, almacén de la licencia,
    /// cliente HTTP y gestor, todos como singletons.
    /// </summary>
    private static void RegistrarLicencia(IServiceCollection servicios)
    {
        // Registered for every platform; a platform module can replace it because it registers
        // afterwards.
        servicios.AddSingleton<IMachineFingerprint, HuellaEquipoEscritorio>();

        // El envoltorio de la clave: una sola instancia para todo el proceso.
        servicios.AddSingleton<ILicenseSecretStore, AlmacenSecretosLicencia>();

        // Factory registrations run on first resolution, so IAppPaths is registered by then
        // whatever the order here.
        servicios.AddSingleton(proveedor =>
            LicenciaDravonixSql.Opciones(proveedor.GetRequiredService<IAppPaths>()));

        servicios.AddSingleton(proveedor =>
            new LicenseStore(
                LicenciaDravonixSql.RutaLicencia(proveedor.GetRequiredService<IAppPaths>()),
                proveedor.GetRequiredService<ILicenseSecretStore>()));

        // One HttpClient for the lifetime of the LicenseClient singleton. Timeout is set before
        // any request, when HttpClient still allows changing it.
        servicios.AddSingleton(proveedor =>
        {
            var opciones = proveedor.GetRequiredService<LicenseOptions>();

            // El User-Agent identifica el software que consulta la API.
            var http = new HttpClient { Timeout = opciones.Timeout };
            // ParseAdd throws FormatException if the composed value is not a valid product token.
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"NorveDor/{LicenciaDravonixSql.Version}");
            return new LicenseClient(opciones, http);
        });

        servicios.AddSingleton(proveedor =>
            new LicenseManager(
                proveedor.GetRequiredService<LicenseOptions>(),
                proveedor.GetRequiredService<LicenseStore>(),
                proveedor.GetRequiredService<LicenseClient>(),
                proveedor.GetRequiredService<IMachineFingerprint>()));
    }
}

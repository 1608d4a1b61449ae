/*
 * Drives the desktop app's main view model through a service provider that the app itself builds
 * with the desktop platform module, then checks the open tabs, the license state, the menu
 * commands and the saved preferences. Most tests resolve MainWindowViewModel, call
 * InicializarAsync, run commands, and inspect Documentos and DocumentoActivo. Persistence is
 * checked by reading the preferences back from disk, either with a separate SettingsService or
 * with a second provider.
 */
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App;
using NorveDor.App.Composition;
using NorveDor.App.Desktop;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// La aplicación de escritorio detrás de la licencia: la VM principal y sus pantallas desde el
/// proveedor de servicios que construye la propia aplicación con el módulo de escritorio.
/// </summary>
public sealed class AppTests
{
    /// <summary>
    /// Each test builds and disposes its own provider, so the view models and services resolved in
    /// one test are not shared with another.
    /// </summary>
    private static ServiceProvider Servicios() => ServiciosApp.Construir(new PlataformaEscritorio());

    [Fact]
    public async Task Sin_licencia_la_unica_pestana_es_Licencia_y_no_se_cierra()
    {
        using var servicios = Servicios();
        var principal = servicios.GetRequiredService<MainWindowViewModel>();

        // With no license file, initialization is expected to open the license screen as the only
        // tab and to make it the active tab.
        await principal.InicializarAsync();

        var licencia = Assert.IsType<LicenseViewModel>(Assert.Single(principal.Documentos));
        Assert.Same(licencia, principal.DocumentoActivo);
        Assert.False(principal.LicenciaActiva);
        Assert.True(principal.MostrarAvisoLicencia);
        Assert.False(licencia.SePuedeCerrar);

        // Both the single-close command and close-all are run against the license tab. The
        // assertion that follows expects the tab to survive both, because the tab reports
        // SePuedeCerrar false.
        await principal.CerrarDocumentoCommand.ExecuteAsync(licencia);
        await principal.CerrarTodosCommand.ExecuteAsync(null);
        Assert.Same(licencia, Assert.Single(principal.Documentos));
    }

    [Fact]
    public async Task Pedir_la_prueba_muestra_el_rechazo_del_servidor()
    {
        using var servicios = Servicios();
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        await principal.InicializarAsync();
        var licencia = Assert.IsType<LicenseViewModel>(principal.DocumentoActivo);

        // AbrirPruebaCommand puts the license screen into trial-request mode. SePuedePedirPrueba
        // is expected to be true only after the email, name and company have all been filled in.
        licencia.AbrirPruebaCommand.Execute(null);
        licencia.Correo = "ana@empresa.example";
        licencia.Nombre = "Ana Pérez";
        licencia.Empresa = "Empresa SA";
        Assert.True(licencia.SePuedePedirPrueba);
        // The request is expected to fail. Afterwards the screen stays in trial mode and stays
        // locked, and the main view model still reports no active license.
        await licencia.PedirPruebaCommand.ExecuteAsync(null);

        Assert.Contains("no se pudo pedir la licencia de prueba", licencia.MensajeError);
        Assert.True(licencia.PidiendoPrueba);
        Assert.True(licencia.EstaBloqueada);
        Assert.False(principal.LicenciaActiva);
    }

    [Fact]
    public async Task Los_menus_abren_una_pestana_por_pantalla_y_una_nueva_por_consulta()
    {
        using var servicios = Servicios();
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        await principal.InicializarAsync();

        // Opening preferences, switching to the license tab and opening preferences again must
        // reactivate the same instance, so screens get one tab each.
        principal.AbrirPreferenciasCommand.Execute(null);
        var preferencias = principal.DocumentoActivo;
        principal.VerLicenciaCommand.Execute(null);
        principal.AbrirPreferenciasCommand.Execute(null);
        Assert.Same(preferencias, principal.DocumentoActivo);

        // Each new query opens its own tab. The count of 4 is the license tab, one preferences tab
        // and two query tabs.
        principal.NuevaConsultaCommand.Execute(null);
        principal.NuevaConsultaCommand.Execute(null);
        Assert.Equal(2, principal.Documentos.OfType<QueryEditorViewModel>().Count());
        Assert.Equal(4, principal.Documentos.Count);

        // Al cerrar la pestaña activa queda activa la vecina.
        var ultima = principal.Documentos[^1];
        // The last tab is also the active one. After it is closed, the new last tab must become
        // active.
        await principal.CerrarDocumentoCommand.ExecuteAsync(ultima);
        Assert.Same(principal.Documentos[^1], principal.DocumentoActivo);
    }

    [Fact]
    public async Task El_tema_del_menu_Ver_se_guarda_en_las_preferencias()
    {
        using var servicios = Servicios();
        var principal = servicios.GetRequiredService<MainWindowViewModel>();

        // No InicializarAsync is needed here. The theme command is expected both to set the theme
        // flags and to write the preferences.
        await principal.CambiarTemaCommand.ExecuteAsync(Temas.Sepia);

        Assert.True(principal.EsTemaSepia);
        Assert.False(principal.EsTemaOscuro);
        // A fresh SettingsService over the provider's AppPaths reads the file back, which shows
        // the theme reached disk rather than only the in-memory settings.
        var leidas = new SettingsService(servicios.GetRequiredService<NorveDor.Core.Utils.AppPaths>());
        await leidas.LoadAsync();
        Assert.Equal(Temas.Sepia, leidas.Actual.Tema);
    }

    [Fact]
    public async Task Las_preferencias_se_guardan_y_se_vuelven_a_leer()
    {
        using (var servicios = Servicios())
        {
            var principal = servicios.GetRequiredService<MainWindowViewModel>();
            principal.AbrirPreferenciasCommand.Execute(null);
            var preferencias = Assert.IsType<SettingsViewModel>(principal.DocumentoActivo);
            preferencias.Tema = Temas.AltoContraste;
            preferencias.TamanoFuenteEditor = 16;
            preferencias.ModoSoloScript = true;
            preferencias.OfrecerRespaldoAntesDeAplicar = false;
            preferencias.MaximoFilasConsulta = 2500;

            // Saving is expected to report success and to apply the new theme to the main window
            // straight away.
            await preferencias.GuardarCommand.ExecuteAsync(null);

            Assert.Equal("Preferencias guardadas.", preferencias.MensajeExito);
            Assert.True(principal.EsTemaAltoContraste);
        }

        // The first provider has already been disposed. This second one loads the preferences
        // before the screen is opened, and every value set above must come back.
        using var otra = Servicios();
        await otra.GetRequiredService<SettingsService>().LoadAsync();
        var recargada = otra.GetRequiredService<MainWindowViewModel>();
        recargada.AbrirPreferenciasCommand.Execute(null);
        var leidas = Assert.IsType<SettingsViewModel>(recargada.DocumentoActivo);
        Assert.Equal(Temas.AltoContraste, leidas.Tema);
        Assert.Equal(16, leidas.TamanoFuenteEditor);
        Assert.True(leidas.ModoSoloScript);
        Assert.False(leidas.OfrecerRespaldoAntesDeAplicar);
        Assert.Equal(2500, leidas.MaximoFilasConsulta);
    }
}

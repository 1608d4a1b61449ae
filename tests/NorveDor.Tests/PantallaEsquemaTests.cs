/*
 * Tests schema comparison and the script screen with view models taken from the application's
 * provider and Dialogos, a fake that records messages and shown dialogs and returns a chosen save
 * path. CompararAsync builds a project from the two dacpacs of LibreriasTests.DosDacpacs and runs
 * the comparison, which the first two tests inspect for rows, filtering, the HTML report,
 * exclusions and the refusal to script against a dacpac. The [AvaloniaFact] test needs the
 * headless App configured by BuildAvaloniaApp to check a script's risk analysis and that applying
 * it stops at the confirmation dialog or, in script-only mode, before it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Desktop;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.Core.Comparison;
using NorveDor.Core.Projects;
using NorveDor.Core.Security;
using Xunit;

// La confirmación antes de aplicar es una vista: las pruebas [AvaloniaFact] corren con la App sin ventana.
[assembly: AvaloniaTestApplication(typeof(NorveDor.Tests.PantallaEsquemaTests))]

namespace NorveDor.Tests;

/// <summary>
/// Comparación de esquemas (A4) y script (A6) detrás de la licencia: las VMs salen del proveedor
/// de la aplicación con el módulo de escritorio, como las crean el editor y la ventana principal.
/// </summary>
public sealed class PantallaEsquemaTests
{
    /// <summary>
    /// Avalonia.Headless looks for this static method on the type named in the assembly attribute;
    /// it runs the real App on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<NorveDor.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Responde los diálogos en lugar de la persona: guarda donde se le dice y no confirma nada.</summary>
    private sealed class Dialogos : IDialogService
    {
        /// <summary>
        /// Returned by SaveFileAsync as the chosen path.
        /// </summary>
        public string? RutaGuardar { get; set; }
        /// <summary>
        /// Only the titles of messages and errors are kept.
        /// </summary>
        public List<string> Mensajes { get; } = [];
        public List<Control> Mostrados { get; } = [];

        public Task ShowMessageAsync(string titulo, string mensaje) { Mensajes.Add(titulo); return Task.CompletedTask; }
        public Task ShowErrorAsync(string titulo, string mensaje) { Mensajes.Add(titulo); return Task.CompletedTask; }
        /// <summary>
        /// Every confirmation is declined.
        /// </summary>
        public Task<bool> ConfirmAsync(string titulo, string mensaje, string textoAceptar) => Task.FromResult(false);
        public Task<string?> OpenFileAsync(string titulo, params FilePickerFileType[] filtros) => Task.FromResult<string?>(null);
        public Task<string?> SaveFileAsync(string titulo, string nombreSugerido, params FilePickerFileType[] filtros) =>
            Task.FromResult(RutaGuardar);
        public Task<bool> CopyTextAsync(string texto) => Task.FromResult(false);
        /// <summary>
        /// Records the content and returns default(T), so a caller awaiting a bool reads false and
        /// nothing is accepted.
        /// </summary>
        public Task<T> ShowDialogAsync<T>(Control contenido) { Mostrados.Add(contenido); return Task.FromResult(default(T)!); }
    }

    private static async Task<(SchemaCompareViewModel Vm, ComparisonProject Proyecto, MainWindowViewModel Principal)> CompararAsync(
        IServiceProvider servicios)
    {
        var (a, b) = LibreriasTests.DosDacpacs();
        var proyecto = new ComparisonProject { Origen = SchemaSource.FromDacpac(a), Destino = SchemaSource.FromDacpac(b) };
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        var vm = ActivatorUtilities.CreateInstance<SchemaCompareViewModel>(servicios, principal);
        vm.Configurar(proyecto, "origen.dacpac", "destino.dacpac");
        await vm.CompararAsync();
        return (vm, proyecto, principal);
    }

    private static DifferenceRowViewModel Renglon(SchemaCompareViewModel vm, string nombre) =>
        vm.Renglones.Single(r => !r.EsGrupo && r.Diferencia!.NombreCompleto == nombre);

    [Fact]
    public async Task Compara_dos_dacpac_llena_los_renglones_filtra_y_escribe_el_reporte()
    {
        var dialogos = new Dialogos();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var (vm, _, _) = await CompararAsync(servicios);

        // The error message is the text xUnit shows if the comparison produced no result.
        Assert.True(vm.HayResultado, vm.MensajeError);
        var grupo = Assert.Single(vm.Renglones, r => r.EsGrupo);
        // One group holding three tables, all selected by default.
        Assert.Equal("3 Tablas (3 sel.)", grupo.TextoGrupo);
        Assert.Equal(DifferenceState.Diferente, Renglon(vm, "dbo.Clientes").Estado);
        Assert.Equal(DifferenceState.SoloEnOrigen, Renglon(vm, "dbo.Pedidos").Estado);
        Assert.Equal(RiskLevel.Destructivo, Renglon(vm, "dbo.Obsoleta").Riesgo);

        // El renglón elegido lleva su definición de cada lado al diff de SQL.
        vm.RenglonSeleccionado = Renglon(vm, "dbo.Clientes");
        Assert.Contains("NVARCHAR (100)", vm.ScriptOrigen);
        Assert.Contains("NVARCHAR (50)", vm.ScriptDestino);

        // With target-only rows hidden and a lowercase filter, Clientes is the only row left.
        vm.MostrarSoloEnDestino = false;
        vm.Filtro = "clien";
        Assert.Equal(["dbo.Clientes"], vm.Renglones.Where(r => !r.EsGrupo).Select(r => r.Diferencia!.NombreCompleto));

        dialogos.RutaGuardar = Path.Combine(Dacpacs.Temporal(), "reporte.html");
        await vm.ExportarReporteCommand.ExecuteAsync(null);
        Assert.Equal("Reporte guardado en " + dialogos.RutaGuardar, vm.MensajeExito);
        // The report lists Obsoleta even though the filter hides it on screen, so the export does
        // not follow the visible rows.
        Assert.Contains("Obsoleta", await File.ReadAllTextAsync(dialogos.RutaGuardar));
    }

    [Fact]
    public async Task Excluir_un_renglon_queda_en_el_proyecto_y_el_script_contra_un_dacpac_se_rechaza()
    {
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(new Dialogos()));
        var (vm, proyecto, principal) = await CompararAsync(servicios);
        var pedidos = Renglon(vm, "dbo.Pedidos");

        // Unchecking one of the three selected rows drops the count to 2.
        pedidos.Incluido = false;
        Assert.Equal(2, vm.Seleccionados);

        await vm.GenerarScriptCommand.ExecuteAsync(null);
        // The target end is a dacpac, so generation stops with an error and no script screen
        // opens, while the exclusion has already been written to the project as the difference
        // key.
        Assert.Contains("destino es una base de datos", vm.MensajeError);
        Assert.DoesNotContain(principal.Documentos, d => d is ScriptViewModel);
        Assert.Equal([pedidos.Diferencia!.Clave], proyecto.ObjetosExcluidos);

        // Al volver a comparar, lo que el proyecto excluyó sigue desmarcado.
        await vm.CompararAsync();
        Assert.False(Renglon(vm, "dbo.Pedidos").Incluido);
        Assert.True(Renglon(vm, "dbo.Clientes").Incluido);
    }

    [AvaloniaFact]
    public async Task El_script_que_borra_una_tabla_es_destructivo_y_no_se_aplica_sin_confirmar()
    {
        var dialogos = new Dialogos();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var principal = servicios.GetRequiredService<MainWindowViewModel>();

        principal.AbrirScript("CREATE TABLE dbo.Nueva (Id INT);\nGO\nDROP TABLE dbo.Obsoleta;\n",
            "origen.dacpac", "Ventas", Dacpacs.ServidorInalcanzable, "Ventas");

        var script = Assert.IsType<ScriptViewModel>(principal.DocumentoActivo);
        Assert.Equal(RiskLevel.Destructivo, script.NivelRiesgo);
        Assert.Equal(3, Assert.Single(script.Riesgos).NumeroLinea);
        Assert.Equal(2, script.TotalLotes);
        Assert.True(script.SePuedeAplicar);

        await script.AplicarCommand.ExecuteAsync(null);
        // The confirmation view is shown through the dialog service with a ConfirmApplyViewModel
        // as its data context.
        var confirmacion = Assert.IsType<ConfirmApplyViewModel>(Assert.Single(dialogos.Mostrados).DataContext);
        Assert.True(confirmacion.HayDestructivos);
        Assert.Equal("tcp:127.0.0.1,1", confirmacion.Servidor);
        // The fake dialog returns no acceptance, so nothing runs: no output and no error.
        Assert.Empty(script.Salida);
        Assert.True(string.IsNullOrEmpty(script.MensajeError));

        // En modo «solo script» ni siquiera se pide la confirmación.
        servicios.GetRequiredService<SettingsService>().Actual.ModoSoloScript = true;
        // Changing the setting is enough for SePuedeAplicar to read false, with no refresh call.
        Assert.False(script.SePuedeAplicar);
        await script.AplicarCommand.ExecuteAsync(null);
        Assert.Equal(["Modo solo script"], dialogos.Mensajes);
        // The count stays at the one confirmation shown earlier.
        Assert.Single(dialogos.Mostrados);
    }
}

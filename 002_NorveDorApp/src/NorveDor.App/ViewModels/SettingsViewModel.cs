/*
 * Backs the preferences tab. The constructor copies the current settings from the settings service
 * into observable fields that the view edits. The save command writes those values onto a clone of
 * the current settings, persists it through the service, applies the theme and notifies the main
 * window. Two other commands open the data and log folders through the shell, logging a warning
 * instead of throwing on failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.Core.Utils;
using Serilog;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Ventana de preferencias: tema, fuente del editor, limite de filas y un resumen
/// de donde se guarda lo local de la aplicacion.
/// </summary>
public sealed partial class SettingsViewModel : DocumentViewModel
{
    private readonly SettingsService _preferencias;
    private readonly AppPaths _rutas;
    private readonly MainWindowViewModel _principal;

    [ObservableProperty]
    private string _tema;

    [ObservableProperty]
    private bool _refrescarDespuesDeAplicar;

    [ObservableProperty]
    private bool _conservarFiltros;

    [ObservableProperty]
    private bool _ofrecerRespaldoAntesDeAplicar;

    [ObservableProperty]
    private bool _modoSoloScript;

    [ObservableProperty]
    private bool _mostrarObjetosIguales;

    [ObservableProperty]
    private int _maximoFilasConsulta;

    [ObservableProperty]
    private double _tamanoFuenteEditor;

    /// <summary>Temas disponibles para la seleccion.</summary>
    public static IReadOnlyList<string> Temas => NorveDor.App.Temas.Disponibles;

    /// <summary>
    /// Read-only pass-throughs to the injected paths, shown in the summary of local storage.
    /// </summary>
    public string CarpetaDatos => _rutas.CarpetaDatos;

    public string CarpetaLogs => _rutas.CarpetaLogs;

    public string CarpetaSnapshots => _rutas.CarpetaSnapshots;

    public SettingsViewModel(
        MainWindowViewModel principal,
        SettingsService preferencias,
        AppPaths rutas)
    {
        _principal = principal;
        _preferencias = preferencias;
        _rutas = rutas;
        Titulo = "Preferencias";
        Descripcion = "Preferencias de DravonixSQL Studio";
        ColorPestana = "#546E7A";
        Icono = "⚙\uFE0F";

        // Assigning the backing fields directly, not the generated properties, fills the form
        // without raising change notifications during construction.
        var actual = preferencias.Actual;
        _tema = actual.Tema;
        _refrescarDespuesDeAplicar = actual.RefrescarDespuesDeAplicar;
        _conservarFiltros = actual.ConservarFiltros;
        _ofrecerRespaldoAntesDeAplicar = actual.OfrecerRespaldoAntesDeAplicar;
        _modoSoloScript = actual.ModoSoloScript;
        _mostrarObjetosIguales = actual.MostrarObjetosIguales;
        _maximoFilasConsulta = actual.MaximoFilasConsulta;
        _tamanoFuenteEditor = actual.TamanoFuenteEditor;
    }

    /// <summary>
    /// The toolkit generates an async GuardarCommand from this method, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAsync()
    {
        // Only the eight values edited here are overwritten on the clone; everything else comes
        // from the current settings.
        var nuevas = _preferencias.Actual.Clone();
        nuevas.Tema = Tema;
        nuevas.RefrescarDespuesDeAplicar = RefrescarDespuesDeAplicar;
        nuevas.ConservarFiltros = ConservarFiltros;
        nuevas.OfrecerRespaldoAntesDeAplicar = OfrecerRespaldoAntesDeAplicar;
        nuevas.ModoSoloScript = ModoSoloScript;
        nuevas.MostrarObjetosIguales = MostrarObjetosIguales;
        nuevas.MaximoFilasConsulta = MaximoFilasConsulta;
        nuevas.TamanoFuenteEditor = TamanoFuenteEditor;

        // The lambda ignores its first argument and only passes the cancellation token on to the
        // update.
        await EjecutarAsync("Guardando las preferencias", async (_, ct) =>
        {
            // ConfigureAwait(true) resumes on the captured context, so the theme change and the
            // message property below run on the UI thread.
            await _preferencias.UpdateAsync(nuevas, ct).ConfigureAwait(true);

            // El tema se aplica de inmediato; el resto se aplicara en las proximas operaciones.
            App.AplicarTema(Tema);
            // Runs after the theme is applied, so the main window is notified once the new theme
            // is active.
            _principal.NotificarTema();
            // Reached only if the update completed without throwing.
            MensajeExito = "Preferencias guardadas.";
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void AbrirCarpetaDatos() => AbrirEnExplorador(CarpetaDatos);

    [RelayCommand]
    private void AbrirCarpetaLogs() => AbrirEnExplorador(CarpetaLogs);

    private static void AbrirEnExplorador(string ruta)
    {
        try
        {
            // UseShellExecute lets the shell open a folder path with its default handler instead
            // of trying to run it as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = ruta, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so the command never raises an error to the
            // view.
            Log.Warning(ex, "No se pudo abrir la carpeta {Ruta}", ruta);
        }
    }
}

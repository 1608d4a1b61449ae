/*
 * Manages the main window's tabs around the license state. InicializarAsync resolves the license
 * off the UI thread and passes it to NotificarLicencia, which sets the flags bound by the warning
 * bar and menus and, once a session is allowed, puts the project manager first among the tabs.
 * Screens are created through ActivatorUtilities with this view model as an argument and opened by
 * AbrirDocumento or AbrirUnico; each tab that becomes active gets an ActivarAsync call. The
 * constructor opens nothing, so tabs appear only after InicializarAsync or a command.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Licencias.Cliente;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Services;
using NorveDor.App.Views;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Progress;

namespace NorveDor.App.ViewModels;

/// <summary>
/// La ventana principal: menús, pestañas de documentos, aviso de licencia y barra de estado.
/// Cada pantalla se crea desde el proveedor de servicios recibiendo esta VM.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly IServiceProvider _servicios;
    private readonly SettingsService _preferencias;
    private readonly PlatformCapabilities _capacidades;
    private readonly LicenseManager _licencias;
    private readonly LicenseOptions _opcionesLicencia;
    private readonly IDialogService _dialogos;
    private readonly IProjectStore _proyectos;
    /// <summary>
    /// Created on the first use of GestorProyectos and reused afterwards, so there is a single
    /// project tab.
    /// </summary>
    private ProjectManagerViewModel? _gestorProyectos;
    /// <summary>
    /// Null until the first NotificarLicencia; until then the warning depends only on
    /// LicenciaActiva.
    /// </summary>
    private LicenseState? _estadoLicencia;

    /// <summary>Las pestañas abiertas.</summary>
    public ObservableCollection<DocumentViewModel> Documentos { get; } = [];

    /// <summary>
    /// Changing the active tab calls its ActivarAsync; the generated setter reacts only to a
    /// different value, so reselecting the active tab does not call it again.
    /// </summary>
    [ObservableProperty]
    private DocumentViewModel? _documentoActivo;

    /// <summary>Hay una licencia que deja trabajar; sin ella los menús quedan deshabilitados.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoLicencia), nameof(TextoAvisoLicencia), nameof(ColorAvisoLicencia))]
    private bool _licenciaActiva;

    /// <summary>Texto de la barra de estado.</summary>
    [ObservableProperty]
    private string _mensajeEstado = string.Empty;

    public MainWindowViewModel(
        IServiceProvider servicios,
        SettingsService preferencias,
        PlatformCapabilities capacidades,
        LicenseManager licencias,
        LicenseOptions opcionesLicencia,
        IDialogService dialogos,
        IProjectStore proyectos)
    {
        _servicios = servicios;
        _preferencias = preferencias;
        _capacidades = capacidades;
        _licencias = licencias;
        _opcionesLicencia = opcionesLicencia;
        _dialogos = dialogos;
        _proyectos = proyectos;
    }

    /// <summary>La pestaña de proyectos, la primera cuando hay licencia.</summary>
    public ProjectManagerViewModel GestorProyectos =>
        _gestorProyectos ??= ActivatorUtilities.CreateInstance<ProjectManagerViewModel>(_servicios, this);

    /// <summary>Snapshots y multi-tenant necesitan DacFx.</summary>
    public bool FuncionesAvanzadasHabilitadas => _capacidades.Esquema;

    public bool MostrarSalir => _capacidades.PuedeSalir;

    /// <summary>
    /// These flags read the saved preference each time and raise no change on their own, so
    /// NotificarTema must be called after the theme changes.
    /// </summary>
    public bool EsTemaClaro => _preferencias.Actual.Tema == Temas.Claro;
    public bool EsTemaOscuro => _preferencias.Actual.Tema == Temas.Oscuro;
    public bool EsTemaAzulDravonix => _preferencias.Actual.Tema == Temas.AzulDravonix;
    public bool EsTemaSepia => _preferencias.Actual.Tema == Temas.Sepia;
    public bool EsTemaAltoContraste => _preferencias.Actual.Tema == Temas.AltoContraste;
    public bool EsTemaSistema => _preferencias.Actual.Tema == Temas.Sistema;

    /// <summary>El aviso se ve sin licencia o cuando la licencia pide atención.</summary>
    public bool MostrarAvisoLicencia => !LicenciaActiva
        || (_estadoLicencia is not null && LicenseGuard.ShouldWarn(_estadoLicencia, _licencias.Now, _opcionesLicencia));

    /// <summary>
    /// A null state, or any status not listed, falls to the no-license text; the trial's remaining
    /// days are counted against the license manager's clock, so 5 days shows quedan 5 días.
    /// </summary>
    public string TextoAvisoLicencia => _estadoLicencia?.Status switch
    {
        LicenseStatus.Trial => $"Versión de prueba: quedan {_estadoLicencia.DaysLeft(_licencias.Now)} días.",
        LicenseStatus.RenewalNeeded => "Conviene revalidar la licencia: conéctate y pulsa Revalidar.",
        LicenseStatus.MustRevalidate => "Pasó el plazo para trabajar sin conexión: revalida la licencia para continuar.",
        LicenseStatus.Expired => "La licencia caducó.",
        _ => "Este equipo no tiene licencia de DravonixSQL Studio: activa una clave o pide la prueba.",
    };

    public string ColorAvisoLicencia => LicenciaActiva ? "#FFC24A" : "#EF9A9A";

    /// <summary>
    /// Resuelve la licencia al arrancar: sin ella la pestaña Licencia es la única; con ella se
    /// abre la de proyectos.
    /// </summary>
    public async Task InicializarAsync()
    {
        // Resolve runs on a worker thread so the window stays responsive; ConfigureAwait(true)
        // returns to the UI context before the bound properties change.
        LicenseState estado = await Task.Run(_licencias.Resolve).ConfigureAwait(true);
        NotificarLicencia(estado);
        // Without a license only the License tab opens; with one, NotificarLicencia has already
        // added the project tab.
        if (!LicenciaActiva)
        {
            AbrirUnico<LicenseViewModel>();
        }
    }

    /// <summary>Toma un estado de licencia nuevo (al arrancar o tras activar, probar, revalidar).</summary>
    public void NotificarLicencia(LicenseState estado)
    {
        // The state is stored before LicenciaActiva changes, because that setter also raises the
        // warning properties, which read _estadoLicencia.
        _estadoLicencia = estado;
        LicenciaActiva = LicenseGuard.CanOpenSession(estado);
        // Raised explicitly because LicenciaActiva raises nothing when its value stays the same,
        // while the status behind the warning can still change, for example from trial to renewal
        // needed.
        OnPropertyChanged(nameof(MostrarAvisoLicencia));
        OnPropertyChanged(nameof(TextoAvisoLicencia));
        MensajeEstado = LicenciaActiva ? "Listo." : "Sin licencia: solo está disponible la pestaña Licencia.";

        // The project tab is inserted at the front and activated only once; a later state without
        // a license does not remove it here.
        if (LicenciaActiva && !Documentos.Contains(GestorProyectos))
        {
            Documentos.Insert(0, GestorProyectos);
            DocumentoActivo = GestorProyectos;
        }
    }

    /// <summary>Avisa a los menús de Ver que el tema cambió.</summary>
    public void NotificarTema()
    {
        OnPropertyChanged(nameof(EsTemaClaro));
        OnPropertyChanged(nameof(EsTemaOscuro));
        OnPropertyChanged(nameof(EsTemaAzulDravonix));
        OnPropertyChanged(nameof(EsTemaSepia));
        OnPropertyChanged(nameof(EsTemaAltoContraste));
        OnPropertyChanged(nameof(EsTemaSistema));
    }

    /// <summary>Añade el documento como pestaña (si no lo estaba) y lo activa.</summary>
    public void AbrirDocumento(DocumentViewModel documento)
    {
        // A tab that is already open is only activated, so no document appears twice.
        if (!Documentos.Contains(documento))
        {
            Documentos.Add(documento);
        }

        DocumentoActivo = documento;
    }

    /// <summary>Activa la pestaña de tipo <typeparamref name="T"/>, creándola si no hay ninguna.</summary>
    public T AbrirUnico<T>() where T : DocumentViewModel
    {
        // Reuses the first open tab of that type, so these screens exist once while open; after
        // that tab is closed, the next call creates a new one.
        T documento = Documentos.OfType<T>().FirstOrDefault()
            ?? ActivatorUtilities.CreateInstance<T>(_servicios, this);
        AbrirDocumento(documento);
        return documento;
    }

    /// <summary>Abre un script generado en su pestaña, listo para revisar, guardar o aplicar.</summary>
    public void AbrirScript(
        string script,
        string descripcionOrigen,
        string descripcionDestino,
        string? cadenaConexionDestino,
        string? baseDatosDestino,
        Func<IProgress<OperationProgress>, CancellationToken, Task<SchemaDeployResult>>? desplegador = null)
    {
        // Each script gets a new tab, unlike the single-instance screens.
        var documento = ActivatorUtilities.CreateInstance<ScriptViewModel>(_servicios, this);
        documento.Cargar(script, descripcionOrigen, descripcionDestino, cadenaConexionDestino, baseDatosDestino, desplegador);
        AbrirDocumento(documento);
    }

    /// <summary>Carga un <c>.ossproj</c>, lo registra como reciente y abre su editor o, con
    /// <paramref name="ejecutar"/>, la comparación de su tipo.</summary>
    public async Task AbrirProyectoDesdeRutaAsync(string ruta, bool ejecutar)
    {
        var proyecto = await _proyectos.LoadAsync(ruta).ConfigureAwait(true);
        // When LoadAsync returns null, an error is shown and the file is not registered as recent.
        if (proyecto is null)
        {
            await _dialogos.ShowErrorAsync("No se pudo abrir el proyecto", $"'{ruta}' no es un proyecto válido.").ConfigureAwait(true);
            return;
        }

        await _proyectos.RegisterRecentAsync(proyecto).ConfigureAwait(true);

        var editor = ActivatorUtilities.CreateInstance<ProjectEditorViewModel>(_servicios, this);
        editor.Cargar(proyecto);
        // When running, the editor is not added as a tab; only its Ejecutar command is executed.
        if (ejecutar)
            await editor.EjecutarCommand.ExecuteAsync(null).ConfigureAwait(true);
        else
            AbrirDocumento(editor);
    }

    partial void OnDocumentoActivoChanged(DocumentViewModel? value)
    {
        if (value is not null)
        {
            // The call is not awaited, so switching tabs does not wait for the tab to finish
            // activating.
            _ = value.ActivarAsync();
        }
    }

    [RelayCommand]
    private void NuevoProyecto()
    {
        var editor = ActivatorUtilities.CreateInstance<ProjectEditorViewModel>(_servicios, this);
        editor.CargarNuevo();
        AbrirDocumento(editor);
    }

    [RelayCommand]
    private async Task AbrirProyectoAsync()
    {
        string? ruta = await _dialogos.OpenFileAsync("Abrir proyecto", FiltrosArchivo.Proyecto, FiltrosArchivo.Todos)
            .ConfigureAwait(true);
        // A cancelled dialog returns null and nothing is opened.
        if (ruta is not null)
        {
            await AbrirProyectoDesdeRutaAsync(ruta, ejecutar: false).ConfigureAwait(true);
        }
    }

    /// <summary>Cada consulta nueva es una pestaña nueva.</summary>
    [RelayCommand]
    private void NuevaConsulta() =>
        AbrirDocumento(ActivatorUtilities.CreateInstance<QueryEditorViewModel>(_servicios, this));

    [RelayCommand]
    private void AbrirConexiones() => AbrirUnico<ConnectionsViewModel>();

    [RelayCommand]
    private void AbrirExplorador() => AbrirUnico<ObjectExplorerViewModel>();

    [RelayCommand]
    private void AbrirSnapshots() => AbrirUnico<SnapshotsViewModel>();

    [RelayCommand]
    private void AbrirComparacionMultiTenant() => AbrirUnico<MultiTenantViewModel>();

    [RelayCommand]
    private void AbrirPreferencias() => AbrirUnico<SettingsViewModel>();

    [RelayCommand]
    private void VerLicencia() => AbrirUnico<LicenseViewModel>();

    [RelayCommand]
    private Task AcercaDeAsync() => _dialogos.ShowDialogAsync<object>(new AboutDialog());

    /// <summary>Aplica el tema elegido en el menú Ver y lo guarda en las preferencias.</summary>
    [RelayCommand]
    private async Task CambiarTemaAsync(string tema)
    {
        // The theme is applied first, then saved, and then the menu check marks are refreshed.
        App.AplicarTema(tema);
        _preferencias.Actual.Tema = tema;
        await _preferencias.SaveAsync().ConfigureAwait(true);
        NotificarTema();
    }

    [RelayCommand]
    private async Task CerrarDocumentoAsync(DocumentViewModel? documento)
    {
        // A tab marked as not closable, or whose PuedeCerrarAsync returns false, stays open.
        if (documento is null || !documento.SePuedeCerrar || !await documento.PuedeCerrarAsync().ConfigureAwait(true))
        {
            return;
        }

        // The index is taken before removal so a neighbour can be picked: closing the last of
        // three tabs (index 2) activates Min(2, 1) = 1, the new last tab, and closing index 0
        // activates the tab that moved into index 0.
        int indice = Documentos.IndexOf(documento);
        Documentos.Remove(documento);
        // If another tab was active, it stays active.
        if (DocumentoActivo is null || DocumentoActivo == documento)
        {
            DocumentoActivo = Documentos.Count == 0 ? null : Documentos[Math.Min(indice, Documentos.Count - 1)];
        }
    }

    [RelayCommand]
    private async Task CerrarTodosAsync()
    {
        // Loops over a copy because tabs are removed during the loop; each closable tab is asked
        // in turn, and those that refuse stay open.
        foreach (var documento in Documentos.Where(d => d.SePuedeCerrar).ToList())
        {
            if (await documento.PuedeCerrarAsync().ConfigureAwait(true))
            {
                Documentos.Remove(documento);
            }
        }

        // The first remaining tab becomes active, or none if every tab was closed.
        DocumentoActivo = Documentos.FirstOrDefault();
    }

    [RelayCommand]
    private void Salir() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}

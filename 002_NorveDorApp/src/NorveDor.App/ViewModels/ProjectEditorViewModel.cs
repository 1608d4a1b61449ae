/*
 * Backs the project editor document. It holds a ComparisonProject plus screen-side copies of its
 * name, kind, two endpoints and table mappings, along with the commands that act on them.
 * CargarNuevo and Cargar push model values into those fields. Running and saving first call
 * VolcarAProyecto to copy the fields back, so the model is current only right after that call.
 * Running validates both endpoints and then, by project kind, opens and starts a schema or data
 * comparison document, or hands the project to the multi-tenant document. Saving asks for a path
 * only when the project has none, writes through the project store and reloads the project manager
 * list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Projects;
using NorveDor.Core.Progress;
using NorveDor.Core.Utils;

namespace NorveDor.App.ViewModels;

public sealed partial class ProjectEditorViewModel : DocumentViewModel
{
    private readonly MainWindowViewModel _principal;
    private readonly IServiceProvider _servicios;
    private readonly IProjectStore _almacen;
    private readonly IDialogService _dialogos;
    private readonly ITableMatcher _emparejador;

    /// <summary>
    /// The model being edited. It is brought up to date from the screen fields only by
    /// VolcarAProyecto, and RecargarOpciones reads its option objects.
    /// </summary>
    [ObservableProperty] private ComparisonProject _proyecto = new();
    [ObservableProperty] private string _nombreProyecto = "Sin título 1";
    /// <summary>
    /// Changing the kind raises change notices for the four derived properties below and, through
    /// OnTipoProyectoChanged, rebuilds the options grid.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsEsquema), nameof(EsDatos), nameof(EsMultiTenant), nameof(TextoAyudaTipo))]
    private ProjectKind _tipoProyecto;

    [ObservableProperty] private string? _grupoProyecto;
    /// <summary>
    /// Index of the selected tab; a failed validation sets it back to 0.
    /// </summary>
    [ObservableProperty] private int _pestanaActiva;

    /// <summary>Rejilla propiedad/valor para las opciones.</summary>
    public OptionsGridViewModel Opciones { get; } = new();

    /// <summary>Los tipos de comparación que se eligen al crear un proyecto.</summary>
    public static IReadOnlyList<ProjectKind> TiposProyecto { get; } =
    [
        ProjectKind.Esquema, ProjectKind.Datos, ProjectKind.MultiTenant
    ];

    /// <summary>La mesa de comparación de datos, tabla por tabla.</summary>
    public ObservableCollection<TableMappingViewModel> Tablas { get; } = new();

    public EndpointViewModel Origen { get; }
    public EndpointViewModel Destino { get; }

    public bool EsEsquema => TipoProyecto == ProjectKind.Esquema;
    public bool EsDatos => TipoProyecto == ProjectKind.Datos;
    public bool EsMultiTenant => TipoProyecto == ProjectKind.MultiTenant;
    public string TextoAyudaTipo => TipoProyecto switch
    {
        ProjectKind.Esquema => "Compara la estructura de dos bases y genera el script de sincronización.",
        ProjectKind.Datos => "Compara las filas tabla por tabla y genera INSERT, UPDATE y DELETE.",
        _ => "Compara una base maestra contra varias bases destino a la vez.",
    };

    public ProjectEditorViewModel(
        MainWindowViewModel principal,
        IServiceProvider servicios,
        IProjectStore almacen,
        IDialogService dialogos,
        IMetadataReader metadatos,
        IConnectionStringBuilder constructor,
        ITableMatcher emparejador)
    {
        _principal = principal;
        _servicios = servicios;
        _almacen = almacen;
        _dialogos = dialogos;
        _emparejador = emparejador;
        // Both endpoints share the same metadata reader and connection string builder. Any
        // property change on either refreshes the title and the origin → destination description.
        Origen = new EndpointViewModel("Origen", metadatos, constructor);
        Destino = new EndpointViewModel("Destino", metadatos, constructor);
        Origen.PropertyChanged += (_, _) => ActualizarTitulo();
        Destino.PropertyChanged += (_, _) => ActualizarTitulo();
        ColorPestana = "#546E7A";
        Icono = "✏️";
        Titulo = "Editar proyecto";
    }

    /// <summary>
    /// The generated setter calls this only when the kind actually changes, which is why the load
    /// methods also call RecargarOpciones themselves.
    /// </summary>
    partial void OnTipoProyectoChanged(ProjectKind value)
    {
        RecargarOpciones();
        ActualizarTitulo();
    }

    /// <summary>Vuelve a montar la rejilla de opciones según el tipo del proyecto.</summary>
    private void RecargarOpciones()
    {
        // Only the Datos kind uses the data options; Esquema and MultiTenant both get the schema
        // options. The grid is built from the option object held by the current Proyecto.
        Opciones.Cargar(TipoProyecto == ProjectKind.Datos
            ? OptionsGridViewModel.ParaDatos(Proyecto.OpcionesDatos)
            : OptionsGridViewModel.ParaEsquema(Proyecto.OpcionesEsquema));
    }

    partial void OnNombreProyectoChanged(string value) => ActualizarTitulo();

    private void ActualizarTitulo()
    {
        Titulo = "Editar " + NombreProyecto;
        Descripcion = Origen.Descripcion + " → " + Destino.Descripcion;
    }

    /// <summary>Deja el editor listo para crear un proyecto nuevo.</summary>
    public void CargarNuevo()
    {
        // Proyecto is replaced before the kind is set, so a kind change rebuilds the grid from the
        // new project's options rather than the old one's.
        Proyecto = new ComparisonProject();
        NombreProyecto = Proyecto.Nombre = "Sin título 1";
        TipoProyecto = ProjectKind.Esquema;
        RecargarOpciones();
        ActualizarTitulo();
    }

    /// <summary>Carga un proyecto guardado en el editor.</summary>
    public void Cargar(ComparisonProject proyecto)
    {
        Proyecto = proyecto;
        NombreProyecto = proyecto.Nombre;
        // Setting the kind after Proyecto keeps OnTipoProyectoChanged reading the loaded project's
        // options. When the kind is unchanged, the explicit RecargarOpciones call below does that
        // work instead.
        TipoProyecto = proyecto.Tipo;
        Origen.Cargar(proyecto.Origen);
        Destino.Cargar(proyecto.Destino);
        // Existing mappings are discarded, and one row view model is built for each saved
        // TableCompareConfig.
        Tablas.Clear();
        foreach (TableCompareConfig config in proyecto.TablasDatos)
            Tablas.Add(new TableMappingViewModel(config));
        RecargarOpciones();
        ActualizarTitulo();
    }

    [RelayCommand]
    private async Task EjecutarAsync()
    {
        // The model is refreshed before validating because ValidarAsync checks Proyecto.Origen and
        // Proyecto.Destino, not the screen fields.
        VolcarAProyecto();
        if (!await ValidarAsync().ConfigureAwait(true)) return;

        switch (TipoProyecto)
        {
            case ProjectKind.Esquema:
                // Schema and data runs get a new document each time, created through the service
                // provider with the main window view model as an extra constructor argument. The
                // comparison starts only after the document is open.
                SchemaCompareViewModel esquema = ActivatorUtilities.CreateInstance<SchemaCompareViewModel>(_servicios, _principal);
                esquema.Configurar(Proyecto, Origen.Descripcion, Destino.Descripcion);
                _principal.AbrirDocumento(esquema);
                await esquema.CompararAsync().ConfigureAwait(true);
                break;
            case ProjectKind.Datos:
                DataCompareViewModel datos = ActivatorUtilities.CreateInstance<DataCompareViewModel>(_servicios, _principal);
                datos.Configurar(Proyecto, Origen.Descripcion, Destino.Descripcion);
                _principal.AbrirDocumento(datos);
                await datos.CompararAsync().ConfigureAwait(true);
                break;
            default:
                // Multi-tenant runs reuse the single document of that type and are only configured
                // here, not started.
                MultiTenantViewModel multi = _principal.AbrirUnico<MultiTenantViewModel>();
                multi.ConfigurarDesdeProyecto(Proyecto);
                break;
        }
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        VolcarAProyecto();
        // A project that already has a path keeps it, so the dialog appears only when there is
        // none. Cancelling the dialog returns null and ends the save.
        string? ruta = Proyecto.RutaArchivo;
        if (string.IsNullOrWhiteSpace(ruta))
        {
            ruta = await _dialogos.SaveFileAsync("Guardar proyecto", AppPaths.SanitizeFileName(NombreProyecto) + ".ossproj",
                FiltrosArchivo.Proyecto).ConfigureAwait(true);
            if (ruta is null) return;
        }

        await EjecutarAsync("Guardando el proyecto", async (_, ct) =>
        {
            await _almacen.SaveAsync(Proyecto, ruta!, ct).ConfigureAwait(true);
            MensajeExito = "Proyecto guardado en " + ruta;
            // After writing, the project manager list is reloaded so the saved file shows up
            // there.
            await _principal.GestorProyectos.RecargarCommand.ExecuteAsync(null).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ProbarOrigenAsync() =>
        await EjecutarAsync("Probando el origen", async (_, ct) => await Origen.ProbarAsync(ct).ConfigureAwait(true)).ConfigureAwait(true);

    [RelayCommand]
    private async Task ProbarDestinoAsync() =>
        await EjecutarAsync("Probando el destino", async (_, ct) => await Destino.ProbarAsync(ct).ConfigureAwait(true)).ConfigureAwait(true);

    [RelayCommand]
    private void CopiarAlDestino() => Destino.CopiarDesde(Origen);

    [RelayCommand]
    private void Intercambiar()
    {
        // Swapping needs a scratch endpoint because CopiarDesde overwrites its target. With origin
        // A and destination B, the steps go temporal=A, origin=B, destination=A.
        EndpointViewModel temporal = new("temporal",
            _servicios.GetRequiredService<IMetadataReader>(), _servicios.GetRequiredService<IConnectionStringBuilder>());
        temporal.CopiarDesde(Origen);
        Origen.CopiarDesde(Destino);
        Destino.CopiarDesde(temporal);
        ActualizarTitulo();
    }

    [RelayCommand]
    private async Task ElegirDacpacOrigenAsync() =>
        Origen.RutaDacpac = await _dialogos.OpenFileAsync("Elegir snapshot de origen", FiltrosArchivo.Dacpac).ConfigureAwait(true) ?? Origen.RutaDacpac;

    [RelayCommand]
    private async Task ElegirDacpacDestinoAsync() =>
        Destino.RutaDacpac = await _dialogos.OpenFileAsync("Elegir snapshot de destino", FiltrosArchivo.Dacpac).ConfigureAwait(true) ?? Destino.RutaDacpac;

    [RelayCommand]
    private async Task DescubrirTablasAsync()
    {
        // Discovery applies only to data projects; other kinds return without doing anything.
        if (TipoProyecto != ProjectKind.Datos) return;
        await EjecutarAsync("Buscando tablas comparables", async (progreso, ct) =>
        {
            // The matcher receives each side's connection string and database name, with a missing
            // name passed as an empty string. The current table list is then replaced by what it
            // returns.
            var resultado = await _emparejador.DiscoverAsync(
                Origen.ConstruirCadena(), Origen.BaseDatos ?? string.Empty,
                Destino.ConstruirCadena(), Destino.BaseDatos ?? string.Empty,
                progreso, ct).ConfigureAwait(true);
            Tablas.Clear();
            foreach (TableCompareConfig config in resultado)
                Tablas.Add(new TableMappingViewModel(config));
            MensajeExito = $"Se encontraron {resultado.Count} tablas comparables.";
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void MarcarTodasLasTablas()
    {
        // Only tables with a key end up included, so a table whose TieneLlave is false becomes
        // unchecked even if it was checked before.
        foreach (TableMappingViewModel tabla in Tablas) tabla.Incluida = tabla.TieneLlave;
    }

    [RelayCommand]
    private void DesmarcarTodasLasTablas()
    {
        foreach (TableMappingViewModel tabla in Tablas) tabla.Incluida = false;
    }

    /// <summary>Vuelca los campos de la pantalla sobre el modelo del proyecto.</summary>
    private void VolcarAProyecto()
    {
        Proyecto.Nombre = NombreProyecto;
        Proyecto.Tipo = TipoProyecto;
        Proyecto.Origen = Origen.AModelo();
        Proyecto.Destino = Destino.AModelo();
        // The mappings are rebuilt into a new list on each call, so the model does not hold the
        // screen's collection itself.
        Proyecto.TablasDatos = Tablas.Select(t => t.AModelo()).ToList();
    }

    private async Task<bool> ValidarAsync()
    {
        try
        {
            // Validate reports missing data by throwing ArgumentException and is given a label for
            // each side.
            Proyecto.Origen.Validate("origen");
            Proyecto.Destino.Validate("destino");
            return true;
        }
        catch (ArgumentException exception)
        {
            // The exception message is shown in an error dialog and the first tab is selected;
            // returning false stops the run.
            await _dialogos.ShowErrorAsync("Falta información", exception.Message).ConfigureAwait(true);
            PestanaActiva = 0;
            return false;
        }
    }
}

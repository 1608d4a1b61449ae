/*
 * Compares a master schema against a chosen set of target databases on one server, then shows
 * per-database results, summary counts, optional deployment scripts and an HTML report. The master
 * is either a database from a saved connection or a .dacpac file. Activation loads the saved
 * connections once. Changing either connection reloads the master database list or the target
 * checkboxes, and AplicarPatron, MarcarTodas and DesmarcarTodas then pick the targets.
 * CompararAsync validates the inputs, builds a MultiTenantConfig and runs the comparer inside
 * EjecutarAsync, storing the result in _resultado, which VerScript and ExportarReporteAsync read
 * afterwards.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Projects;
using NorveDor.Core.Utils;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Compara contra una base maestra varias bases con la misma estructura y
/// genera un reporte agregado y, opcionalmente, un script de despliegue por cada una.
/// </summary>
public sealed partial class MultiTenantViewModel : DocumentViewModel
{
    private readonly MainWindowViewModel             _principal;
    private readonly IMultiTenantComparer            _comparador;
    private readonly ISchemaComparer                 _comparadorEsquema;
    private readonly IConnectionRepository           _conexiones;
    private readonly IConnectionStringBuilder        _constructor;
    private readonly IMetadataReader                 _metadatos;
    private readonly IReportGenerator                _reportes;
    private readonly IDialogService                  _dialogos;

    public ObservableCollection<SavedConnection>      Conexiones          { get; } = new();
    /// <summary>
    /// BasesDisponibles is filled from the master connection only, while Destinos is rebuilt from
    /// the target connection.
    /// </summary>
    public ObservableCollection<string>               BasesDisponibles   { get; } = new();
    public ObservableCollection<TenantSelectionViewModel> Destinos        { get; } = new();
    public ObservableCollection<TenantComparisonResult>   Resultados      { get; } = new();

    [ObservableProperty] private SavedConnection? _conexionMaestra;
    [ObservableProperty] private string?          _baseMaestra;
    [ObservableProperty] private string?          _rutaDacpacMaestra;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaestraEsDacpac))]
    private bool _usarDacpacComoMaestra;
    [ObservableProperty] private SavedConnection? _conexionDestinos;

    /// <summary>
    /// The default pattern is written in SQL LIKE style and becomes a case-insensitive regex in
    /// AplicarPatron.
    /// </summary>
    [ObservableProperty] private string _patronNombre = "ERP_%";
    [ObservableProperty] private int    _gradoParalelismo = 4;
    [ObservableProperty] private bool   _detenerAlPrimerError = true;
    [ObservableProperty] private bool   _generarScripts;

    [ObservableProperty] private TenantComparisonResult? _resultadoSeleccionado;
    /// <summary>
    /// These summary counters are copied from the last comparison result so the view can bind to
    /// them.
    /// </summary>
    [ObservableProperty] private bool _hayResultado;
    [ObservableProperty] private int  _basesAlDia;
    [ObservableProperty] private int  _basesDesfasadas;
    [ObservableProperty] private int  _basesConError;

    /// <summary>
    /// Holds the last full comparison result and stays null until a comparison completes, so
    /// ExportarReporteAsync does nothing and VerScript falls back to the "maestra" description.
    /// </summary>
    private MultiTenantResult? _resultado;
    /// <summary>
    /// These options are passed to every comparison; they are Balanced by default and are replaced
    /// by ConfigurarDesdeProyecto.
    /// </summary>
    private SchemaComparisonOptions _opciones = SchemaComparisonOptions.Balanced();
    /// <summary>
    /// Guards ActivarAsync so the connections load only on first activation.
    /// </summary>
    private bool _cargado;

    public MultiTenantViewModel(
        MainWindowViewModel principal,
        IMultiTenantComparer comparador,
        ISchemaComparer comparadorEsquema,
        IConnectionRepository conexiones,
        IConnectionStringBuilder constructor,
        IMetadataReader metadatos,
        IReportGenerator reportes,
        IDialogService dialogos)
    {
        _principal         = principal;
        _comparador        = comparador;
        _comparadorEsquema = comparadorEsquema;
        _conexiones        = conexiones;
        _constructor       = constructor;
        _metadatos         = metadatos;
        _reportes          = reportes;
        _dialogos          = dialogos;

        Titulo          = "Multi-tenant";
        Descripcion     = "Comparar una base maestra contra varias bases";
        ColorPestana    = "#00897B";
        Icono           = "🏢";
    }

    /// <summary>Indica si la maestra es un archivo .dacpac.</summary>
    public bool MaestraEsDacpac => UsarDacpacComoMaestra;

    public override async Task ActivarAsync()
    {
        // The flag is set before the await, so a second activation during loading also returns
        // early.
        if (_cargado) return;
        _cargado = true;

        var todas = await _conexiones.GetAllAsync().ConfigureAwait(true);
        Conexiones.Clear();
        foreach (var c in todas) Conexiones.Add(c);

        // The ??= keeps a connection that was already chosen, and each assignment fires the
        // OnConexion...Changed hooks, which load that connection's databases.
        ConexionMaestra  ??= Conexiones.FirstOrDefault();
        ConexionDestinos ??= Conexiones.FirstOrDefault();
    }

    /// <summary>Configura la vista a partir de un proyecto de comparación.</summary>
    public void ConfigurarDesdeProyecto(ComparisonProject proyecto)
    {
        _opciones = proyecto.OpcionesEsquema.Clone();

        if (proyecto.MultiTenant is { } mt)
        {
            // PatronNombre keeps its current value when the project has none, while the other two
            // settings are always overwritten.
            PatronNombre        = mt.PatronNombre ?? PatronNombre;
            GradoParalelismo    = mt.GradoParalelismo;
            DetenerAlPrimerError = mt.DetenerAlPrimerError;
        }

        // A dacpac origin switches the master to file mode; otherwise only the database name is
        // taken and UsarDacpacComoMaestra is left as it was.
        if (proyecto.Origen.Tipo == SchemaSourceKind.Dacpac)
        {
            UsarDacpacComoMaestra = true;
            RutaDacpacMaestra = proyecto.Origen.RutaDacpac;
        }
        else
        {
            BaseMaestra = proyecto.Origen.BaseDatos;
        }
    }

    /// <summary>
    /// Lists the databases through a connection string with an empty database name. Errors go to
    /// MensajeError instead of propagating, because both callers discard the task.
    /// </summary>
    private async Task CargarBasesAsync(SavedConnection? conexion, bool esMaestra)
    {
        if (conexion is null) return;
        try
        {
            var bases = await _metadatos
                .GetDatabasesAsync(_constructor.Build(conexion, string.Empty)).ConfigureAwait(true);

            if (esMaestra)
            {
                BasesDisponibles.Clear();
                foreach (var b in bases) BasesDisponibles.Add(b);
                // Keeps a master database already set, for example one taken from a project.
                BaseMaestra ??= bases.FirstOrDefault();
            }
            else
            {
                Destinos.Clear();
                // Rebuilding discards the previous selection, and every target starts unmarked
                // until the pattern or the mark commands select it.
                foreach (var b in bases) Destinos.Add(new TenantSelectionViewModel(b) { Seleccionada = false });
            }
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ElegirDacpacAsync()
    {
        // A cancelled dialog returns null and changes nothing.
        var ruta = await _dialogos.OpenFileAsync("Elegir snapshot maestro", FiltrosArchivo.Dacpac).ConfigureAwait(true);
        if (ruta is not null)
        {
            RutaDacpacMaestra     = ruta;
            UsarDacpacComoMaestra = true;
        }
    }

    [RelayCommand]
    private void AplicarPatron()
    {
        // A blank pattern leaves the current selection untouched.
        if (string.IsNullOrWhiteSpace(PatronNombre)) return;
        var regex = new Regex(SqlIdentifier.LikeToRegex(PatronNombre), RegexOptions.IgnoreCase);

        int n = 0;
        foreach (var d in Destinos)
        {
            // Each target's mark is overwritten, so previously marked targets that don't match
            // become unmarked. Example: with "ERP_%", the targets ERP_A and erp_b match (case is
            // ignored) and CRM does not, so n is 2.
            d.Seleccionada = regex.IsMatch(d.Nombre);
            if (d.Seleccionada) n++;
        }
        MensajeExito = $"{n} base(s) coinciden con el patrón.";
    }

    [RelayCommand] private void MarcarTodas()
    { foreach (var d in Destinos) d.Seleccionada = true; }

    [RelayCommand] private void DesmarcarTodas()
    { foreach (var d in Destinos) d.Seleccionada = false; }

    [RelayCommand]
    private async Task CompararAsync()
    {
        // Validation runs in this order: targets, then target connection, then master source. The
        // first failure sets MensajeError and returns without comparing.
        var elegidas = Destinos.Where(d => d.Seleccionada).Select(d => d.Nombre).ToList();
        if (elegidas.Count == 0)        { MensajeError = "Marca al menos una base destino.";  return; }
        if (ConexionDestinos is null)   { MensajeError = "Elige la conexión del servidor destino."; return; }

        SchemaSource maestra;
        if (UsarDacpacComoMaestra)
        {
            if (string.IsNullOrWhiteSpace(RutaDacpacMaestra)) { MensajeError = "Elige el archivo .dacpac maestro."; return; }
            maestra = SchemaSource.FromDacpac(RutaDacpacMaestra);
        }
        else
        {
            if (ConexionMaestra is null || string.IsNullOrWhiteSpace(BaseMaestra))
            { MensajeError = "Elige la conexión y la base maestra."; return; }
            // The master connection string names its database, whereas the target string uses an
            // empty name and the databases travel in BasesDestino.
            maestra = SchemaSource.FromDatabase(_constructor.Build(ConexionMaestra, BaseMaestra!), BaseMaestra!);
        }

        var configuracion = new MultiTenantConfig
        {
            Maestra                = maestra,
            CadenaConexionDestinos = _constructor.Build(ConexionDestinos, string.Empty),
            BasesDestino           = elegidas,
            GradoParalelismo       = GradoParalelismo,
            DetenerAlPrimerError   = DetenerAlPrimerError,
            Opciones               = _opciones
        };

        // EjecutarAsync supplies the progress reporter and cancellation token that the lambda
        // passes to the comparer.
        await EjecutarAsync("Comparando bases", async (progreso, ct) =>
        {
            _resultado = await _comparador.CompareAllAsync(configuracion, GenerarScripts, progreso, ct).ConfigureAwait(true);

            Resultados.Clear();
            // Results are sorted by TotalDiferencias, highest first, so the most divergent
            // databases appear at the top.
            foreach (var b in _resultado.Bases.OrderByDescending(b => b.TotalDiferencias))
                Resultados.Add(b);

            HayResultado   = true;
            BasesAlDia     = _resultado.BasesAlDia;
            BasesDesfasadas = _resultado.BasesDesfasadas;
            BasesConError  = _resultado.BasesConError;

            // The message shows either the all-up-to-date text or the counts of outdated and
            // failed databases.
            MensajeExito   = _resultado.TodasAlDia
                ? "Todas las bases están al día."
                : $"{_resultado.BasesDesfasadas} base(s) desfasada(s) " +
                  $"y {_resultado.BasesConError} con error.";
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void VerScript()
    {
        // The script is empty when no result is selected or when GenerarScripts was off during the
        // comparison.
        var script = ResultadoSeleccionado?.Script;
        if (string.IsNullOrEmpty(script))
        {
            MensajeError = "Esa base no tiene script. Marca «Generar scripts» y vuelve a comparar.";
            return;
        }
        // The script opens with a connection string built for the selected database, or with null
        // when no target connection is chosen.
        _principal.AbrirScript(
            script,
            _resultado?.MaestraDescripcion ?? "maestra",
            ResultadoSeleccionado!.BaseDatos,
            ConexionDestinos is null ? null : _constructor.Build(ConexionDestinos, ResultadoSeleccionado.BaseDatos),
            ResultadoSeleccionado.BaseDatos);
    }

    [RelayCommand]
    private async Task ExportarReporteAsync()
    {
        // There is nothing to export before a comparison has produced a result.
        if (_resultado is null) return;

        // The suggested file name carries the local date and time down to the minute.
        var ruta = await _dialogos
            .SaveFileAsync("Guardar reporte multi-tenant",
                $"multitenant_{DateTimeOffset.Now:yyyyMMdd_HHmm}.html", FiltrosArchivo.Html)
            .ConfigureAwait(true);
        if (ruta is null) return;

        await EjecutarAsync("Generando el reporte", async (_, ct) =>
        {
            var contenido = _reportes.BuildMultiTenantReport(_resultado);
            await _reportes.WriteAsync(contenido, ruta, ct).ConfigureAwait(true);

            MensajeExito = "Reporte guardado en " + ruta;
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// The returned task is discarded; CargarBasesAsync catches its own exceptions.
    /// </summary>
    partial void OnConexionMaestraChanged(SavedConnection? value) => _ = CargarBasesAsync(value, esMaestra: true);

    partial void OnConexionDestinosChanged(SavedConnection? value) => _ = CargarBasesAsync(value, esMaestra: false);
}

/*
 * Backs the snapshot library screen. On first activation it loads the saved connections and the
 * library, keeps the full list in _todos and shows a filtered copy in Snapshots. Choosing a
 * connection fills the list of its databases. Create and import run inside EjecutarAsync and then
 * re-read the library. The compare and revert commands build a ComparisonProject whose origin is
 * the selected snapshot's dacpac and whose destination is a live database or a second snapshot,
 * then open it in a new SchemaCompareViewModel tab of the main window.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Projects;
using NorveDor.Core.Utils;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Biblioteca de <em>snapshots</em>: una colección de imágenes de esquema guardadas,
/// con las que se compara y se revierte.
/// </summary>
public sealed partial class SnapshotsViewModel : DocumentViewModel
{
    private readonly MainWindowViewModel _principal;
    private readonly IServiceProvider _servicios;
    private readonly ISnapshotService _snapshots;
    private readonly IConnectionRepository _conexiones;
    private readonly IConnectionStringBuilder _constructor;
    private readonly IMetadataReader _metadatos;
    private readonly IDialogService _dialogos;
    private readonly AppPaths _rutas;
    /// <summary>
    /// Makes ActivarAsync do its loading once, so returning to the tab does not reload connections
    /// or reset the selection.
    /// </summary>
    private bool _cargado;

    public SnapshotsViewModel(
        MainWindowViewModel principal, IServiceProvider servicios,
        ISnapshotService snapshots, IConnectionRepository conexiones,
        IConnectionStringBuilder constructor, IMetadataReader metadatos,
        IDialogService dialogos, AppPaths rutas)
    {
        _principal = principal; _servicios = servicios;
        _snapshots = snapshots; _conexiones = conexiones;
        _constructor = constructor; _metadatos = metadatos;
        _dialogos = dialogos; _rutas = rutas;
        Titulo = "Snapshots"; Descripcion = "Biblioteca de snapshots de esquema";
        ColorPestana = "#546E7A"; Icono = "🗃️";
    }

    /// <summary>
    /// Visible, filtered view of the library; AplicarFiltro rebuilds it from _todos.
    /// </summary>
    public ObservableCollection<Snapshot> Snapshots { get; } = [];
    public ObservableCollection<SavedConnection> Conexiones { get; } = [];
    public ObservableCollection<string> BasesDisponibles { get; } = [];

    /// <summary>
    /// HaySeleccion is derived from this field, so its change is raised here too and bindings on
    /// HaySeleccion refresh.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private Snapshot? _seleccionado;

    /// <summary>
    /// Read only by CompararSnapshotsAsync, as the destination of a snapshot-to-snapshot
    /// comparison.
    /// </summary>
    [ObservableProperty]
    private Snapshot? _segundoSeleccionado;

    [ObservableProperty]
    private SavedConnection? _conexionSeleccionada;

    [ObservableProperty]
    private string? _baseSeleccionada;

    [ObservableProperty] private string _nombreNuevo = string.Empty;
    [ObservableProperty] private string _notaNueva = string.Empty;
    [ObservableProperty] private string _filtro = string.Empty;

    public bool HaySeleccion => Seleccionado is not null;

    /// <summary>
    /// Complete library as last read from the service; the filter never changes it, only what is
    /// copied into Snapshots.
    /// </summary>
    private readonly List<Snapshot> _todos = [];

    public override async Task ActivarAsync()
    {
        if (_cargado) return;
        // Set before the first await, so an activation that arrives while loading is still running
        // returns at once instead of loading twice.
        _cargado = true;
        IReadOnlyList<SavedConnection> lista = await _conexiones.GetAllAsync().ConfigureAwait(true);
        Conexiones.Clear();
        foreach (SavedConnection c in lista) Conexiones.Add(c);
        // Keeps an existing choice. Assigning a value fires OnConexionSeleccionadaChanged, which
        // loads that connection's databases. With no saved connections it stays null.
        ConexionSeleccionada ??= Conexiones.FirstOrDefault();
        await RecargarAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Not awaited; CargarBasesAsync catches its own exceptions and shows them in MensajeError.
    /// </summary>
    partial void OnConexionSeleccionadaChanged(SavedConnection? value)
        => _ = CargarBasesAsync();

    private async Task CargarBasesAsync()
    {
        if (ConexionSeleccionada is null) return;
        try
        {
            IReadOnlyList<string> dbs = await _metadatos.GetDatabasesAsync(
                _constructor.Build(ConexionSeleccionada), false).ConfigureAwait(true);
            BasesDisponibles.Clear();
            foreach (string db in dbs) BasesDisponibles.Add(db);
            // Prefers the database stored on the connection, even if it is not among those listed.
            // Otherwise it takes the first listed, or null when the server returns none.
            BaseSeleccionada = ConexionSeleccionada.BaseDatos ?? dbs.FirstOrDefault();
        }
        catch (Exception ex) { MensajeError = ex.Message; }
    }

    [RelayCommand]
    private async Task RecargarAsync()
    {
        await EjecutarAsync("Leyendo la biblioteca", (_, ct) => LeerBibliotecaAsync(ct)).ConfigureAwait(true);
    }

    /// <summary>Lee la biblioteca y la muestra con el filtro actual (dentro de la operación en curso,
    /// para no borrar su mensaje).</summary>
    private async Task LeerBibliotecaAsync(CancellationToken ct)
    {
        IReadOnlyList<Snapshot> lista = await _snapshots.GetLibraryAsync(ct).ConfigureAwait(true);
        _todos.Clear();
        _todos.AddRange(lista);
        AplicarFiltro();
    }

    /// <summary>
    /// Runs on every change of Filtro and filters the in-memory _todos without calling the service
    /// again.
    /// </summary>
    partial void OnFiltroChanged(string value) => AplicarFiltro();

    private void AplicarFiltro()
    {
        Snapshots.Clear();
        // Trimming makes a filter of only spaces count as empty, which shows the whole library. A
        // text such as " ventas " matches any snapshot whose name, database or server contains
        // "ventas", ignoring case under the current culture.
        string texto = Filtro.Trim();
        foreach (Snapshot s in string.IsNullOrEmpty(texto) ? _todos
            : _todos.Where(s => s.Nombre.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                || s.BaseDatos.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                || s.Servidor.Contains(texto, StringComparison.CurrentCultureIgnoreCase)).ToList())
            Snapshots.Add(s);
    }

    [RelayCommand]
    private async Task CrearAsync()
    {
        // Checked before EjecutarAsync, so an incomplete choice only sets an error message and
        // never starts an operation.
        if (ConexionSeleccionada is null || string.IsNullOrWhiteSpace(BaseSeleccionada))
        { MensajeError = "Elige la conexión y la base de datos."; return; }

        await EjecutarAsync("Creando el snapshot", async (progreso, ct) =>
        {
            string cadena = _constructor.Build(ConexionSeleccionada, BaseSeleccionada);
            // The file name is the database name plus the current time to the minute. For base
            // "Ventas" at 14:05 it ends in "_1405.dacpac". SanitizeFileName is applied to the
            // whole name, database part included.
            string archivo = Path.Combine(_rutas.CarpetaSnapshots,
                AppPaths.SanitizeFileName($"{BaseSeleccionada}_{DateTimeOffset.Now:yyyy-MM-dd_HHmm}.dacpac"));
            // A blank name falls back to the database and the creation time; a blank note is
            // passed on as null.
            string nombre = string.IsNullOrWhiteSpace(NombreNuevo)
                ? $"{BaseSeleccionada} {DateTimeOffset.Now:yyyy-MM-dd HH:mm}" : NombreNuevo;
            Snapshot creado = await _snapshots.CreateAsync(cadena, BaseSeleccionada, archivo, nombre,
                string.IsNullOrWhiteSpace(NotaNueva) ? null : NotaNueva, false, progreso, ct).ConfigureAwait(true);
            // Reached only if CreateAsync succeeds, so after a failure the typed name and note
            // stay in place for a retry.
            NombreNuevo = string.Empty; NotaNueva = string.Empty;
            MensajeExito = $"Snapshot creado: {creado.TamanoLegible}";
            await LeerBibliotecaAsync(ct).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ImportarAsync()
    {
        string? ruta = await _dialogos.OpenFileAsync("Importar snapshot",
            FiltrosArchivo.Dacpac).ConfigureAwait(true);
        // The dialog returns null when cancelled, and nothing happens.
        if (ruta is null) return;
        await EjecutarAsync("Leyendo el snapshot", async (_, ct) =>
        {
            // The file's metadata is read first and then recorded in the library, so a file that
            // cannot be read never adds an entry.
            Snapshot metadatos = await _snapshots.ReadMetadataAsync(ruta, ct).ConfigureAwait(true);
            await _snapshots.SaveToLibraryAsync(metadatos, ct).ConfigureAwait(true);
            MensajeExito = $"Snapshot agregado: {metadatos.Nombre}";
            await LeerBibliotecaAsync(ct).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task EliminarAsync()
    {
        if (Seleccionado is null) return;
        if (!await _dialogos.ConfirmAsync("Eliminar snapshot",
            $"¿Quitar '{Seleccionado.Nombre}' de la biblioteca?\n\n" +
            "Si el archivo está dentro de la carpeta de snapshots de la aplicación, también se borrará del disco.",
            "Eliminar").ConfigureAwait(true)) return;
        // Runs outside EjecutarAsync, so a failure here is not reported through the operation
        // messages.
        await _snapshots.RemoveFromLibraryAsync(Seleccionado.Id, borrarArchivo: true).ConfigureAwait(true);
        await RecargarAsync().ConfigureAwait(true);
        // Cleared after the reload so the delete and compare commands no longer point at the
        // removed entry.
        Seleccionado = null;
    }

    [RelayCommand]
    private async Task CompararConBaseVivaAsync()
    {
        if (Seleccionado is null || ConexionSeleccionada is null || string.IsNullOrWhiteSpace(BaseSeleccionada))
        { MensajeError = "Elige un snapshot y la base de datos a comparar."; return; }
        // Origin is the snapshot and destination the live database, so the comparison shows how
        // the database differs from the stored version.
        ComparisonProject proyecto = new()
        {
            Nombre = $"{Seleccionado.Nombre} vs {BaseSeleccionada}",
            Tipo = ProjectKind.Esquema,
            Origen = SchemaSource.FromDacpac(Seleccionado.RutaArchivo),
            Destino = SchemaSource.FromDatabase(_constructor.Build(ConexionSeleccionada, BaseSeleccionada), BaseSeleccionada),
        };
        await AbrirComparacionAsync(proyecto, Seleccionado.Nombre, $"{ConexionSeleccionada.Servidor}:{BaseSeleccionada}").ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CompararSnapshotsAsync()
    {
        if (Seleccionado is null || SegundoSeleccionado is null)
        { MensajeError = "Elige dos snapshots para comparar."; return; }
        ComparisonProject proyecto = new()
        {
            Nombre = $"{Seleccionado.Nombre} vs {SegundoSeleccionado.Nombre}",
            Tipo = ProjectKind.Esquema,
            Origen = SchemaSource.FromDacpac(Seleccionado.RutaArchivo),
            Destino = SchemaSource.FromDacpac(SegundoSeleccionado.RutaArchivo),
        };
        await AbrirComparacionAsync(proyecto, Seleccionado.Nombre, SegundoSeleccionado.Nombre).ConfigureAwait(true);
    }

    /// <summary>
    /// Revierte una base de datos a la versión de un <em>snapshot</em>. La función se
    /// implementa reutilizando la comparación: origen = snapshot,
    /// destino = la base a revertir. El <em>script</em> resultado se revisa en el
    /// comparador antes de aplicarse — la aplicación no revierte nada por sí sola.
    /// </summary>
    [RelayCommand]
    private async Task RevertirAVersionAsync()
    {
        // With no snapshot selected it returns silently. A missing connection or database gets a
        // message instead.
        if (Seleccionado is null) return;
        if (ConexionSeleccionada is null || string.IsNullOrWhiteSpace(BaseSeleccionada))
        { MensajeError = "Elige la conexión y la base de datos que quieres revertir."; return; }
        if (!await _dialogos.ConfirmAsync("Revertir a una versión anterior",
            $"Se comparará el snapshot '{Seleccionado.Nombre}' " +
            $"({Seleccionado.FechaCreacion:yyyy-MM-dd HH:mm}) contra la base " +
            $"'{BaseSeleccionada}' y se generará el script para devolverla a ese estado.\n\n" +
            "El script NO se aplica solo: lo revisarás antes de ejecutarlo.",
            "Generar script de reversión").ConfigureAwait(true)) return;
        // This is the only command here that sets OpcionesEsquema, using Mirror; the other
        // comparisons keep the project's default options.
        ComparisonProject proyecto = new()
        {
            Nombre = $"Revertir {BaseSeleccionada} a {Seleccionado.Nombre}",
            Tipo = ProjectKind.Esquema,
            Origen = SchemaSource.FromDacpac(Seleccionado.RutaArchivo),
            Destino = SchemaSource.FromDatabase(_constructor.Build(ConexionSeleccionada, BaseSeleccionada), BaseSeleccionada),
            OpcionesEsquema = SchemaComparisonOptions.Mirror(),
        };
        // The origin label includes the snapshot's creation date, so the revert tab shows which
        // version it targets.
        await AbrirComparacionAsync(proyecto, $"{Seleccionado.Nombre} ({Seleccionado.FechaCreacion:yyyy-MM-dd})",
            $"{ConexionSeleccionada.Servidor}:{BaseSeleccionada}").ConfigureAwait(true);
    }

    private async Task AbrirComparacionAsync(ComparisonProject proyecto, string origen, string destino)
    {
        // ActivatorUtilities passes _principal explicitly and resolves the other constructor
        // parameters from _servicios.
        SchemaCompareViewModel vm = ActivatorUtilities.CreateInstance<SchemaCompareViewModel>(_servicios, _principal);
        // Configured before the tab is opened so it appears with its project and labels, and the
        // comparison starts only after the tab is showing.
        vm.Configurar(proyecto, origen, destino);
        _principal.AbrirDocumento(vm);
        await vm.CompararAsync().ConfigureAwait(true);
    }
}

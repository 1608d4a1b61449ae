/*
 * View model for a data comparison document. Configurar sets the project that CompararAsync reads;
 * until it is called, a freshly constructed project is used. CompararAsync runs the comparison
 * engine inside EjecutarAsync, stores the DataCompareResult and derives the summary totals. The
 * table grid Tablas is rebuilt from that stored result whenever Filtro changes. The selected table
 * drives Filas and Columnas, which are also rebuilt when Busqueda or FiltroFilas change. Script
 * generation, the HTML report and the CSV export all read the stored result or the rows currently
 * shown, and the script is opened through the main window view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Progress;
using NorveDor.Core.Projects;
using NorveDor.Core.Utils;
using Serilog;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Documento de <b>comparación de datos</b>: muestra, por tabla, las filas que están en
/// un lado y no en el otro o cuyos valores difieren.
/// </summary>
public sealed partial class DataCompareViewModel : DocumentViewModel
{
    /// <summary>
    /// Main window view model, used here only to open the generated script in a new tab.
    /// </summary>
    private readonly MainWindowViewModel _principal;
    private readonly ITableMatcher _emparejador;
    private readonly IDataComparer _comparador;
    private readonly IDataScriptGenerator _generador;
    private readonly IMetadataReader _metadatos;
    private readonly IReportGenerator _reportes;
    private readonly IDialogService _dialogos;

    /// <summary>
    /// Last comparison result, null until CompararAsync completes; the table list, script
    /// generation and report all read it, and each of those returns early while it is null.
    /// </summary>
    private DataCompareResult? _resultado;
    /// <summary>
    /// Supplies connections, the table list and options; Configurar replaces it, and CompararAsync
    /// writes discovered tables back into it.
    /// </summary>
    private ComparisonProject _proyecto = new();

    public DataCompareViewModel(
        MainWindowViewModel principal,
        ITableMatcher emparejador,
        IDataComparer comparador,
        IDataScriptGenerator generador,
        IMetadataReader metadatos,
        IReportGenerator reportes,
        IDialogService dialogos)
    {
        _principal = principal;
        _emparejador = emparejador;
        _comparador = comparador;
        _generador = generador;
        _metadatos = metadatos;
        _reportes = reportes;
        _dialogos = dialogos;

        // Fixed tab color, icon and default title; Configurar later replaces the title with one
        // naming both sides.
        ColorPestana = "#43A047";
        Icono = "📋";
        Titulo = "Comparación de datos";
    }

    /// <summary>Tablas con diferencias encontradas (la grilla superior).</summary>
    public ObservableCollection<TableResultViewModel> Tablas { get; } = [];

    /// <summary>Filas de la tabla elegida en la grilla superior.</summary>
    public ObservableCollection<DataRowViewModel> Filas { get; } = [];

    /// <summary>Nombres de las columnas que se muestran para cada fila.</summary>
    public ObservableCollection<string> Columnas { get; } = [];

    /// <summary>Cuántas columnas al inicio de cada fila son las de llave.</summary>
    public int ColumnasDeLlave { get; private set; }

    /// <summary>
    /// Assigning this runs the generated OnTablaSeleccionadaChanged hook, which rebuilds the rows
    /// of the new selection.
    /// </summary>
    [ObservableProperty] private TableResultViewModel? _tablaSeleccionada;
    [ObservableProperty] private string _descripcionOrigen = string.Empty;
    [ObservableProperty] private string _descripcionDestino = string.Empty;
    /// <summary>
    /// Filtro narrows the table grid by source name, Busqueda narrows the displayed rows by text,
    /// and FiltroFilas narrows them by difference state.
    /// </summary>
    [ObservableProperty] private string _filtro = string.Empty;
    [ObservableProperty] private string _busqueda = string.Empty;
    [ObservableProperty] private RowFilter _filtroFilas;
    [ObservableProperty] private bool _hayResultado;
    [ObservableProperty] private int _tablasConDiferencias;
    [ObservableProperty] private long _totalSoloEnOrigen;
    [ObservableProperty] private long _totalDiferentes;
    [ObservableProperty] private long _totalSoloEnDestino;
    [ObservableProperty] private long _totalIguales;
    [ObservableProperty] private int _tablasConError;

    /// <summary>
    /// Counts displayed lines, not differences: a changed row contributes two lines, so 3 changed
    /// rows show as 6 línea(s).
    /// </summary>
    public string TextoDetalle => TablaSeleccionada is null
        ? "Selecciona una tabla para ver sus filas."
        : $"{Filas.Count} línea(s) · {TablaSeleccionada.Tabla}";

    // ------------------------------------------------------------------
    // Configuración
    // ------------------------------------------------------------------
    public void Configurar(ComparisonProject proyecto, string origen, string destino)
    {
        _proyecto = proyecto;
        DescripcionOrigen = origen;
        DescripcionDestino = destino;
        // For example, origen "A" and destino "B" give the tab title "CD: A - B".
        Titulo = "CD: " + origen + " - " + destino;
        Descripcion = "Comparación de datos · " + origen + " → " + destino;
    }

    // ------------------------------------------------------------------
    // Comparación
    // ------------------------------------------------------------------
    [RelayCommand]
    public async Task CompararAsync()
    {
        // EjecutarAsync supplies the progress sink and cancellation token, and the exceptions
        // thrown below are raised inside it.
        await EjecutarAsync("Comparando datos", async (IProgress<OperationProgress>? progreso, CancellationToken ct) =>
        {
            // A side given as a .dacpac has no connection string, and a data comparison needs live
            // rows from both sides.
            var cadenaOrigen = _proyecto.Origen.CadenaConexion
                ?? throw new InvalidOperationException(
                    "La comparación de datos necesita una base de datos de origen, no un .dacpac.");
            var cadenaDestino = _proyecto.Destino.CadenaConexion
                ?? throw new InvalidOperationException(
                    "La comparación de datos necesita una base de datos de destino, no un .dacpac.");

            // Table discovery runs only when the project has no table list yet; saving the list
            // back means later runs reuse it instead of discovering again.
            var tablas = _proyecto.TablasDatos;
            if (tablas.Count == 0)
            {
                // Si todavía no se eligieron las tablas, se sugieren todas las que
                // coinciden entre los dos lados.
                tablas = (await _emparejador.DiscoverAsync(
                    cadenaOrigen, _proyecto.Origen.BaseDatos,
                    cadenaDestino, _proyecto.Destino.BaseDatos,
                    progreso, ct).ConfigureAwait(true)).ToList();
                _proyecto.TablasDatos = tablas;
            }

            // ConfigureAwait(true) resumes on the captured context, which the following lines need
            // because they set bound properties and collections.
            var resultado = await _comparador.CompareAsync(
                cadenaOrigen, _proyecto.Origen.BaseDatos,
                cadenaDestino, _proyecto.Destino.BaseDatos,
                tablas, _proyecto.OpcionesDatos, progreso, ct).ConfigureAwait(true);

            _resultado = resultado;
            HayResultado = true;
            TablasConDiferencias = resultado.TablasConDiferencias;
            TablasConError = resultado.TablasConError;
            // Per-table counts are summed into long totals across every compared table, including
            // tables without differences.
            TotalIguales = resultado.Tablas.Sum(t => t.FilasIguales);
            TotalSoloEnOrigen = resultado.Tablas.Sum(t => t.FilasSoloEnOrigen);
            TotalDiferentes = resultado.Tablas.Sum(t => t.FilasDistintas);
            TotalSoloEnDestino = resultado.Tablas.Sum(t => t.FilasSoloEnDestino);

            // This runs after _resultado is assigned because ReconstruirTablas reads the stored
            // result.
            ReconstruirTablas();
            MensajeExito = resultado.SonIguales
                ? "Los datos coinciden en todas las tablas comparadas."
                : $"{resultado.TotalDiferencias} fila(s) con diferencias "
                  + $"en {resultado.TablasConDiferencias} tabla(s).";
        }).ConfigureAwait(true);
    }

    private void ReconstruirTablas()
    {
        // Clearing first means a null result leaves an empty grid.
        Tablas.Clear();
        if (_resultado is null)
        {
            return;
        }

        // Tables are filtered by a case-insensitive substring of the source name and ordered by
        // most differences, then by name. For example, X with 0 differences and Y and Z with 5
        // each come out as Y, Z, X.
        var texto = Filtro.Trim();
        foreach (var tabla in _resultado.Tablas
                     .Where(t => string.IsNullOrEmpty(texto)
                                 || t.Configuracion.NombreOrigen.Contains(
                                     texto, StringComparison.CurrentCultureIgnoreCase))
                     .OrderByDescending(t => t.TotalDiferencias)
                     .ThenBy(t => t.Configuracion.NombreOrigen, StringComparer.CurrentCultureIgnoreCase))
        {
            // Each row view model gets ActualizarSeleccion as a callback so it can refresh
            // TextoDetalle. Only the tables shown here are later consulted by GenerarScriptAsync,
            // so tables hidden by Filtro contribute no include flags.
            Tablas.Add(new TableResultViewModel(tabla, ActualizarSeleccion));
        }

        // The selection falls on the first table with differences, otherwise the first table,
        // otherwise null; assigning it triggers the row rebuild.
        TablaSeleccionada = Tablas.FirstOrDefault(t => t.TotalDiferencias > 0)
                            ?? Tablas.FirstOrDefault();
    }

    private void ActualizarSeleccion()
    {
        // TextoDetalle is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(TextoDetalle));
    }

    // ------------------------------------------------------------------
    // Filas y filtros
    // ------------------------------------------------------------------

    partial void OnTablaSeleccionadaChanged(TableResultViewModel? value)
    {
        ReconstruirFilas();
    }

    partial void OnFiltroChanged(string value)
    {
        ReconstruirTablas();
    }

    partial void OnBusquedaChanged(string value)
    {
        ReconstruirFilas();
    }

    partial void OnFiltroFilasChanged(RowFilter value)
    {
        ReconstruirFilas();
    }

    private void ReconstruirFilas()
    {
        // Both collections are cleared before the null check, so deselecting a table empties the
        // detail grid.
        Filas.Clear();
        Columnas.Clear();

        var tabla = TablaSeleccionada?.Resultado;
        if (tabla is null)
        {
            // Raised even when there is no table, so the placeholder text replaces the old count.
            OnPropertyChanged(nameof(TextoDetalle));
            return;
        }

        var llave = tabla.Configuracion.ColumnasLlave;
        // Key columns always come first in Columnas; this count lets the view tell them apart from
        // the compared columns.
        ColumnasDeLlave = llave.Count;
        foreach (var columna in llave.Concat(tabla.ColumnasComparadas))
        {
            Columnas.Add(columna);
        }

        var texto = Busqueda.Trim();
        foreach (var diferencia in tabla.Diferencias)
        {
            // The state filter applies per difference, but the text search applies per displayed
            // line. A changed row can therefore show only its source line when only the source
            // values contain the text.
            if (!PasaElFiltro(diferencia.Estado))
            {
                continue;
            }

            // Cada diferencia entregada por el motor se muestra con sus filas reales: la
            // que está en un lado va sola, y cuando los valores difieren el cambio se
            // muestra como dos filas seguidas, la del origen y la del destino.
            foreach (var fila in Desglosar(diferencia, llave.Count))
            {
                if (texto.Length <= 0 || Coincide(fila, texto))
                {
                    Filas.Add(fila);
                }
            }
        }

        OnPropertyChanged(nameof(TextoDetalle));
    }

    /// <summary>
    /// Each difference is expanded into displayed lines, with "A" marking the source side and "B"
    /// the destination side.
    /// </summary>
    private static IEnumerable<DataRowViewModel> Desglosar(RowDifference diferencia, int columnasLlave)
    {
        // Los índices de las columnas distintas vienen relativos a las columnas
        // comparadas; aquí se ubican a partir de la primera columna real de la fila.
        var distintas = diferencia.ColumnasDistintas.Select(i => i + columnasLlave).ToList();

        switch (diferencia.Estado)
        {
            case DifferenceState.SoloEnOrigen:
                yield return new DataRowViewModel(
                    diferencia, "A",
                    Unir(diferencia.Llave, diferencia.ValoresOrigen), []);
                break;
            case DifferenceState.SoloEnDestino:
                yield return new DataRowViewModel(
                    diferencia, "B",
                    Unir(diferencia.Llave, diferencia.ValoresDestino), []);
                break;
            case DifferenceState.Diferente:
                yield return new DataRowViewModel(
                    diferencia, "A",
                    Unir(diferencia.Llave, diferencia.ValoresOrigen), distintas);
                yield return new DataRowViewModel(
                    diferencia, "B",
                    Unir(diferencia.Llave, diferencia.ValoresDestino), distintas);
                break;
            // Any other state is shown once, with no side label and the source values.
            default:
                yield return new DataRowViewModel(
                    diferencia, string.Empty,
                    Unir(diferencia.Llave, diferencia.ValoresOrigen), []);
                break;
        }
    }

    /// <summary>
    /// Prepends the key values to the row values; when there are no row values, the key array
    /// itself is returned.
    /// </summary>
    private static object?[] Unir(object?[] llave, object?[]? valores)
    {
        if (valores is null)
        {
            return llave;
        }

        var todo = new object?[llave.Length + valores.Length];
        Array.Copy(llave, todo, llave.Length);
        Array.Copy(valores, 0, todo, llave.Length, valores.Length);
        return todo;
    }

    /// <summary>
    /// Any filter value other than the three listed shows every state.
    /// </summary>
    private bool PasaElFiltro(DifferenceState estado) => FiltroFilas switch
    {
        RowFilter.Diferentes => estado == DifferenceState.Diferente,
        RowFilter.SoloEnOrigen => estado == DifferenceState.SoloEnOrigen,
        RowFilter.SoloEnDestino => estado == DifferenceState.SoloEnDestino,
        _ => true,
    };

    /// <summary>
    /// A line matches when any non-null value's text contains the search text, ignoring case under
    /// the current culture; null values never match.
    /// </summary>
    private static bool Coincide(DataRowViewModel linea, string texto)
    {
        return linea.Valores.Any(v =>
            v?.ToString()?.Contains(texto, StringComparison.CurrentCultureIgnoreCase) == true);
    }

    // ------------------------------------------------------------------
    // Selección y comandos
    // ------------------------------------------------------------------
    [RelayCommand]
    private void MarcarTodo()
    {
        foreach (var tabla in Tablas)
        {
            // Only categories that have rows are marked, so a table with no destination-only rows
            // keeps IncluirSoloEnDestino off.
            tabla.IncluirSoloEnOrigen = tabla.SoloEnOrigen > 0;
            tabla.IncluirDiferentes = tabla.Diferentes > 0;
            tabla.IncluirSoloEnDestino = tabla.SoloEnDestino > 0;
        }

        // Only rows whose SePuedeIncluir is true are marked; unmarking below clears every row.
        foreach (var fila in Filas.Where(f => f.SePuedeIncluir))
        {
            fila.Incluido = true;
        }
    }

    [RelayCommand]
    private void DesmarcarTodo()
    {
        foreach (var tabla in Tablas)
        {
            tabla.IncluirSoloEnOrigen = false;
            tabla.IncluirDiferentes = false;
            tabla.IncluirSoloEnDestino = false;
        }

        foreach (var fila in Filas)
        {
            fila.Incluido = false;
        }
    }

    [RelayCommand]
    private void CambiarFiltroFilas(string? nombre)
    {
        // The command parameter is an enum member name, parsed case-sensitively; null or unknown
        // names leave the filter unchanged.
        if (Enum.TryParse(nombre, out RowFilter filtro))
        {
            FiltroFilas = filtro;
        }
    }

    /// <summary>
    /// Genera el script de datos con las categorías marcadas y lo abre en una pestaña de
    /// SQL para que se revise antes de sincronizar.
    /// </summary>
    [RelayCommand]
    private async Task GenerarScriptAsync()
    {
        if (_resultado is null)
        {
            return;
        }

        // The options are cloned so the project's own options are not altered. The three flags
        // apply to the whole script: a category is generated when any shown table has it marked.
        var opciones = _proyecto.OpcionesDatos.Clone();
        opciones.GenerarInsert = Tablas.Any(t => t.IncluirSoloEnOrigen);
        opciones.GenerarUpdate = Tablas.Any(t => t.IncluirDiferentes);
        opciones.GenerarDelete = Tablas.Any(t => t.IncluirSoloEnDestino);

        // Checked before EjecutarAsync, so the message shows without starting an operation.
        if (!opciones.GenerarInsert && !opciones.GenerarUpdate && !opciones.GenerarDelete)
        {
            await _dialogos.ShowMessageAsync("Nada que generar",
                "No hay ninguna categoría marcada en la grilla de tablas.").ConfigureAwait(true);
            return;
        }

        await EjecutarAsync("Generando el script de datos", async (IProgress<OperationProgress>? progreso, CancellationToken ct) =>
        {
            // Se ordenan los cambios según las dependencias del destino para que no
            // fallen por restricciones de integridad referencial.
            IReadOnlyList<string>? orden = null;
            // If the dependency order cannot be read, the failure is only logged and the generator
            // receives a null order, so generation still proceeds.
            try
            {
                // The destination connection string is asserted non-null; CompararAsync already
                // required it to produce the stored result.
                orden = await _metadatos.GetTablesInDependencyOrderAsync(
                    _proyecto.Destino.CadenaConexion!, _proyecto.Destino.BaseDatos, ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo calcular el orden de dependencias");
            }

            var script = await _generador.GenerateAsync(_resultado, opciones, orden, progreso, ct)
                                         .ConfigureAwait(true);
            // The destination connection and database are passed along with the script so the new
            // SQL tab targets the destination.
            _principal.AbrirScript(script, DescripcionOrigen, DescripcionDestino,
                _proyecto.Destino.CadenaConexion, _proyecto.Destino.BaseDatos);
        }).ConfigureAwait(true);
    }

    /// <summary>Exporta el reporte HTML de las diferencias de datos.</summary>
    [RelayCommand]
    private async Task ExportarReporteAsync()
    {
        if (_resultado is null)
        {
            return;
        }

        // The name combines the destination description and a local timestamp, and invalid
        // file-name characters are replaced with '_'.
        var nombre = AppPaths.SanitizeFileName(
            $"datos_{DescripcionDestino}_{DateTimeOffset.Now:yyyyMMdd_HHmm}.html", '_');
        var ruta = await _dialogos.SaveFileAsync("Guardar reporte", nombre, [FiltrosArchivo.Html])
                                  .ConfigureAwait(true);
        // A null path means the save dialog was dismissed.
        if (ruta is null)
        {
            return;
        }

        await EjecutarAsync("Generando el reporte", async (IProgress<OperationProgress>? _, CancellationToken ct) =>
        {
            // The report is built from the full stored result, not from the filtered grids.
            var html = _reportes.BuildDataReport(_resultado);
            await _reportes.WriteAsync(html, ruta, ct).ConfigureAwait(true);
            MensajeExito = "Reporte guardado en " + ruta;
        }).ConfigureAwait(true);
    }

    /// <summary>Exporta a CSV el detalle de la tabla seleccionada.</summary>
    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        // The export writes only the lines currently in Filas, so the table, state and search
        // filters all apply.
        if (TablaSeleccionada is null || Filas.Count == 0)
        {
            return;
        }

        var nombre = AppPaths.SanitizeFileName(TablaSeleccionada.TablaOrigen + "_diferencias.csv", '_');
        var ruta = await _dialogos.SaveFileAsync("Exportar el detalle a CSV", nombre, [FiltrosArchivo.Csv])
                                  .ConfigureAwait(true);
        if (ruta is null)
        {
            return;
        }

        await EjecutarAsync("Exportando el detalle", async (IProgress<OperationProgress>? _, CancellationToken ct) =>
        {
            var csv = new StringBuilder();
            // Values are separated by semicolons; the header adds Lado and Estado before the
            // escaped column names.
            csv.AppendLine("Lado;Estado;" + string.Join(";", Columnas.Select(QueryEditorViewModel.EscaparCsv)));
            foreach (var fila in Filas)
            {
                csv.Append(fila.Lado).Append(';').Append(fila.Estado).Append(';');
                // Null values are written as the literal text NULL, and every value is escaped the
                // same way as in the query editor.
                csv.AppendLine(string.Join(";", fila.Valores.Select(v => QueryEditorViewModel.EscaparCsv(v?.ToString() ?? "NULL"))));
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(ruta, csv.ToString(), new UTF8Encoding(true), ct).ConfigureAwait(true);
            MensajeExito = "Detalle exportado a " + ruta;
        }).ConfigureAwait(true);
    }
}

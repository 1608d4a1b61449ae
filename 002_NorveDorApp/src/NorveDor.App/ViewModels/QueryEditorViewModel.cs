/*
 * Backs a query editor tab. On first activation it loads the saved connections. Picking a
 * connection fills the database list, and picking a database fills an autocompletion list with
 * table and column names. Running sends either the selected text or the whole editor text to the
 * script executor, then copies its result sets, messages, affected rows and timing into bindable
 * properties. The selected result set can be exported to a semicolon-separated CSV or an xlsx
 * workbook through ClosedXML, and the editor text can be opened from or saved to a file.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;
using NorveDor.Core.Utils;
using Serilog;

namespace NorveDor.App.ViewModels;

/// <summary>Editor de consultas: escribes SQL contra una conexión y muestras los resultados.</summary>
public sealed partial class QueryEditorViewModel : DocumentViewModel
{
    private readonly IScriptExecutor _ejecutor;
    private readonly IConnectionRepository _conexiones;
    private readonly IConnectionStringBuilder _constructor;
    private readonly IMetadataReader _metadatos;
    private readonly IDialogService _dialogos;
    private readonly SettingsService _preferencias;
    /// <summary>
    /// Static, so it is shared by every editor instance and numbers their tab titles; the
    /// pre-increment makes the first tab "Consulta 1".
    /// </summary>
    private static int _contador;
    /// <summary>
    /// Makes ActivarAsync load the connection list only once per editor.
    /// </summary>
    private bool _cargado;

    [ObservableProperty] private string _consulta = string.Empty;
    [ObservableProperty] private string _seleccion = string.Empty;
    [ObservableProperty] private SavedConnection? _conexionSeleccionada;
    [ObservableProperty] private string? _baseSeleccionada;
    [ObservableProperty] private ResultSetViewModel? _resultadoSeleccionado;
    [ObservableProperty] private string _textoResumen = "Listo";
    [ObservableProperty] private long _filasAfectadas;
    [ObservableProperty] private TimeSpan _duracion;

    public ObservableCollection<SavedConnection> Conexiones { get; } = [];
    public ObservableCollection<string> BasesDisponibles { get; } = [];
    public ObservableCollection<ResultSetViewModel> Resultados { get; } = [];
    public ObservableCollection<string> Mensajes { get; } = [];
    public ObservableCollection<string> Sugerencias { get; } = [];

    public QueryEditorViewModel(
        MainWindowViewModel principal, IScriptExecutor ejecutor, IConnectionRepository conexiones,
        IConnectionStringBuilder constructor, IMetadataReader metadatos, IDialogService dialogos, SettingsService preferencias)
    {
        _ejecutor = ejecutor;
        _conexiones = conexiones;
        _constructor = constructor;
        _metadatos = metadatos;
        _dialogos = dialogos;
        _preferencias = preferencias;
        Titulo = $"Consulta {++_contador}";
        Descripcion = "Editor de consultas";
        ColorPestana = "#8E24AA";
        Icono = "📝";
    }

    public override async Task ActivarAsync()
    {
        // The flag is set before the await, so a second activation during the load returns at once
        // instead of loading twice.
        if (_cargado) return;
        _cargado = true;
        var lista = await _conexiones.GetAllAsync().ConfigureAwait(true);
        Conexiones.Clear();
        foreach (var c in lista) Conexiones.Add(c);
        // The ??= keeps a connection already chosen; assigning a new one fires
        // OnConexionSeleccionadaChanged, which starts loading databases.
        ConexionSeleccionada ??= Conexiones.FirstOrDefault();
    }

    /// <summary>
    /// Both loaders run without being awaited, so each one catches its own exceptions. Setting the
    /// connection reloads the databases, which sets the database, which reloads the suggestions.
    /// </summary>
    partial void OnConexionSeleccionadaChanged(SavedConnection? value) => _ = CargarBasesAsync();
    partial void OnBaseSeleccionadaChanged(string? value) => _ = CargarSugerenciasAsync();

    private async Task CargarBasesAsync()
    {
        if (ConexionSeleccionada is null) return;
        try
        {
            // The string is built without the selected database, since the database list is what
            // is being fetched here.
            var cadena = _constructor.Build(ConexionSeleccionada, string.Empty);
            var bases = await _metadatos.GetDatabasesAsync(cadena, false).ConfigureAwait(true);
            BasesDisponibles.Clear();
            foreach (var b in bases) BasesDisponibles.Add(b);
            // Prefers the connection's stored database when the server lists it, otherwise the
            // first listed one, or null when the list is empty. Assigning it triggers the
            // suggestion reload.
            BaseSeleccionada = ConexionSeleccionada.BaseDatos is not null && bases.Contains(ConexionSeleccionada.BaseDatos)
                ? ConexionSeleccionada.BaseDatos : bases.FirstOrDefault();
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
        }
    }

    private async Task CargarSugerenciasAsync()
    {
        if (ConexionSeleccionada is null || string.IsNullOrWhiteSpace(BaseSeleccionada)) return;
        try
        {
            var cadena = _constructor.Build(ConexionSeleccionada, string.Empty);
            var tablas = await _metadatos.GetTablesWithColumnsAsync(cadena, BaseSeleccionada).ConfigureAwait(true);
            // Clearing happens after the await, so a failed metadata call leaves the previous
            // suggestions in place.
            Sugerencias.Clear();
            foreach (var tabla in tablas)
            {
                // Each table's full name is followed by its column names; a column name shared by
                // several tables is added once per table.
                Sugerencias.Add(tabla.NombreCompleto);
                foreach (var columna in tabla.Columnas) Sugerencias.Add(columna.Nombre);
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged and not shown to the user, because suggestions are
            // optional.
            Log.Warning(ex, "No se pudieron cargar las sugerencias de autocompletado");
        }
    }

    [RelayCommand]
    private async Task EjecutarConsultaAsync()
    {
        if (ConexionSeleccionada is null)
        {
            MensajeError = "Elige una conexión.";
            return;
        }

        // A selection that has non-whitespace text takes precedence, so only the highlighted part
        // of the script runs.
        var texto = string.IsNullOrWhiteSpace(Seleccion) ? Consulta : Seleccion;
        if (string.IsNullOrWhiteSpace(texto)) return;

        await EjecutarAsync("Ejecutando la consulta", async (progreso, ct) =>
        {
            // Old results stay visible until the run actually starts inside the progress wrapper.
            Resultados.Clear();
            Mensajes.Clear();
            // Unlike the metadata loaders, the query runs against the selected database.
            var cadena = _constructor.Build(ConexionSeleccionada, BaseSeleccionada);
            // The row cap comes from the user settings, and the command timeout comes from the
            // connection.
            var resultado = await _ejecutor.ExecuteQueryAsync(
                cadena, texto, _preferencias.Actual.MaximoFilasConsulta,
                ConexionSeleccionada.TiempoEsperaComando, progreso, ct).ConfigureAwait(true);

            int n = 0;
            // Result sets are numbered from 1, so three sets become 1, 2 and 3.
            foreach (var rs in resultado.Resultados)
                Resultados.Add(new ResultSetViewModel(rs, ++n));
            ResultadoSeleccionado = Resultados.FirstOrDefault();

            foreach (var m in resultado.Mensajes) Mensajes.Add(m.Texto);
            FilasAfectadas = resultado.FilasAfectadas;
            Duracion = resultado.Duracion;
            if (resultado.Exito)
            {
                // For example, two batches, 1234 rows and 0.5 s give "Correcto · 2 lote(s) · 1,234
                // fila(s) afectadas · 0.50 s"; the N0 separator follows the current culture.
                TextoResumen = $"Correcto · {resultado.LotesEjecutados} lote(s) · {resultado.FilasAfectadas:N0} fila(s) afectadas · {resultado.Duracion.TotalSeconds:0.00} s";
                Mensajes.Add(TextoResumen);
            }
            else
            {
                TextoResumen = $"Error · {resultado.Duracion.TotalSeconds:0.00} s";
                // The message list always gets a line on failure, even when the executor reports
                // no error text.
                Mensajes.Add(resultado.Error ?? "Error desconocido.");
                MensajeError = resultado.Error;
            }
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        if (ResultadoSeleccionado is null) return;
        // The suggested name embeds the current local time as yyyyMMdd_HHmm.
        var ruta = await _dialogos.SaveFileAsync("Exportar a CSV", $"resultado_{DateTimeOffset.Now:yyyyMMdd_HHmm}.csv", FiltrosArchivo.Csv).ConfigureAwait(true);
        if (ruta is null) return;
        await EjecutarAsync("Exportando a CSV", async (_, ct) =>
        {
            var csv = new System.Text.StringBuilder();
            // The header row is the column names, escaped and joined by semicolons.
            csv.AppendLine(string.Join(";", ResultadoSeleccionado.Columnas.Select(EscaparCsv)));
            foreach (var fila in ResultadoSeleccionado.Filas)
                csv.AppendLine(string.Join(";", fila.Select(v => EscaparCsv(Texto(v)))));
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(ruta, csv.ToString(), new System.Text.UTF8Encoding(true), ct).ConfigureAwait(true);
            MensajeExito = "Exportado a " + ruta;
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        if (ResultadoSeleccionado is null) return;
        var ruta = await _dialogos.SaveFileAsync("Exportar a Excel", $"resultado_{DateTimeOffset.Now:yyyyMMdd_HHmm}.xlsx", FiltrosArchivo.Excel).ConfigureAwait(true);
        if (ruta is null) return;
        await EjecutarAsync("Exportando a Excel", async (_, _) =>
        {
            // The workbook is built on a thread pool thread; the cancellation token is discarded,
            // so this export cannot be cancelled once it starts.
            await Task.Run(() =>
            {
                using var libro = new XLWorkbook();
                var hoja = libro.Worksheets.Add("Resultado");
                // ClosedXML cells are 1-based, so the header goes in row 1 and Filas[0] lands in
                // row 2.
                for (int c = 0; c < ResultadoSeleccionado.Columnas.Count; c++)
                    hoja.Cell(1, c + 1).Value = ResultadoSeleccionado.Columnas[c];
                hoja.Row(1).Style.Font.Bold = true;
                for (int f = 0; f < ResultadoSeleccionado.Filas.Count; f++)
                {
                    var fila = ResultadoSeleccionado.Filas[f];
                    for (int c = 0; c < fila.Length; c++)
                        hoja.Cell(f + 2, c + 1).Value = XLCellValue.FromObject(fila[c]);
                }
                hoja.SheetView.FreezeRows(1);
                hoja.Columns().AdjustToContents(1, 200);
                libro.SaveAs(ruta);
            }).ConfigureAwait(true);
            MensajeExito = "Exportado a " + ruta;
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task AbrirArchivoAsync()
    {
        var ruta = await _dialogos.OpenFileAsync("Abrir script", FiltrosArchivo.Sql, FiltrosArchivo.Texto, FiltrosArchivo.Todos).ConfigureAwait(true);
        if (ruta is null) return;
        // Replaces the whole editor text, and the tab title becomes the file name including its
        // extension.
        Consulta = await File.ReadAllTextAsync(ruta).ConfigureAwait(true);
        Titulo = Path.GetFileName(ruta);
    }

    [RelayCommand]
    private async Task GuardarArchivoAsync()
    {
        // The suggested name is the tab title with ".sql" appended.
        var ruta = await _dialogos.SaveFileAsync("Guardar script", Titulo + ".sql", FiltrosArchivo.Sql).ConfigureAwait(true);
        if (ruta is null) return;
        // This is not wrapped in EjecutarAsync, so read or write exceptions go straight to the
        // command.
        await File.WriteAllTextAsync(ruta, Consulta, new System.Text.UTF8Encoding(true)).ConfigureAwait(true);
        MensajeExito = "Guardado en " + ruta;
    }

    /// <summary>
    /// Converts a cell for CSV: null becomes empty, bytes become a hex literal via SqlIdentifier,
    /// and formattable values use the invariant culture, so 1.5 is written as "1.5" in any locale.
    /// </summary>
    private static string Texto(object? valor) => valor switch
    {
        null => string.Empty,
        byte[] bytes => SqlIdentifier.ToHexLiteral(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => valor.ToString() ?? string.Empty
    };

    /// <summary>
    /// Quotes a value only when it contains a semicolon, a double quote or a newline, and doubles
    /// any inner quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string EscaparCsv(string valor)
    {
        if (!valor.Contains(';', StringComparison.Ordinal) && !valor.Contains('"', StringComparison.Ordinal) && !valor.Contains('\n', StringComparison.Ordinal))
            return valor;
        return "\"" + valor.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}

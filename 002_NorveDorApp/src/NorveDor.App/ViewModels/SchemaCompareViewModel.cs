/*
 * Drives a schema comparison screen: Configurar stores the project and the two source
 * descriptions, CompararAsync runs the comparer and keeps the full result in _todas, and
 * Reconstruir rebuilds the grouped, filtered rows from that list whenever the text filter or a
 * state flag changes. Selecting an object row fills the two script panes and spreads the object's
 * nested child differences into per-kind detail collections. GenerarScriptAsync turns the checked,
 * non-equal differences into a key set, records the unchecked ones on the project, and hands a
 * header-prefixed script plus an apply callback to the main window. Configurar should run before
 * CompararAsync, otherwise the comparison uses a freshly constructed project.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Projects;
using NorveDor.Core.Security;
using NorveDor.Core.Utils;
using NorveDor.App.Services;
using Serilog;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Pantalla de comparación de esquemas: el análogo de esquema de la vista de
/// comparación de datos. Aquí se ve qué difiere entre dos fuentes, se
/// seleccionan los objetos y se genera el script de sincronización (o se
/// aplica directamente).
/// </summary>
public sealed partial class SchemaCompareViewModel : DocumentViewModel
{
    /// <summary>
    /// Used only to open the generated script in its own tab together with the callback that
    /// applies it.
    /// </summary>
    private readonly MainWindowViewModel _principal;
    private readonly ISchemaComparer _comparador;
    private readonly ISnapshotService _snapshots;
    private readonly IReportGenerator _reportes;
    private readonly IDialogService _dialogos;
    private readonly SettingsService _preferencias;
    private readonly AppPaths _rutas;

    /// <summary>
    /// Replaced by Configurar; its ObjetosExcluidos list is read after each comparison and
    /// overwritten each time a script is generated.
    /// </summary>
    private ComparisonProject _proyecto = new();
    /// <summary>
    /// The complete, unfiltered result. Renglones is only a view over it, and the selection counts
    /// are computed here, so differences hidden by the filter still count as selected.
    /// </summary>
    private IReadOnlyList<SchemaDifference> _todas = Array.Empty<SchemaDifference>();

    /// <summary>Renglones ya agrupados por tipo de objeto, y filtrados.</summary>
    public ObservableCollection<DifferenceRowViewModel> Renglones { get; } = new();

    /// <summary>
    /// Every assignment runs OnRenglonSeleccionadoChanged, which refreshes the script panes and the
    /// detail sections.
    /// </summary>
    [ObservableProperty] private DifferenceRowViewModel? _renglonSeleccionado;
    [ObservableProperty] private string _descripcionOrigen = string.Empty;
    [ObservableProperty] private string _descripcionDestino = string.Empty;
    [ObservableProperty] private string _filtro = string.Empty;
    /// <summary>
    /// Equal objects start hidden; Configurar replaces this with the user's saved preference.
    /// </summary>
    [ObservableProperty] private bool _mostrarIguales;
    [ObservableProperty] private bool _mostrarSoloEnOrigen = true;
    [ObservableProperty] private bool _mostrarSoloEnDestino = true;
    [ObservableProperty] private bool _mostrarDiferentes = true;
    /// <summary>
    /// When false, differences that exist only in the destination are left out of the script even
    /// if checked, and every drop option of the cloned options is switched off.
    /// </summary>
    [ObservableProperty] private bool _permitirEliminar;
    /// <summary>
    /// Replaced on each comparison; its TotalDiferencias is the denominator of TextoSeleccion.
    /// </summary>
    [ObservableProperty] private ComparisonSummary _resumen = new(0, 0, 0, 0);
    [ObservableProperty] private bool _hayResultado;

    public SchemaCompareViewModel(
        MainWindowViewModel principal,
        ISchemaComparer comparador,
        ISnapshotService snapshots,
        IReportGenerator reportes,
        IDialogService dialogos,
        SettingsService preferencias,
        AppPaths rutas)
    {
        _principal = principal;
        _comparador = comparador;
        _snapshots = snapshots;
        _reportes = reportes;
        _dialogos = dialogos;
        _preferencias = preferencias;
        _rutas = rutas;
        ColorPestana = "#43A047";
        Icono = "⚖\uFE0F";
        Titulo = "Comparación de esquemas";
    }

    /// <summary>Cuántos objetos marcados hay (para mostrarlo en la barra).</summary>
    public int Seleccionados => _todas.Count(d => d.Incluido && d.Estado != DifferenceState.Igual);

    /// <summary>
    /// For example, 3 checked objects out of 10 differences gives "3 de 10 seleccionados".
    /// </summary>
    public string TextoSeleccion => $"{Seleccionados} de {Resumen.TotalDiferencias} seleccionados";

    /// <summary>La definición del objeto en el lado que solo existe en el origen.</summary>
    [ObservableProperty] private string _scriptOrigen = string.Empty;

    /// <summary>La definición del objeto en el lado que solo existe en el destino.</summary>
    [ObservableProperty] private string _scriptDestino = string.Empty;

    /// <summary>
    /// Las diferencias <b>de un objeto</b>, repartidas por clase: columnas por
    /// un lado, índices por otro, etc.
    ///
    /// No debe mezclarse con la lista de objetos: le dice al usuario *en qué*
    /// difieren una tabla, igual que dbForge le muestra "Propiedades y columnas"
    /// aparte de los scripts.
    /// </summary>
    public ObservableCollection<SchemaDifference> DetalleColumnas { get; } = new();
    public ObservableCollection<SchemaDifference> DetalleIndices { get; } = new();
    public ObservableCollection<SchemaDifference> DetalleRestricciones { get; } = new();
    public ObservableCollection<SchemaDifference> DetalleLlavesForaneas { get; } = new();
    public ObservableCollection<SchemaDifference> DetalleDisparadores { get; } = new();
    public ObservableCollection<SchemaDifference> DetalleOtros { get; } = new();

    // Los encabezados de las secciones llevan el total entre paréntesis
    // ("Columnas (4)"): deja explícito qué hay en cada sección sin obligar
    // a desplegarla.
    public string TituloColumnas => Encabezado("Columnas", DetalleColumnas.Count);
    public string TituloIndices => Encabezado("Índices", DetalleIndices.Count);
    public string TituloRestricciones => Encabezado("Restricciones", DetalleRestricciones.Count);
    public string TituloLlavesForaneas => Encabezado("Llaves foráneas", DetalleLlavesForaneas.Count);
    public string TituloDisparadores => Encabezado("Disparadores", DetalleDisparadores.Count);
    public string TituloOtros => Encabezado("Otros", DetalleOtros.Count);

    /// <summary>Devuelve "Columnas (4)" o simplemente "Columnas" cuando total es 0.</summary>
    private static string Encabezado(string texto, int total) => total == 0 ? texto : $"{texto} ({total})";

    /// <summary>
    /// value?.EsGrupo == false holds only for a non-null object row, so a group header or a cleared
    /// selection empties both panes.
    /// </summary>
    partial void OnRenglonSeleccionadoChanged(DifferenceRowViewModel? value)
    {
        ScriptOrigen = value?.EsGrupo == false ? value.Diferencia.ScriptOrigen : string.Empty;
        ScriptDestino = value?.EsGrupo == false ? value.Diferencia.ScriptDestino : string.Empty;
        RepartirDetalle(value);
    }

    /// <summary>
    /// Each of these hooks rebuilds the rows from _todas, so the row objects are recreated and the
    /// previous selection no longer refers to a displayed row.
    /// </summary>
    partial void OnFiltroChanged(string value) => Reconstruir();
    partial void OnMostrarIgualesChanged(bool value) => Reconstruir();
    partial void OnMostrarSoloEnOrigenChanged(bool value) => Reconstruir();
    partial void OnMostrarSoloEnDestinoChanged(bool value) => Reconstruir();
    partial void OnMostrarDiferentesChanged(bool value) => Reconstruir();

    /// <summary>
    /// All six sections are cleared first, so a group header or null leaves them empty instead of
    /// showing the previous object's details.
    /// </summary>
    private void RepartirDetalle(DifferenceRowViewModel? renglon)
    {
        DetalleColumnas.Clear();
        DetalleIndices.Clear();
        DetalleRestricciones.Clear();
        DetalleLlavesForaneas.Clear();
        DetalleDisparadores.Clear();
        DetalleOtros.Clear();

        if (renglon is not null && !renglon.EsGrupo)
        {
            foreach (var dif in Aplanar(renglon.Diferencia))
            {
                // Any kind other than these five, including nested kinds, lands in DetalleOtros.
                var destino = dif.Tipo switch
                {
                    Core.Models.SqlObjectType.Columna => DetalleColumnas,
                    Core.Models.SqlObjectType.Indice => DetalleIndices,
                    Core.Models.SqlObjectType.Restriccion => DetalleRestricciones,
                    Core.Models.SqlObjectType.LlaveForanea => DetalleLlavesForaneas,
                    Core.Models.SqlObjectType.Disparador => DetalleDisparadores,
                    _ => DetalleOtros
                };
                destino.Add(dif);
            }
        }

        // The Titulo properties are computed from the collection counts and have no notification
        // of their own, so they are raised here after every redistribution.
        OnPropertyChanged(nameof(TituloColumnas));
        OnPropertyChanged(nameof(TituloIndices));
        OnPropertyChanged(nameof(TituloRestricciones));
        OnPropertyChanged(nameof(TituloLlavesForaneas));
        OnPropertyChanged(nameof(TituloDisparadores));
        OnPropertyChanged(nameof(TituloOtros));
    }

    /// <summary>
    /// Los hijos de una diferencia y, recursivamente, los hijos de cada uno.
    /// </summary>
    private static IEnumerable<SchemaDifference> Aplanar(SchemaDifference diferencia)
    {
        foreach (var hijo in diferencia.Hijos)
        {
            yield return hijo;
            foreach (var nieto in Aplanar(hijo))
                yield return nieto;
        }
    }

    /// <summary>
    /// Setting MostrarIguales goes through its change hook, so if the preference differs from the
    /// current flag the rows are rebuilt from whatever _todas holds.
    /// </summary>
    public void Configurar(ComparisonProject proyecto, string origen, string destino)
    {
        _proyecto = proyecto;
        DescripcionOrigen = origen;
        DescripcionDestino = destino;
        MostrarIguales = _preferencias.Actual.MostrarObjetosIguales;
        Titulo = "CE: " + origen + " - " + destino;
        Descripcion = "Comparación de esquemas · " + origen + " → " + destino;
    }

    [RelayCommand]
    public async Task CompararAsync()
    {
        // The comparison runs inside EjecutarAsync, which supplies the progress reporter and
        // cancellation token passed to the comparer.
        await EjecutarAsync("Comparando esquemas", async (progreso, ct) =>
        {
            var resultado = await _comparador.CompareAsync(
                _proyecto.Origen, _proyecto.Destino, _proyecto.OpcionesEsquema, progreso, ct);

            // The previous result is dropped entirely, so checks made on it are lost except for
            // the keys saved in the project's exclusion list.
            _todas = resultado.Diferencias;
            Resumen = resultado.Resumen;
            HayResultado = true;

            // Se vuelven a marcar los que el proyecto había excluido.
            foreach (var dif in _todas)
                if (_proyecto.ObjetosExcluidos.Contains(dif.Clave))
                    dif.Incluido = false;

            // Runs after the exclusions are reapplied so the group headers count the restored
            // unchecked state.
            Reconstruir();
            MensajeExito = resultado.SonIguales
                ? "Los dos esquemas son equivalentes."
                : $"{resultado.Resumen.TotalDiferencias} diferencias encontradas " +
                  $"en {resultado.Duracion.TotalSeconds:0.0} s.";

            // Comparer messages are only logged as warnings, not shown to the user.
            foreach (var mensaje in resultado.Mensajes)
                Log.Warning("DacFx: {Mensaje}", mensaje);
        });
    }

    /// <summary>
    /// Trims the filter; an empty filter keeps every visible-state difference, otherwise a
    /// difference stays if its full name or its type's display name contains the text, ignoring
    /// case. Each type becomes a header row carrying the item total, the checked non-equal count
    /// and a summary, followed by its items; two visible tables and one view yield five rows.
    /// </summary>
    private void Reconstruir()
    {
        Renglones.Clear();
        var texto = Filtro.Trim();

        // Agrupado por tipo de objeto, como hace la propia herramienta.
        foreach (var grupo in _todas
                     .Where(d => EstadoVisible(d.Estado))
                     .Where(d => string.IsNullOrEmpty(texto) ||
                                 d.NombreCompleto.Contains(texto, StringComparison.CurrentCultureIgnoreCase) ||
                                 d.Tipo.DisplayName().Contains(texto, StringComparison.CurrentCultureIgnoreCase))
                     .GroupBy(d => d.Tipo)
                     .OrderBy(g => g.Key.DisplayNamePlural(), StringComparer.CurrentCulture))
        {
            // Items are sorted by full name ignoring case, while the groups themselves are ordered
            // by the plural display name of their type.
            var lista = grupo.OrderBy(d => d.NombreCompleto, StringComparer.CurrentCultureIgnoreCase).ToList();
            Renglones.Add(new DifferenceRowViewModel(
                grupo.Key,
                lista.Count,
                lista.Count(i => i.Incluido && i.Estado != DifferenceState.Igual),
                ComparisonSummary.FromDifferences(lista)));

            foreach (var dif in lista)
                Renglones.Add(new DifferenceRowViewModel(dif));
        }

        // Selection counts come from _todas rather than the rows, so they are raised explicitly
        // after each rebuild.
        OnPropertyChanged(nameof(Seleccionados));
        OnPropertyChanged(nameof(TextoSeleccion));
    }

    /// <summary>
    /// A state outside these four is always shown.
    /// </summary>
    private bool EstadoVisible(DifferenceState estado) => estado switch
    {
        DifferenceState.Igual => MostrarIguales,
        DifferenceState.SoloEnOrigen => MostrarSoloEnOrigen,
        DifferenceState.SoloEnDestino => MostrarSoloEnDestino,
        DifferenceState.Diferente => MostrarDiferentes,
        _ => true
    };

    [RelayCommand]
    private void MarcarTodo()
    {
        // Only rows currently in Renglones are touched, so differences hidden by the filter keep
        // their check state, and rows whose SePuedeMarcar is false are skipped.
        foreach (var renglon in Renglones.Where(r => r.SePuedeMarcar))
            renglon.Incluido = true;
        OnPropertyChanged(nameof(Seleccionados));
        OnPropertyChanged(nameof(TextoSeleccion));
    }

    [RelayCommand]
    private void DesmarcarTodo()
    {
        // Same scope as MarcarTodo: only displayed rows whose SePuedeMarcar is true.
        foreach (var renglon in Renglones.Where(r => r.SePuedeMarcar))
            renglon.Incluido = false;
        OnPropertyChanged(nameof(Seleccionados));
        OnPropertyChanged(nameof(TextoSeleccion));
    }

    /// <summary>
    /// Genera el script con los objetos marcados y lo deja en una pestaña SQL
    /// asociada al destino. Los objetos desmarcados quedan anotados en el proyecto.
    /// </summary>
    [RelayCommand]
    private async Task GenerarScriptAsync()
    {
        // Nothing to generate before the first comparison.
        if (!HayResultado) return;

        // Example: checked A (Diferente) and B (SoloEnDestino) with PermitirEliminar false give
        // the set {A}; keys are compared ordinally.
        var incluidas = _todas.Where(d => d.Incluido && d.Estado != DifferenceState.Igual)
                              .Where(d => PermitirEliminar || d.Estado != DifferenceState.SoloEnDestino)
                              .Select(d => d.Clave).ToHashSet(StringComparer.Ordinal);
        // Also reached when every checked object is destination-only and deletions are not
        // allowed.
        if (incluidas.Count == 0)
        {
            await _dialogos.ShowMessageAsync("Nada que generar",
                "No hay ningún objeto marcado. Marca al menos uno en la grilla.");
            return;
        }

        // The exclusion list is written before generation starts, so it is recorded even if
        // generation later fails or is cancelled.
        _proyecto.ObjetosExcluidos = _todas.Where(d => !d.Incluido && d.Estado != DifferenceState.Igual)
                                           .Select(d => d.Clave).ToList();

        // Se copian las opciones del proyecto con el permiso de eliminar
        var opciones = _proyecto.OpcionesEsquema.Clone();
        // The clone keeps the project's stored options unchanged while the four drop flags follow
        // PermitirEliminar for this script only.
        opciones.EliminarObjetosQueNoEstanEnOrigen = PermitirEliminar;
        opciones.EliminarIndicesQueNoEstanEnOrigen = PermitirEliminar;
        opciones.EliminarRestriccionesQueNoEstanEnOrigen = PermitirEliminar;
        opciones.EliminarEstadisticasQueNoEstanEnOrigen = PermitirEliminar;

        await EjecutarAsync("Generando el script de sincronización", async (progreso, ct) =>
        {
            var script = await _comparador.GenerateScriptAsync(
                _proyecto.Origen, _proyecto.Destino, opciones, incluidas, progreso, ct);

            // The header is prepended to the text returned by the comparer; the same key set feeds
            // both.
            var scriptConEncabezado = ConstruirEncabezado(incluidas) + script;
            // Captured in locals so the apply callback still targets these source and destination
            // objects if Configurar later replaces _proyecto.
            var origen = _proyecto.Origen;
            var destino = _proyecto.Destino;

            // The callback reuses the same options and key set, so applying from the script tab
            // matches what the script shows.
            _principal.AbrirScript(scriptConEncabezado, DescripcionOrigen, DescripcionDestino,
                destino.CadenaConexion, destino.BaseDatos,
                (p, token) => _comparador.ApplyAsync(origen, destino, opciones, incluidas, p, token));
        });
    }

    /// <summary>Encabezado del script: quién, desde cuándo, y los cambios peligrosos.</summary>
    private string ConstruirEncabezado(IReadOnlySet<string> incluidas)
    {
        // Builds a SQL comment block that names the destination and source, the generation time
        // and the included object count.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"-- Script de sincronización para {DescripcionDestino}");
        sb.AppendLine($"-- Generado por DravonixSQL Studio el {DateTimeOffset.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"-- Origen: {DescripcionOrigen}");
        sb.AppendLine($"-- Objetos incluidos: {incluidas.Count}");
        sb.AppendLine("-- Haz un respaldo del destino antes de ejecutar este script.");

        // Only destructive differences that are among the included keys are listed.
        var destructivos = _todas.Where(d => incluidas.Contains(d.Clave) && d.Riesgo == RiskLevel.Destructivo).ToList();
        if (destructivos.Count > 0)
        {
            sb.AppendLine("--");
            sb.AppendLine($"-- ATENCIÓN: {destructivos.Count} cambio(s) destructivo(s):");
            // At most 30 are listed by name; with 42 destructive changes, 30 lines are written
            // followed by "… y 12 más.".
            foreach (var d in destructivos.Take(30))
                sb.AppendLine($"--   · {d.NombreCompleto}: {d.MotivoRiesgo}");
            if (destructivos.Count > 30)
                sb.AppendLine($"--   · … y {destructivos.Count - 30} más.");
        }
        // A closing marker and a blank line separate the header from the script body.
        sb.AppendLine("--");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Copia del destino antes de tocarlo. Solo disponible cuando el destino
    /// es una base de datos.
    /// </summary>
    [RelayCommand]
    private async Task CrearSnapshotAsync()
    {
        // Snapshots are only taken from a database destination; any other destination kind gets a
        // message instead.
        if (_proyecto.Destino.Tipo != SchemaSourceKind.BaseDatos)
        {
            await _dialogos.ShowMessageAsync("No aplica", "El destino ya es un archivo .dacpac.");
            return;
        }

        await EjecutarAsync("Creando el snapshot del destino", async (progreso, ct) =>
        {
            // The file name is the database name plus a timestamp to the minute, with characters
            // unsuitable for a file name replaced by '_'; two snapshots taken in the same minute
            // get the same name.
            var ruta = Path.Combine(
                _rutas.CarpetaSnapshots,
                AppPaths.SanitizeFileName($"{_proyecto.Destino.BaseDatos}_{DateTimeOffset.Now:yyyy-MM-dd_HHmm}.dacpac", '_'));

            var snapshot = await _snapshots.CreateAsync(
                _proyecto.Destino.CadenaConexion,
                _proyecto.Destino.BaseDatos,
                ruta,
                "Respaldo de " + _proyecto.Destino.BaseDatos,
                "Snapshot tomado desde la pantalla de comparación.",
                false,
                progreso,
                ct);

            // Reports the path and readable size that the snapshot service returns.
            MensajeExito = $"Snapshot creado: {snapshot.RutaArchivo} ({snapshot.TamanoLegible})";
        });
    }

    [RelayCommand]
    private async Task ExportarReporteAsync()
    {
        // No report before a comparison has produced a result.
        if (!HayResultado) return;
        var ruta = await _dialogos.SaveFileAsync("Guardar reporte",
            AppPaths.SanitizeFileName($"esquema_{DescripcionDestino}_{DateTimeOffset.Now:yyyyMMdd_HHmm}.html", '_'),
            FiltrosArchivo.Html);
        // A cancelled save dialog ends the command without generating anything.
        if (ruta is null) return;

        await EjecutarAsync("Generando el reporte", async (_, ct) =>
        {
            // The report is built from every difference in _todas, including equal, unchecked and
            // filtered-out ones, not from the visible rows.
            var todos = new Core.Comparison.SchemaComparisonResultModel
            {
                Origen = _proyecto.Origen,
                Destino = _proyecto.Destino,
                Diferencias = _todas
            };
            var html = _reportes.BuildSchemaReport(todos, null, true);
            await _reportes.WriteAsync(html, ruta, ct);
            MensajeExito = "Reporte guardado en " + ruta;
        });
    }
}

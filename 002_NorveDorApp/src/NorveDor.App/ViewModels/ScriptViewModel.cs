/*
 * Holds a generated sync script in a document tab, grades its risk, lets the user save or copy it,
 * and applies it to the target only after an explicit confirmation dialog. Cargar stores the
 * script and the target fields, then Analizar fills Riesgos, NivelRiesgo and TotalLotes.
 * AplicarAsync reads that shared state: it checks the target and the script-only preference, fills
 * a ConfirmApplyViewModel, shows the dialog, optionally takes a snapshot backup, and then calls
 * EjecutarScriptAsync. That method either calls the deploy delegate or executes the text. Cargar
 * must run first, because the apply path depends on the target fields it sets.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.App.Views;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;
using NorveDor.Core.Security;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Pestaña con el script de sincronización generado. El script se muestra intacto, se
/// analiza por riesgos, se puede guardar o copiar, y solo se ejecuta contra el destino
/// cuando la persona lo confirma de forma expresa.
/// </summary>
public sealed partial class ScriptViewModel : DocumentViewModel
{
    private readonly MainWindowViewModel _principal;
    private readonly IScriptExecutor _ejecutor;
    private readonly ISnapshotService _snapshots;
    private readonly IDialogService _dialogos;
    private readonly SettingsService _preferencias;
    private readonly AppPaths _rutas;

    /// <summary>
    /// TextoRiesgo and HayRiesgo are computed from this level, so the generated setter also raises
    /// change notifications for them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoRiesgo))]
    [NotifyPropertyChangedFor(nameof(HayRiesgo))]
    private RiskLevel _nivelRiesgo;

    /// <summary>
    /// Batch count from SqlBatchSplitter. It is shown on the confirmation dialog.
    /// </summary>
    [ObservableProperty]
    private int _totalLotes;

    // ------------------------------------------------------------
    // Estado del destino, para poder aplicar.
    // ------------------------------------------------------------
    private string? _cadenaConexionDestino;
    /// <summary>
    /// Used in the backup file name and on the confirmation dialog. A backup is only attempted when
    /// this is not blank.
    /// </summary>
    private string? _baseDatosDestino;
    /// <summary>
    /// When set, applying calls this delegate instead of executing Script as text. It wins over the
    /// connection string in EjecutarScriptAsync.
    /// </summary>
    private Func<IProgress<OperationProgress>, CancellationToken, Task<SchemaDeployResult>>? _desplegador;

    public ScriptViewModel(
        MainWindowViewModel principal,
        IScriptExecutor ejecutor,
        ISnapshotService snapshots,
        IDialogService dialogos,
        SettingsService preferencias,
        AppPaths rutas)
    {
        _principal = principal;
        _ejecutor = ejecutor;
        _snapshots = snapshots;
        _dialogos = dialogos;
        _preferencias = preferencias;
        _rutas = rutas;

        // These are tab appearance values for the document header.
        ColorPestana = "#1E88E5";
        Icono = "📜";
        Titulo = "Script";
    }

    /// <summary>
    /// Script completo, exactamente como se mostrará, guardará o, llegado el caso, ejecutará.
    /// </summary>
    [ObservableProperty]
    private string _script = string.Empty;

    /// <summary>Descripción breve del origen (base + servidor).</summary>
    [ObservableProperty]
    private string _descripcionOrigen = string.Empty;

    /// <summary>Descripción breve del destino (base + servidor).</summary>
    [ObservableProperty]
    private string _descripcionDestino = string.Empty;

    /// <summary>Hallazgos del análisis de riesgos, uno por línea.</summary>
    public ObservableCollection<RiskFinding> Riesgos { get; } = new();

    /// <summary>Salida de texto del script y de su ejecución (mensajes, errores, lotes…).</summary>
    public ObservableCollection<string> Salida { get; } = new();

    /// <summary>
    /// True for every level other than Ninguno, so a warnings-only script also counts as risky.
    /// </summary>
    public bool HayRiesgo => NivelRiesgo != RiskLevel.Ninguno;

    /// <summary>
    /// The Destructivo branch counts only destructive findings, while the Advertencia branch
    /// reports Riesgos.Count as a whole. For example, 2 destructive findings plus 3 warnings give
    /// "2 cambio(s) destructivo(s) detectado(s)". The counts read Riesgos, so the collection must
    /// be filled before NivelRiesgo changes.
    /// </summary>
    public string TextoRiesgo => NivelRiesgo switch
    {
        RiskLevel.Destructivo => $"{Riesgos.Count(r => r.Nivel == RiskLevel.Destructivo)} cambio(s) destructivo(s) detectado(s)",
        RiskLevel.Advertencia => $"{Riesgos.Count} advertencia(s)",
        _ => "Sin cambios destructivos",
    };

    /// <summary>
    /// Indica si ahora mismo se puede aplicar el script en el destino. Distingue dos caminos:
    /// desplegar un esquema con DacFx (cuando el script es uno de diferencias de esquema) o
    /// ejecutar un script de datos. Ninguno de los dos se ofrece en modo «solo script», en el
    /// que la aplicación no toca nada.
    /// </summary>
    public bool SePuedeAplicar =>
        (_desplegador != null || !string.IsNullOrWhiteSpace(_cadenaConexionDestino))
        && !string.IsNullOrWhiteSpace(Script)
        && !_preferencias.Actual.ModoSoloScript;

    // ------------------------------------------------------------
    // Carga
    // ------------------------------------------------------------
    /// <summary>
    /// Carga un script ya generado y, opcionalmente, el destino contra el que se ejecutaría.
    /// Con destino se puede aplicar; sin destino, el script solo se puede guardar o copiar.
    ///
    /// Cuando se indica <paramref name="desplegador"/>, el script no se ejecuta como texto: describe
    /// diferencias de esquema y la aplicación del destino la hace el motor DacFx.
    /// </summary>
    public void Cargar(
        string script,
        string descripcionOrigen,
        string descripcionDestino,
        string? cadenaConexionDestino,
        string? baseDatosDestino,
        Func<IProgress<OperationProgress>, CancellationToken, Task<SchemaDeployResult>>? desplegador = null)
    {
        // Every load overwrites all previous target state. Passing no desplegador clears one left
        // over from an earlier load.
        Script = script;
        DescripcionOrigen = descripcionOrigen;
        DescripcionDestino = descripcionDestino;
        _cadenaConexionDestino = cadenaConexionDestino;
        _baseDatosDestino = baseDatosDestino;
        _desplegador = desplegador;

        Descripcion = "Usando " + descripcionOrigen + " para actualizar " + descripcionDestino;

        // SePuedeAplicar is a computed property with no backing field, so its change is raised by
        // hand after the fields and Script it reads have been updated.
        Analizar();
        OnPropertyChanged(nameof(SePuedeAplicar));
    }

    private void Analizar()
    {
        // Clearing first keeps repeated loads from stacking findings from older scripts.
        Riesgos.Clear();

        var hallazgos = RiskAnalyzer.Analyze(Script)
            .OrderByDescending(h => h.Nivel)
            .ThenBy(h => h.NumeroLinea);

        foreach (var hallazgo in hallazgos)
        {
            Riesgos.Add(hallazgo);
        }

        // The level is taken after Riesgos is refilled, so the notifications it raises see the new
        // findings.
        NivelRiesgo = RiskAnalyzer.MaxLevel(Riesgos);

        TotalLotes = SqlBatchSplitter.CountBatches(Script);
    }

    // ------------------------------------------------------------
    // Guardar y copiar
    // ------------------------------------------------------------
    [RelayCommand]
    private async Task GuardarAsync()
    {
        // DescripcionDestino is free text, so the whole suggested name goes through
        // SanitizeFileName. The timestamp has minute resolution.
        var ruta = await _dialogos.SaveFileAsync(
            "Guardar script",
            AppPaths.SanitizeFileName($"sincronizacion_{DescripcionDestino}_{DateTimeOffset.Now:yyyyMMdd_HHmm}.sql"),
            FiltrosArchivo.Sql).ConfigureAwait(true);

        // A null path means the save dialog was cancelled, and nothing is written.
        if (ruta is null)
        {
            return;
        }

        await EjecutarAsync("Guardando el script", async (_, ct) =>
        {
            // UTF8Encoding(true) writes a byte order mark. The text is written exactly as
            // displayed, with no changes.
            await File.WriteAllTextAsync(ruta, Script, new System.Text.UTF8Encoding(true), ct).ConfigureAwait(true);
            MensajeExito = "Script guardado en " + ruta;
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopiarAsync()
    {
        // The success message appears only when the copy call reports true.
        if (await _dialogos.CopyTextAsync(Script).ConfigureAwait(true))
        {
            MensajeExito = "Script copiado al portapapeles.";
        }
    }

    // ------------------------------------------------------------
    // Aplicar en el destino
    // ------------------------------------------------------------
    [RelayCommand]
    private async Task AplicarAsync()
    {
        // This repeats the target test from SePuedeAplicar, so the command refuses to run even if
        // it is invoked while that property is false.
        if (_desplegador is null && string.IsNullOrWhiteSpace(_cadenaConexionDestino))
        {
            await _dialogos.ShowMessageAsync("Sin destino",
                "Este script no tiene una base de datos destino asociada. Guárdalo y ejecútalo desde el editor de consultas.").ConfigureAwait(true);
            return;
        }

        // The preference is read again at run time, because it can change after the script was
        // loaded.
        if (_preferencias.Actual.ModoSoloScript)
        {
            await _dialogos.ShowMessageAsync("Modo solo script",
                "La aplicación está en modo «solo script»: no ejecuta nada contra el destino. Puedes cambiarlo en Preferencias.").ConfigureAwait(true);
            return;
        }

        // The server can only be read from the connection string. A load that has only a deploy
        // delegate shows "(desconocido)".
        var servidor = string.IsNullOrWhiteSpace(_cadenaConexionDestino)
            ? "(desconocido)"
            : SqlConnectionStringBuilderService.GetServer(_cadenaConexionDestino) ?? "(desconocido)";

        // Riesgos.ToArray gives the dialog its own list, detached from the observable collection
        // that a later Cargar would clear.
        var vm = new ConfirmApplyViewModel
        {
            Servidor = servidor,
            BaseDatos = _baseDatosDestino ?? "(desconocida)",
            TotalLotes = TotalLotes,
            Script = Script,
            Riesgos = Riesgos.ToArray(),
            NivelRiesgo = NivelRiesgo,
            OfrecerRespaldo = _preferencias.Actual.OfrecerRespaldoAntesDeAplicar,
        };

        var resultado = await _dialogos.ShowDialogAsync<ConfirmApplyResult>(new ConfirmApplyDialog(vm)).ConfigureAwait(true);

        // The pattern also rejects a null result, so closing the dialog without a choice aborts
        // the same way as declining.
        if (resultado is not { Confirmado: true })
        {
            return;
        }

        // A backup needs a database name. The user's choice alone is not enough when
        // _baseDatosDestino is blank.
        if (resultado.CrearRespaldo && !string.IsNullOrWhiteSpace(_baseDatosDestino))
        {
            var respaldoCreado = await CrearRespaldoAsync().ConfigureAwait(true);

            // A failed backup needs a second, explicit confirmation. Declining stops here, before
            // anything touches the target.
            if (!respaldoCreado)
            {
                var seguir = await _dialogos.ConfirmAsync("El respaldo falló",
                    "No se pudo crear el snapshot de respaldo. ¿Aplicar el script de todas formas?",
                    "Aplicar sin respaldo").ConfigureAwait(true);

                if (!seguir)
                {
                    return;
                }
            }
        }

        // The transaction flag only affects the text path. DesplegarEsquemaAsync ignores it.
        await EjecutarScriptAsync(resultado.UsarTransaccion).ConfigureAwait(true);
    }

    private async Task<bool> CrearRespaldoAsync()
    {
        // AplicarAsync treats the bool returned from EjecutarAsync as whether the backup was
        // created.
        return await EjecutarAsync("Creando el snapshot de respaldo", async (progreso, ct) =>
        {
            // The file goes to the snapshots folder. Second resolution keeps two backups taken in
            // the same minute from sharing a name.
            var ruta = Path.Combine(_rutas.CarpetaSnapshots,
                AppPaths.SanitizeFileName($"respaldo_{_baseDatosDestino}_{DateTimeOffset.Now:yyyy-MM-dd_HHmmss}.dacpac"));

            var snapshot = await _snapshots.CreateAsync(
                _cadenaConexionDestino!,
                _baseDatosDestino!,
                ruta,
                "Respaldo automático de " + _baseDatosDestino,
                "Tomado antes de aplicar un script de sincronización.",
                esRespaldoAutomatico: true,
                progreso: progreso,
                ct: ct).ConfigureAwait(true);

            // The backup path and its readable size are logged so the user can find the backup
            // later.
            Salida.Add($"Respaldo creado: {snapshot.RutaArchivo} ({snapshot.TamanoLegible})");
        }).ConfigureAwait(true);
    }

    private async Task EjecutarScriptAsync(bool usarTransaccion)
    {
        // Cuando el script procede de comparar esquemas se aplica con DacFx, no como texto.
        if (_desplegador != null)
        {
            await DesplegarEsquemaAsync().ConfigureAwait(true);
            return;
        }

        await EjecutarAsync("Aplicando el script", async (progreso, ct) =>
        {
            // A timestamped marker separates this run from earlier output in the same Salida list.
            Salida.Add($"--- Ejecución iniciada {DateTimeOffset.Now:HH:mm:ss} ---");

            var resultado = await _ejecutor.ExecuteScriptAsync(
                _cadenaConexionDestino!,
                Script,
                usarTransaccion: usarTransaccion,
                tiempoEsperaComando: 0,
                progreso: progreso,
                ct: ct).ConfigureAwait(true);

            // Server messages are logged before the summary line, in the order the executor
            // returned them.
            foreach (var mensaje in resultado.Mensajes)
            {
                Salida.Add(mensaje.Texto);
            }

            if (resultado.Exito)
            {
                Salida.Add($"Correcto: {resultado.LotesEjecutados} lote(s), {resultado.FilasAfectadas} fila(s) afectadas, {resultado.Duracion.TotalSeconds:0.0} s.");
                MensajeExito = "El script se aplicó correctamente.";
            }
            else
            {
                Salida.Add("ERROR: " + resultado.Error);

                // The note about the target being unchanged appears only when the executor reports
                // a rollback, not on every failure.
                if (resultado.HuboRollback)
                {
                    Salida.Add("Se revirtió la transacción: el destino quedó como estaba.");
                }

                // Besides the Salida line, the error also goes to MensajeError for display outside
                // the output list.
                MensajeError = resultado.Error;
            }
        }).ConfigureAwait(true);
    }

    private async Task DesplegarEsquemaAsync()
    {
        await EjecutarAsync("Aplicando los cambios de esquema", async (progreso, ct) =>
        {
            Salida.Add($"--- Despliegue iniciado {DateTimeOffset.Now:HH:mm:ss} ---");
            Salida.Add("Los cambios los aplica el motor de DacFx, no la ejecución del texto.");

            // The delegate receives the progress reporter and cancellation token that
            // EjecutarAsync hands to this lambda.
            var resultado = await _desplegador!(progreso, ct).ConfigureAwait(true);

            foreach (var mensaje in resultado.Mensajes)
            {
                // Deployment messages are plain strings, unlike the message objects with Texto
                // returned on the text path.
                Salida.Add(mensaje);
            }

            if (resultado.Exito)
            {
                Salida.Add($"Correcto en {resultado.Duracion.TotalSeconds:0.0} s.");
                MensajeExito = "Los cambios de esquema se aplicaron correctamente.";
            }
            else
            {
                Salida.Add("ERROR: " + resultado.Error);
                MensajeError = resultado.Error;
            }
        }).ConfigureAwait(true);
    }
}

// ----------------------------------------------------------------
// Resultado de la pantalla de confirmación
// ----------------------------------------------------------------

/// <summary>Datos que se muestran en la pantalla de confirmación antes de aplicar el script.</summary>
public sealed class ConfirmApplyViewModel
{
    /// <summary>
    /// All required values are filled by AplicarAsync from the script tab's state at the moment of
    /// confirmation.
    /// </summary>
    public required string Servidor { get; init; }
    public required string BaseDatos { get; init; }
    public required int TotalLotes { get; init; }
    public required string Script { get; init; }
    public required IReadOnlyList<RiskFinding> Riesgos { get; init; }
    public required RiskLevel NivelRiesgo { get; init; }

    /// <summary>
    /// This count and TotalAdvertencias are recomputed from Riesgos on every read.
    /// </summary>
    public int TotalDestructivos => Riesgos.Count(r => r.Nivel == RiskLevel.Destructivo);

    public int TotalAdvertencias => Riesgos.Count(r => r.Nivel == RiskLevel.Advertencia);

    public bool HayDestructivos => TotalDestructivos > 0;

    /// <summary>
    /// Destructive findings take precedence over warnings, and NivelRiesgo is not consulted here.
    /// For example, 1 destructive finding plus 4 warnings produce only the DESTRUCTIVO message.
    /// </summary>
    public string TextoRiesgo
    {
        get
        {
            if (HayDestructivos)
            {
                return $"Este script contiene {TotalDestructivos} cambio(s) DESTRUCTIVO(S). "
                    + "Revísalo línea por línea antes de continuar.";
            }

            if (TotalAdvertencias > 0)
            {
                return $"Este script contiene {TotalAdvertencias} advertencia(s).";
            }

            return "El analizador no encontró cambios destructivos.";
        }
    }

    /// <summary>
    /// The default is true when an initializer omits it. AplicarAsync sets it from the
    /// OfrecerRespaldoAntesDeAplicar preference.
    /// </summary>
    public bool OfrecerRespaldo { get; init; } = true;
}

/// <summary>
/// This is the dialog's answer. Confirmado must be true for AplicarAsync to continue.
/// </summary>
public sealed class ConfirmApplyResult
{
    public bool Confirmado { get; init; }
    public bool CrearRespaldo { get; init; }
    /// <summary>
    /// Defaults to true, so a result that does not set it runs the text path inside a transaction.
    /// CrearRespaldo defaults to false.
    /// </summary>
    public bool UsarTransaccion { get; init; } = true;
}

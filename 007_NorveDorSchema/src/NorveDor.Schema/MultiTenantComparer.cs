/*
 * Compares one master schema source against many target databases in parallel and returns one
 * result per database. CompareAllAsync first resolves the target names through
 * ResolveTargetsAsync, then runs CompararAsync on each name under a bounded degree of parallelism.
 * CompararAsync writes state, counts, error text and an optional script into shared
 * TenantComparisonResult objects, which the final result returns as they are. All targets are
 * reached through a single connection string, taken from the configuration or, failing that, from
 * the master.
 */
using System.Diagnostics;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Progress;

namespace NorveDor.Schema;

/// <summary>
/// Compara una base maestra contra muchas bases destino, varias a la vez.
/// </summary>
public sealed class MultiTenantComparer : IMultiTenantComparer
{
    private readonly ISchemaComparer _comparador;
    private readonly IMetadataReader _metadatos;

    public MultiTenantComparer(ISchemaComparer comparador, IMetadataReader metadatos)
    {
        _comparador = comparador ?? throw new ArgumentNullException(nameof(comparador));
        _metadatos = metadatos ?? throw new ArgumentNullException(nameof(metadatos));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ResolveTargetsAsync(
        MultiTenantConfig configuracion, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuracion);

        IEnumerable<string> bases;
        // An explicit target list takes priority, and the name pattern is queried only when that
        // list is empty.
        if (configuracion.BasesDestino.Count > 0)
        {
            bases = configuracion.BasesDestino;
        }
        else if (!string.IsNullOrWhiteSpace(configuracion.PatronNombre))
        {
            bases = await _metadatos
                .GetDatabasesByPatternAsync(CadenaDestinos(configuracion), configuracion.PatronNombre, ct)
                .ConfigureAwait(false);
        }
        else
        {
            // With neither a list nor a pattern there is nothing to compare, so CompareAllAsync
            // returns a result with no bases.
            return [];
        }

        // Names are trimmed before the exclusion check, and exclusion and de-duplication both
        // ignore case. For example, targets " A ", "a" and "" give "A" and "a", then "" is dropped
        // and Distinct keeps only the first, "A".
        var excluidas = new HashSet<string>(configuracion.BasesExcluidas, StringComparer.OrdinalIgnoreCase);
        return bases
            .Select(b => b.Trim())
            .Where(b => b.Length > 0 && !excluidas.Contains(b))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<MultiTenantResult> CompareAllAsync(
        MultiTenantConfig configuracion,
        bool generarScripts = false,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuracion);
        var cronometro = Stopwatch.StartNew();

        progreso.Report("Buscando las bases destino");
        var destinos = await ResolveTargetsAsync(configuracion, ct).ConfigureAwait(false);
        // Every entry starts as Pendiente, so any entry that never gets scheduled can be found and
        // marked later.
        var bases = destinos.Select(b => new TenantComparisonResult { BaseDatos = b, Estado = TenantState.Pendiente }).ToList();

        if (bases.Count > 0)
        {
            // The connection string is resolved once before the loop, so a missing string throws
            // before any comparison starts.
            var cadena = CadenaDestinos(configuracion);
            // Comparisons run concurrently, so the counter is updated with Interlocked.Increment.
            // The reported count follows completion order, not list order.
            var terminadas = 0;
            // The linked source lets the first error stop the remaining work without cancelling
            // the caller's token. The catch filter below uses this difference: a cancellation
            // requested by the caller still propagates.
            using var detener = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Math.Max turns a configured value of zero or less into 1, so the loop always runs
            // with a positive limit.
            var paralelo = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, configuracion.GradoParalelismo),
                CancellationToken = detener.Token
            };

            try
            {
                await Parallel.ForEachAsync(bases, paralelo, async (tenant, token) =>
                {
                    await CompararAsync(configuracion, cadena, tenant, generarScripts, token).ConfigureAwait(false);
                    progreso.Report("Comparando bases", tenant.BaseDatos, Interlocked.Increment(ref terminadas), bases.Count);

                    // CompararAsync catches its own exceptions, so an error appears only as state
                    // on the tenant entry. Cancelling here just stops ForEachAsync from scheduling
                    // the rest.
                    if (tenant.Estado == TenantState.Error && configuracion.DetenerAlPrimerError)
                    {
                        await detener.CancelAsync().ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Se detuvo por el primer error: las bases que faltaban quedan canceladas.
            }

            // Bases that were never started after a first-error stop are marked as cancelled.
            foreach (var tenant in bases.Where(b => b.Estado is TenantState.Pendiente or TenantState.Comparando))
            {
                tenant.Estado = TenantState.Cancelada;
            }
        }

        cronometro.Stop();
        return new MultiTenantResult
        {
            MaestraDescripcion = configuracion.Maestra.Descripcion,
            Bases = bases,
            Duracion = cronometro.Elapsed
        };
    }

    /// <summary>Compara la maestra contra una base y deja en <paramref name="tenant"/> su estado y recuentos.</summary>
    private async Task CompararAsync(
        MultiTenantConfig configuracion, string cadena, TenantComparisonResult tenant,
        bool generarScript, CancellationToken ct)
    {
        var cronometro = Stopwatch.StartNew();
        // The state is set before any work so that concurrent readers can see which comparison is
        // in progress.
        tenant.Estado = TenantState.Comparando;
        try
        {
            var destino = SchemaSource.FromDatabase(cadena, tenant.BaseDatos);
            var resultado = await _comparador
                .CompareAsync(configuracion.Maestra, destino, configuracion.Opciones, null, ct)
                .ConfigureAwait(false);

            // Sin diferencias y con mensajes: DacFx no pudo comparar.
            if (resultado.Diferencias.Count == 0 && resultado.Mensajes.Count > 0)
            {
                tenant.Estado = TenantState.Error;
                tenant.Error = string.Join(Environment.NewLine, resultado.Mensajes);
                return;
            }

            // Entries marked Igual are dropped, so the stored list and every count contain only
            // real differences.
            var diferencias = resultado.Diferencias.Where(d => d.Estado != DifferenceState.Igual).ToList();
            var resumen = ComparisonSummary.FromDifferences(diferencias);
            tenant.Diferencias = diferencias;
            tenant.SoloEnMaestra = resumen.SoloEnOrigen;
            tenant.SoloEnTenant = resumen.SoloEnDestino;
            tenant.Distintos = resumen.Diferentes;
            tenant.TotalDiferencias = resumen.TotalDiferencias;
            tenant.Estado = resumen.SonIguales ? TenantState.AlDia : TenantState.Desfasada;

            // A script is generated only for out-of-date bases, using the same target and options
            // as the comparison.
            if (generarScript && tenant.Estado == TenantState.Desfasada)
            {
                tenant.Script = await _comparador
                    .GenerateScriptAsync(configuracion.Maestra, destino, configuracion.Opciones, null, null, ct)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // This covers both a caller cancellation and a first-error stop raised through the
            // linked token.
            tenant.Estado = TenantState.Cancelada;
        }
        catch (Exception ex)
        {
            // The failure is recorded instead of rethrown, so one failing base does not stop the
            // others unless DetenerAlPrimerError is set.
            tenant.Estado = TenantState.Error;
            tenant.Error = ex.Message;
        }
        finally
        {
            // Duration and timestamp are recorded on every outcome, including the early return for
            // DacFx messages.
            tenant.Duracion = cronometro.Elapsed;
            tenant.UltimaComparacion = DateTimeOffset.Now;
        }
    }

    /// <summary>Cadena del servidor de las bases destino: la indicada o, si no, la de la maestra.</summary>
    private static string CadenaDestinos(MultiTenantConfig configuracion) =>
        !string.IsNullOrWhiteSpace(configuracion.CadenaConexionDestinos) ? configuracion.CadenaConexionDestinos
        : !string.IsNullOrWhiteSpace(configuracion.Maestra.CadenaConexion) ? configuracion.Maestra.CadenaConexion
        : throw new InvalidOperationException("Falta la cadena de conexión del servidor de las bases destino.");
}

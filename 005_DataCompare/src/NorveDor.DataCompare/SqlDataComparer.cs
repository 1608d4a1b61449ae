/*
 * Compares the rows of configured table pairs between two SQL Server databases and gathers
 * per-table counts and differences. CompareAsync indexes each side's table metadata once, then
 * handles the included tables one at a time. For each table, CompararTablaAsync matches the
 * configuration to that metadata, builds one read plan per side with ConstruirPlan, and picks
 * either a full streamed comparison or a block mode. Block mode cuts the source key range at
 * boundaries read from the source, compares a per-block summary from each side, and streams rows
 * only for blocks whose summaries differ. Cancellation ends the whole run, while any other failure
 * becomes that table's error.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;
using NorveDor.Data.Connections;
using NorveDor.DataCompare.Engine;
using NorveDor.DataCompare.Sql;

namespace NorveDor.DataCompare;

/// <summary>
/// Holds only the metadata reader, so all state of a comparison lives in locals and nothing carries
/// over between CompareAsync calls.
/// </summary>
public sealed class SqlDataComparer : IDataComparer
{
    private readonly IMetadataReader _lector;

    public SqlDataComparer(IMetadataReader lector)
    {
        _lector = lector ?? throw new ArgumentNullException(nameof(lector));
    }

    /// <summary>
    /// Returns one TableCompareResult for each configuration with Incluida set, in input order, and
    /// leaves excluded ones out. Metadata is read with the bare connection strings plus the
    /// database name, while row queries use strings rewritten to target that database.
    /// </summary>
    public async Task<DataCompareResult> CompareAsync(
        string cadenaOrigen,
        string baseOrigen,
        string cadenaDestino,
        string baseDestino,
        IReadOnlyList<TableCompareConfig> tablas,
        DataCompareOptions opciones,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tablas);
        ArgumentNullException.ThrowIfNull(opciones);

        // Covers the whole run, including both metadata reads, and becomes Duracion.
        var cronometro = Stopwatch.StartNew();

        var cadenaOrigenCompleta = SqlConnectionStringBuilderService.WithDatabase(cadenaOrigen, baseOrigen);
        var cadenaDestinoCompleta = SqlConnectionStringBuilderService.WithDatabase(cadenaDestino, baseDestino);

        progreso.Report("Leyendo metadatos", baseOrigen);
        // Both sides are indexed before any table is compared and nothing here catches, so a
        // metadata failure aborts the run instead of marking a single table.
        var metadatosOrigen = await IndexarAsync(cadenaOrigen, baseOrigen, ct).ConfigureAwait(false);
        progreso.Report("Leyendo metadatos", baseDestino);
        var metadatosDestino = await IndexarAsync(cadenaDestino, baseDestino, ct).ConfigureAwait(false);

        // Filtered once so the progress total counts only included tables; for example, 10
        // configurations with 7 included report 0/7 through 6/7.
        var incluidas = tablas.Where(t => t.Incluida).ToList();
        var resultados = new List<TableCompareResult>(incluidas.Count);

        var procesadas = 0;
        foreach (var configuracion in incluidas)
        {
            // Checked before each table, so cancellation also takes effect between tables.
            ct.ThrowIfCancellationRequested();
            progreso.Report("Comparando datos", configuracion.NombreOrigen, procesadas, incluidas.Count);
            // Tables run one after another, and each call yields a result even when the table
            // fails, unless the run was cancelled.
            resultados.Add(await CompararTablaAsync(
                configuracion, cadenaOrigenCompleta, cadenaDestinoCompleta, metadatosOrigen, metadatosDestino,
                opciones, progreso, ct).ConfigureAwait(false));
            procesadas++;
        }

        cronometro.Stop();
        progreso.Report("Comparación de datos terminada", $"{resultados.Count} tablas");

        return new DataCompareResult
        {
            Tablas = resultados,
            Duracion = cronometro.Elapsed,
            OrigenDescripcion = baseOrigen,
            DestinoDescripcion = baseDestino
        };
    }

    private async Task<TableCompareResult> CompararTablaAsync(
        TableCompareConfig configuracion,
        string cadenaOrigen,
        string cadenaDestino,
        IReadOnlyDictionary<string, SqlTableInfo> metadatosOrigen,
        IReadOnlyDictionary<string, SqlTableInfo> metadatosDestino,
        DataCompareOptions opciones,
        IProgress<OperationProgress>? progreso,
        CancellationToken ct)
    {
        var cronometro = Stopwatch.StartNew();

        // A lookup that misses leaves the info null, and it is passed to TableMatcher.Validate as
        // is; a non-null message becomes the table's Error without reading any rows.
        metadatosOrigen.TryGetValue(configuracion.NombreOrigen, out var infoOrigen);
        metadatosDestino.TryGetValue(configuracion.NombreDestino, out var infoDestino);

        var error = TableMatcher.Validate(configuracion, infoOrigen, infoDestino);
        if (error is not null)
        {
            cronometro.Stop();
            return new TableCompareResult { Configuracion = configuracion, Error = error, Duracion = cronometro.Elapsed };
        }

        try
        {
            var planOrigen = ConstruirPlan(configuracion, infoOrigen!, opciones, CompareSide.Origen);
            var planDestino = ConstruirPlan(configuracion, infoDestino!, opciones, CompareSide.Destino);

            TableCompareResult resultado;
            // Block mode needs the option, exactly one key column on the source plan, and an
            // approximate row count at or above the threshold. For example, threshold 100000 with
            // FilasAproximadas 50000 takes the full path, and composite keys always do.
            if (opciones.ModoRapidoPorBloques && planOrigen.Llave.Count == 1
                && configuracion.FilasAproximadas >= opciones.UmbralModoRapido)
            {
                resultado = await CompararPorBloquesAsync(
                    configuracion, planOrigen, planDestino, cadenaOrigen, cadenaDestino, opciones, progreso, ct)
                    .ConfigureAwait(false);
            }
            else
            {
                resultado = await CompararCompletaAsync(
                    configuracion, planOrigen, planDestino, cadenaOrigen, cadenaDestino, opciones, ct).ConfigureAwait(false);
            }

            cronometro.Stop();
            // Assigned here so that both paths report time that includes plan building.
            resultado.Duracion = cronometro.Elapsed;
            return resultado;
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general catch so cancellation stops the whole run instead of
            // being recorded as a table error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a SQL error or a failed read, becomes this table's
            // Error with its elapsed time, so the remaining tables still run.
            cronometro.Stop();
            return new TableCompareResult { Configuracion = configuracion, Error = ex.Message, Duracion = cronometro.Elapsed };
        }
    }

    private static async Task<TableCompareResult> CompararCompletaAsync(
        TableCompareConfig configuracion,
        TableReadPlan planOrigen,
        TableReadPlan planDestino,
        string cadenaOrigen,
        string cadenaDestino,
        DataCompareOptions opciones,
        CancellationToken ct)
    {
        // Because of await using, both sources are disposed when AggregateAsync finishes or
        // throws.
        await using var origen = CrearFuente(cadenaOrigen, DataQueryBuilder.BuildSelect(planOrigen), planOrigen, opciones);
        await using var destino = CrearFuente(cadenaDestino, DataQueryBuilder.BuildSelect(planDestino), planDestino, opciones);
        // For this path, counting and collecting differences is left entirely to AggregateAsync.
        return await MergeJoinComparer.AggregateAsync(configuracion, origen, destino, opciones, ct).ConfigureAwait(false);
    }

    /// <summary>Compara por bloques de rango de llave; solo reabre una tabla para filas en bloques con diferencias.</summary>
    private static async Task<TableCompareResult> CompararPorBloquesAsync(
        TableCompareConfig configuracion,
        TableReadPlan planOrigen,
        TableReadPlan planDestino,
        string cadenaOrigen,
        string cadenaDestino,
        DataCompareOptions opciones,
        IProgress<OperationProgress>? progreso,
        CancellationToken ct)
    {
        // Boundaries come only from the source table, and the same values bound the destination
        // queries, so both sides are cut at identical key values.
        var limites = await LeerLimitesAsync(cadenaOrigen, planOrigen, opciones, ct).ConfigureAwait(false);
        // With zero or one boundary there is nothing to split, so the table falls back to a plain
        // full comparison.
        if (limites.Count <= 1)
        {
            return await CompararCompletaAsync(
                configuracion, planOrigen, planDestino, cadenaOrigen, cadenaDestino, opciones, ct).ConfigureAwait(false);
        }

        // ColumnasComparadas holds source-side names; Duracion is filled in by CompararTablaAsync.
        var resultado = new TableCompareResult
        {
            Configuracion = configuracion,
            ColumnasComparadas = [.. planOrigen.Comparadas.Select(c => c.Nombre)]
        };

        // A cap of zero or less means stored differences are unlimited.
        var tope = opciones.MaximoFilasEnMemoriaPorTabla;
        var comparador = new SqlValueComparer(opciones);

        for (var i = 0; i < limites.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var desde = limites[i];
            // Block i runs from boundary i toward boundary i+1, and the last block has no upper
            // bound, so rows past the final boundary are covered. For example, boundaries 1, 500
            // and 900 give three blocks, the third open-ended from 900.
            var hasta = i + 1 < limites.Count ? limites[i + 1] : null;
            var haySuperior = hasta is not null;
            // El primer bloque también lee las llaves del destino menores que la primera frontera del origen.
            var hayInferior = i > 0;

            progreso.Report("Comparando por bloques", configuracion.NombreOrigen, i + 1, limites.Count);

            // @desde is always supplied, even for the first block where hayInferior is false,
            // while @hasta is added only when an upper bound exists.
            var parametros = new Dictionary<string, object?> { ["@desde"] = desde };
            if (haySuperior)
            {
                parametros["@hasta"] = hasta;
            }

            // Both summary queries share the same parameters dictionary, so the destination block
            // is defined by the source's boundaries.
            var resumenOrigen = await LeerResumenBloqueAsync(
                cadenaOrigen, DataQueryBuilder.BuildBlockHash(planOrigen, haySuperior, hayInferior), parametros, opciones, ct)
                .ConfigureAwait(false);
            var resumenDestino = await LeerResumenBloqueAsync(
                cadenaDestino, DataQueryBuilder.BuildBlockHash(planDestino, haySuperior, hayInferior), parametros, opciones, ct)
                .ConfigureAwait(false);

            // Record-struct equality compares row count, sum and aggregate together. A match
            // counts every row of the block as equal without reading it; for example, a 5000-row
            // block with equal summaries adds 5000 to FilasIguales.
            if (resumenOrigen == resumenDestino)
            {
                resultado.FilasIguales += resumenOrigen.Filas;
                continue;
            }

            // Declared inside the loop, so each block's pair of sources is disposed at the end of
            // its iteration, before the next block opens new ones.
            await using var fuenteOrigen = CrearFuente(
                cadenaOrigen, DataQueryBuilder.BuildRangeSelect(planOrigen, haySuperior, hayInferior), planOrigen, opciones, parametros);
            await using var fuenteDestino = CrearFuente(
                cadenaDestino, DataQueryBuilder.BuildRangeSelect(planDestino, haySuperior, hayInferior), planDestino, opciones, parametros);

            // Differences are streamed and tallied one by one, and the counters keep rising even
            // after storage stops.
            await foreach (var diferencia in MergeJoinComparer.CompareAsync(fuenteOrigen, fuenteDestino, comparador, true, ct).ConfigureAwait(false))
            {
                switch (diferencia.Estado)
                {
                    case DifferenceState.Igual:
                        resultado.FilasIguales++;
                        if (!opciones.ConservarFilasIguales)
                        {
                            // This continue moves on to the next streamed row, so equal rows are
                            // counted but stored only when ConservarFilasIguales is set.
                            continue;
                        }

                        break;
                    case DifferenceState.SoloEnOrigen:
                        resultado.FilasSoloEnOrigen++;
                        break;
                    case DifferenceState.SoloEnDestino:
                        resultado.FilasSoloEnDestino++;
                        break;
                    case DifferenceState.Diferente:
                        resultado.FilasDistintas++;
                        break;
                }

                // resultado spans every block, so the cap applies to the whole table. For example,
                // with tope 1000 and 1500 storable rows, the first 1000 are kept, later ones only
                // set ListaRecortada, and the state counters still total 1500.
                if (tope <= 0 || resultado.Diferencias.Count < tope)
                {
                    resultado.Diferencias.Add(diferencia);
                }
                else
                {
                    resultado.ListaRecortada = true;
                }
            }
        }

        return resultado;
    }

    /// <summary>
    /// The block check relies on the value equality of all three fields.
    /// </summary>
    private readonly record struct ResumenBloque(long Filas, long Suma, int Agregado);

    /// <summary>
    /// Opens a fresh connection for each summary. A query that returns no row yields all zeros and
    /// NULL columns read as zero, so a block that is empty on both sides compares equal. The typed
    /// getters need bigint, bigint and int columns in that order.
    /// </summary>
    private static async Task<ResumenBloque> LeerResumenBloqueAsync(
        string cadenaConexion, string sql, IReadOnlyDictionary<string, object?> parametros, DataCompareOptions opciones, CancellationToken ct)
    {
        await using var conexion = new SqlConnection(cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexion.CreateCommand();
        comando.CommandText = sql;
        comando.CommandTimeout = opciones.TiempoEsperaComando;
        foreach (var (nombre, valor) in parametros)
        {
            // SqlClient treats a parameter whose value is null as not supplied, so a null boundary
            // is sent as DBNull.Value.
            comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        }

        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            return new ResumenBloque(0, 0, 0);
        }

        var filas = lector.IsDBNull(0) ? 0 : lector.GetInt64(0);
        var suma = lector.IsDBNull(1) ? 0L : lector.GetInt64(1);
        var agregado = lector.IsDBNull(2) ? 0 : lector.GetInt32(2);
        return new ResumenBloque(filas, suma, agregado);
    }

    /// <summary>
    /// Each row's first column is the start of one block, kept in reader order; a NULL key value
    /// becomes a null entry.
    /// </summary>
    private static async Task<List<object?>> LeerLimitesAsync(
        string cadenaConexion, TableReadPlan plan, DataCompareOptions opciones, CancellationToken ct)
    {
        var limites = new List<object?>();
        await using var conexion = new SqlConnection(cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);
        await using var comando = conexion.CreateCommand();
        comando.CommandText = DataQueryBuilder.BuildBlockBoundaries(plan, opciones.TamanoBloque);
        comando.CommandTimeout = opciones.TiempoEsperaComando;
        // Clamped so that a zero or negative size sends 1, for example TamanoBloque 0 becomes
        // @tamanoBloque = 1; the query builder still receives the raw option.
        comando.Parameters.AddWithValue("@tamanoBloque", Math.Max(1, opciones.TamanoBloque));

        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            limites.Add(lector.IsDBNull(0) ? null : lector.GetValue(0));
        }

        return limites;
    }

    /// <summary>
    /// Key and compared column names are passed in plan order; parametros stays null for full-table
    /// reads.
    /// </summary>
    private static SqlRowSource CrearFuente(
        string cadenaConexion, string sql, TableReadPlan plan, DataCompareOptions opciones,
        IReadOnlyDictionary<string, object?>? parametros = null)
    {
        return new SqlRowSource(
            cadenaConexion,
            sql,
            [.. plan.Llave.Select(c => c.Nombre)],
            [.. plan.Comparadas.Select(c => c.Nombre)],
            opciones.TiempoEsperaComando,
            parametros);
    }

    /// <summary>Construye el plan de lectura de un lado (origen o destino) respetando los mapeos.</summary>
    internal static TableReadPlan ConstruirPlan(
        TableCompareConfig configuracion, SqlTableInfo info, DataCompareOptions opciones, CompareSide lado)
    {
        // Lookup ignores case, so two columns whose names differ only in case make ToDictionary
        // throw.
        var porNombre = info.Columnas.ToDictionary(c => c.Nombre, StringComparer.OrdinalIgnoreCase);

        // Configured key columns take priority; otherwise the table's primary key is used. Names
        // not found on this side are dropped silently below, so the key can end up shorter than
        // requested, or empty.
        var nombresLlave = configuracion.ColumnasLlave.Count > 0
            ? configuracion.ColumnasLlave
            : info.LlavePrimaria.Select(c => c.Nombre).ToList();

        var llave = new List<SqlColumn>();
        foreach (var nombre in nombresLlave)
        {
            if (porNombre.TryGetValue(nombre, out var columna))
            {
                llave.Add(columna);
            }
        }

        var comparadas = new List<SqlColumn>();
        var transformaciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Without explicit mappings, every column of this side maps to the same name on both
        // sides.
        var mapeos = configuracion.Columnas.Count > 0
            ? configuracion.Columnas
            : info.Columnas.Select(c => new ColumnMapping { ColumnaOrigen = c.Nombre, ColumnaDestino = c.Nombre }).ToList();

        foreach (var mapeo in mapeos)
        {
            // Each side resolves names through its own field; a mapping Nombre to NombreCliente is
            // looked up as Nombre in the origin plan and as NombreCliente in the destination plan.
            var nombreLado = lado == CompareSide.Origen ? mapeo.ColumnaOrigen : mapeo.ColumnaDestino;
            // Key names are never compared as values, even when the key column is missing from
            // this table.
            if (!mapeo.Comparar
                || configuracion.ColumnasExcluidas.Contains(nombreLado, StringComparer.OrdinalIgnoreCase)
                || nombresLlave.Contains(nombreLado, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // A mapped column absent from this side's table is skipped on this side only.
            if (!porNombre.TryGetValue(nombreLado, out var columna))
            {
                continue;
            }

            if (opciones.ExcluirRowVersion && columna.EsRowVersion)
            {
                continue;
            }

            if (opciones.ExcluirColumnasCalculadas && columna.EsCalculada)
            {
                continue;
            }

            comparadas.Add(columna);
            var transformacion = lado == CompareSide.Origen ? mapeo.TransformacionOrigen : mapeo.TransformacionDestino;
            // Transformations are recorded only for columns that passed every filter, keyed by
            // this side's column name; blank text means no transformation.
            if (!string.IsNullOrWhiteSpace(transformacion))
            {
                transformaciones[nombreLado] = transformacion!;
            }
        }

        // Schema, table and filter come from the side of the configuration that matches lado.
        return new TableReadPlan
        {
            Esquema = lado == CompareSide.Origen ? configuracion.EsquemaOrigen : configuracion.EsquemaDestino,
            Tabla = lado == CompareSide.Origen ? configuracion.TablaOrigen : configuracion.TablaDestino,
            Llave = llave,
            Comparadas = comparadas,
            Transformaciones = transformaciones,
            Filtro = lado == CompareSide.Origen ? configuracion.FiltroOrigen : configuracion.FiltroDestino
        };
    }

    /// <summary>
    /// Keyed by NombreCompleto without regard to case, which is how CompararTablaAsync looks up
    /// NombreOrigen and NombreDestino; duplicate full names would make ToDictionary throw.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, SqlTableInfo>> IndexarAsync(
        string cadenaConexion, string baseDatos, CancellationToken ct)
    {
        var tablas = await _lector.GetTablesWithColumnsAsync(cadenaConexion, baseDatos, ct).ConfigureAwait(false);
        return tablas.ToDictionary(t => t.NombreCompleto, StringComparer.OrdinalIgnoreCase);
    }
}

/*
 * Runs SQL Server scripts, multi-result queries and single parameterized commands, and each public
 * call opens its own SqlConnection and disposes it before returning. ExecuteScriptAsync and
 * ExecuteQueryAsync split the text into batches with SqlBatchSplitter, report progress per batch
 * and collect server info messages through an InfoMessage handler. Both turn cancellation and
 * SqlException raised while running batches into a failed ScriptExecutionResult instead of
 * rethrowing. The script path can wrap all batches in one ReadCommitted transaction that is
 * committed after the last batch or rolled back through IntentarRollbackAsync. The scalar,
 * non-query and DataTable methods share Crear for parameter binding and let exceptions propagate.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Progress;
using NorveDor.Core.Utils;

namespace NorveDor.Data.Execution;

/// <summary>
/// Ejecuta scripts y consultas sobre un solo SqlConnection en background (async/await).
/// </summary>
public sealed class SqlScriptExecutor : IScriptExecutor
{
    /// <summary>
    /// Ejecuta un script separando por GO en lotes. Si usarTransaccion es true,
    /// inicia una transaccion y la recupera (RollBack) si algun lote falla.
    /// </summary>
    public async Task<ScriptExecutionResult> ExecuteScriptAsync(
        string cadenaConexion, string script, bool usarTransaccion = true,
        int tiempoEsperaComando = 300,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        // An empty split returns success with zero batches without ever opening a connection.
        var lotes = SqlBatchSplitter.Split(script);
        if (lotes.Count == 0)
            return new ScriptExecutionResult { Exito = true, TotalLotes = 0, LotesEjecutados = 0 };

        var reloj = Stopwatch.StartNew();
        var mensajes = new List<SqlMessage>();
        long filasAfectadas = 0;
        int lotesEjecutados = 0;

        await using var conexion = new SqlConnection(cadenaConexion);

        // A local function is used so the handler can capture this call's message list; it is
        // attached before OpenAsync so messages raised while connecting are also kept.
        void Mensajes(object? s, SqlInfoMessageEventArgs e) => RecogerMensajes(mensajes, e);
        conexion.InfoMessage += Mensajes;

        try
        {
            await conexion.OpenAsync(ct).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // Connection failure is reported with zero executed batches, no rollback and no
            // failing batch number. Only SqlException is caught here, so cancellation during
            // OpenAsync reaches the caller.
            reloj.Stop();
            return Fallo($"No se pudo conectar: {ex.Message}", lotes.Count, 0, mensajes,
                         reloj.Elapsed, false);
        }

        // The transaction starts only after the connection is open, and every command must carry
        // it (see comando.Transaction below) because SqlClient refuses commands that omit a
        // pending local transaction.
        SqlTransaction? transaccion = null;
        if (usarTransaccion)
            transaccion = (SqlTransaction)await conexion
                .BeginTransactionAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            for (int i = 0; i < lotes.Count; i++)
            {
                // Cancellation is checked between batches, and the token is also passed into each
                // command so a long batch can be interrupted.
                ct.ThrowIfCancellationRequested();
                var lote = lotes[i];
                // The zero-based index is reported as the completed count, so while batch 3 of 5
                // runs the progress shows 2 of 5.
                progreso?.Report("Ejecutando script", $"Lote {i + 1} de {lotes.Count}",
                                 i, lotes.Count);

                // Each batch runs Repeticiones times with a fresh command; with Repeticiones of 0
                // nothing runs but the batch is still counted as executed.
                for (int r = 0; r < lote.Repeticiones; r++)
                {
                    await using var comando = conexion.CreateCommand();
                    comando.CommandText = lote.Texto;
                    comando.CommandTimeout = tiempoEsperaComando;
                    comando.Transaction = transaccion;
                    int afect = await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    // ExecuteNonQuery returns -1 for statements that affect no rows, such as DDL
                    // or SET, so only positive counts are summed.
                    if (afect > 0) filasAfectadas += afect;
                }
                // The counter moves only after all repetitions succeed, so on failure it equals
                // the zero-based index of the failing batch and lotesEjecutados + 1 is its
                // one-based number.
                lotesEjecutados++;
            }

            // Commit happens only after every batch; a SqlException from the commit itself lands
            // in the catch below and triggers a rollback attempt.
            if (transaccion is not null)
                await transaccion.CommitAsync(ct).ConfigureAwait(false);

            reloj.Stop();
            progreso?.Report("Script aplicado", $"{lotesEjecutados} lotes",
                             lotesEjecutados, lotes.Count);
            return new ScriptExecutionResult
            {
                Exito = true,
                LotesEjecutados = lotesEjecutados,
                TotalLotes = lotes.Count,
                FilasAfectadas = filasAfectadas,
                Duracion = reloj.Elapsed,
                Mensajes = mensajes
            };
        }
        catch (OperationCanceledException)
        {
            reloj.Stop();
            // The rollback is attempted even after cancellation, because IntentarRollbackAsync
            // ignores the cancelled token.
            bool rb = await IntentarRollbackAsync(transaccion).ConfigureAwait(false);
            return Fallo("El usuario canceló la ejecución.", lotes.Count, lotesEjecutados,
                         mensajes, reloj.Elapsed, rb, lotesEjecutados + 1);
        }
        catch (SqlException ex)
        {
            reloj.Stop();
            bool rb = await IntentarRollbackAsync(transaccion).ConfigureAwait(false);
            // Math.Min keeps the index in range when the exception comes from the commit: with 3
            // batches all executed, lotesEjecutados is 3 and the line is read from lotes[2].
            return Fallo($"Error en el lote {lotesEjecutados + 1} (línea {lotes[Math.Min(lotesEjecutados, lotes.Count - 1)].LineaInicial}): {ex.Message}",
                         lotes.Count, lotesEjecutados, mensajes, reloj.Elapsed, rb,
                         lotesEjecutados + 1);
        }
        finally
        {
            // The transaction is disposed after commit or rollback, before the await using
            // disposes the connection.
            if (transaccion is not null)
                await transaccion.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ejecuta una consulta y devuelve todos los conjuntos de resultados.
    /// No usa transaccion (las consultas son de solo lectura).
    /// </summary>
    public async Task<ScriptExecutionResult> ExecuteQueryAsync(
        string cadenaConexion, string script, int maximoFilasPorResultado = 10000,
        int tiempoEsperaComando = 300,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        // Empty input returns success with every count left at its default.
        var lotes = SqlBatchSplitter.Split(script);
        if (lotes.Count == 0)
            return new ScriptExecutionResult { Exito = true };

        var reloj = Stopwatch.StartNew();
        var mensajes = new List<SqlMessage>();
        var resultados = new List<ResultSet>();
        long filasAfectadas = 0;
        int lotesEjecutados = 0;

        await using var conexion = new SqlConnection(cadenaConexion);

        void Mensajes(object? s, SqlInfoMessageEventArgs e) => RecogerMensajes(mensajes, e);
        conexion.InfoMessage += Mensajes;

        // Unlike the script path, opening sits inside the try, so connection errors and
        // cancellation during open become a failed result with zero executed batches.
        try
        {
            await conexion.OpenAsync(ct).ConfigureAwait(false);

            for (int i = 0; i < lotes.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var lote = lotes[i];
                progreso?.Report("Ejecutando consulta", $"Lote {i + 1} de {lotes.Count}",
                                 i, lotes.Count);

                await using var comando = conexion.CreateCommand();
                comando.CommandText = lote.Texto;
                comando.CommandTimeout = tiempoEsperaComando;

                // No transaction is set, so each batch runs under the connection's default
                // autocommit behavior.
                await using SqlDataReader lector =
                    await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

                // do/while processes the first result before asking NextResultAsync for more, so a
                // batch with several SELECTs yields several ResultSets.
                do
                {
                    if (lector.FieldCount == 0)
                    {
                        // No es conjunto de filas: afecta registros (select ... into, set, insert).
                        if (lector.RecordsAffected > 0)
                            filasAfectadas += lector.RecordsAffected;
                        // continue in a do/while jumps to the NextResultAsync condition, so later
                        // result sets of the same batch are still read.
                        continue;
                    }

                    // Result sets are tagged with the one-based batch number so the caller can
                    // tell which batch produced each one.
                    var rs = await LeerResultadoAsync(lector, i + 1, maximoFilasPorResultado, ct)
                        .ConfigureAwait(false);
                    resultados.Add(rs);
                }
                while (await lector.NextResultAsync(ct).ConfigureAwait(false));

                lotesEjecutados++;
            }

            reloj.Stop();
            return new ScriptExecutionResult
            {
                Exito = true,
                LotesEjecutados = lotesEjecutados,
                TotalLotes = lotes.Count,
                FilasAfectadas = filasAfectadas,
                Duracion = reloj.Elapsed,
                Resultados = resultados,
                Mensajes = mensajes
            };
        }
        catch (OperationCanceledException)
        {
            reloj.Stop();
            // Result sets read before cancellation are kept and returned alongside the error.
            return new ScriptExecutionResult
            {
                Exito = false,
                Error = "El usuario canceló la consulta.",
                LotesEjecutados = lotesEjecutados,
                TotalLotes = lotes.Count,
                Duracion = reloj.Elapsed,
                Resultados = resultados,
                Mensajes = mensajes,
                LoteConError = lotesEjecutados + 1
            };
        }
        catch (SqlException ex)
        {
            reloj.Stop();
            return new ScriptExecutionResult
            {
                Exito = false,
                Error = $"Error en el lote {lotesEjecutados + 1}: {ex.Message}",
                LotesEjecutados = lotesEjecutados,
                TotalLotes = lotes.Count,
                Duracion = reloj.Elapsed,
                Resultados = resultados,
                Mensajes = mensajes,
                LoteConError = lotesEjecutados + 1
            };
        }
    }

    /// <summary>Ejecuta una consulta puntual y devuelve un unico valor escalar (o null).</summary>
    public async Task<object?> ExecuteScalarAsync(
        string cadenaConexion, string sql,
        IReadOnlyDictionary<string, object?>? parametros = null,
        int tiempoEsperaComando = 300, CancellationToken ct = default)
    {
        await using var conexion = new SqlConnection(cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = Crear(conexion, sql, parametros, tiempoEsperaComando);
        object? valor = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalar yields null when there are no rows and DBNull when the first column is
        // NULL; both reach the caller as null.
        return valor is DBNull ? null : valor;
    }

    /// <summary>Ejecuta una sentencia que no devuelve filas (insert/update/drop...).</summary>
    public async Task<int> ExecuteNonQueryAsync(
        string cadenaConexion, string sql,
        IReadOnlyDictionary<string, object?>? parametros = null,
        int tiempoEsperaComando = 300, CancellationToken ct = default)
    {
        await using var conexion = new SqlConnection(cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = Crear(conexion, sql, parametros, tiempoEsperaComando);
        // The raw count is returned, which can be -1 for statements that affect no rows.
        return await comando.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Materializa el primer resultado de una consulta como DataTable.</summary>
    public async Task<DataTable> ExecuteDataTableAsync(
        string cadenaConexion, string sql,
        IReadOnlyDictionary<string, object?>? parametros = null,
        int tiempoEsperaComando = 300, CancellationToken ct = default)
    {
        await using var conexion = new SqlConnection(cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = Crear(conexion, sql, parametros, tiempoEsperaComando);
        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        var tabla = new DataTable();
        // Load consumes the reader's first result set, so later result sets of the command are not
        // kept.
        tabla.Load(lector);
        return tabla;
    }

    /// <summary>
    /// Builds a command with optional named parameters whose SQL types are inferred from the CLR
    /// values by AddWithValue. A null value is sent as DBNull.Value, because a parameter whose
    /// Value is null is treated as not supplied.
    /// </summary>
    private static SqlCommand Crear(SqlConnection conexion, string sql,
                                    IReadOnlyDictionary<string, object?>? parametros, int timeout)
    {
        var comando = conexion.CreateCommand();
        comando.CommandText = sql;
        comando.CommandTimeout = timeout;
        if (parametros is not null)
            foreach (var (nombre, valor) in parametros)
                comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        return comando;
    }

    /// <summary>Lee el resultado actual del lector, hasta el limite de filas indicado.</summary>
    private static async Task<ResultSet> LeerResultadoAsync(SqlDataReader lector, int numeroLote, int maximoFilas, CancellationToken ct)
    {
        // Unnamed columns get a positional placeholder, so SELECT 1, 'a' produces "(sin nombre 1)"
        // and "(sin nombre 2)".
        var columnas = new string[lector.FieldCount];
        var tipos = new Type[lector.FieldCount];
        for (int c = 0; c < lector.FieldCount; c++)
        {
            string nombre = lector.GetName(c);
            columnas[c] = string.IsNullOrEmpty(nombre) ? $"(sin nombre {c + 1})" : nombre;
            tipos[c] = lector.GetFieldType(c) ?? typeof(object);
        }

        var filas = new List<object?[]>();
        bool truncado = false;

        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            // The limit is checked after a successful read: with a limit of 2 and 3 rows, the
            // third read sets truncado; with exactly 2 rows the loop ends normally and truncado
            // stays false. A limit of 0 or less means no limit.
            if (maximoFilas > 0 && filas.Count >= maximoFilas)
            {
                truncado = true;
                break;
            }

            var fila = new object?[lector.FieldCount];
            // GetValues fills the array in column order, matching the names and types gathered
            // above.
            lector.GetValues(fila);
            // Normaliza DBNull a null.
            for (int c = 0; c < fila.Length; c++)
                if (fila[c] is System.DBNull) fila[c] = null;

            filas.Add(fila);
        }

        return new ResultSet
        {
            Columnas = columnas,
            TiposColumna = tipos,
            Filas = filas,
            NumeroLote = numeroLote,
            Truncado = truncado
        };
    }

    /// <summary>
    /// Each error in the event becomes one message; a severity class above 10 is flagged as an
    /// error, because SQL Server uses severities of 10 and below for informational output such as
    /// PRINT.
    /// </summary>
    private static void RecogerMensajes(List<SqlMessage> destino, SqlInfoMessageEventArgs e)
    {
        foreach (SqlError err in e.Errors)
            destino.Add(new SqlMessage(err.Message, err.Class, err.Class > 10));
    }

    /// <summary>
    /// Returns whether a rollback actually happened, which feeds HuboRollback. It returns false
    /// when no transaction exists, or when RollbackAsync throws InvalidOperationException or
    /// SqlException, for example if the server already ended the transaction.
    /// </summary>
    private static async Task<bool> IntentarRollbackAsync(SqlTransaction? transaccion)
    {
        if (transaccion is null) return false;
        try
        {
            await transaccion.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (SqlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a failed result; FilasAfectadas and Resultados keep their defaults, so rows affected
    /// before the failure are not reported.
    /// </summary>
    private static ScriptExecutionResult Fallo(string error, int totalLotes, int ejecutados,
                                               IReadOnlyList<SqlMessage> mensajes, TimeSpan duracion,
                                               bool huboRollback, int? loteConError = null) => new()
    {
        Exito = false,
        Error = error,
        TotalLotes = totalLotes,
        LotesEjecutados = ejecutados,
        Duracion = duracion,
        Mensajes = mensajes,
        HuboRollback = huboRollback,
        LoteConError = loteConError
    };
}

/*
 * Streams rows from SQL Server for the comparison engine. Each enumeration of ReadAsync opens its
 * own connection, runs the text command with any optional parameters, and reads only the first
 * result set. Each record is split by column position, not by name: the key columns come first,
 * then the compared columns. Each record becomes a ComparisonRow, with DBNull turned into null.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using NorveDor.DataCompare.Engine;
 
namespace NorveDor.DataCompare.Sql;
 
/// <summary>
/// Fuente de filas desde SQL Server (T-SQL). Ejecuta la sentencia y
/// extrae columnas de llave y valores comparados.
/// </summary>
public sealed class SqlRowSource : IRowSource
{
    private readonly string _cadenaConexion;
    private readonly string _sql;
    private readonly int _tiempoEsperaComando;
    /// <summary>
    /// When null, the command runs without parameters.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object?>? _parametros;
 
    public SqlRowSource(
        string cadenaConexion,
        string sql,
        IReadOnlyList<string> columnasLlave,
        IReadOnlyList<string> columnasComparadas,
        int tiempoEsperaComando = 600,
        IReadOnlyDictionary<string, object?>? parametros = null)
    {
        _cadenaConexion = cadenaConexion;
        _sql = sql;
        _tiempoEsperaComando = tiempoEsperaComando;
        _parametros = parametros;
        ColumnasLlave = columnasLlave;
        ColumnasComparadas = columnasComparadas;
    }
 
    public IReadOnlyList<string> ColumnasLlave { get; }
    public IReadOnlyList<string> ColumnasComparadas { get; }
 
    public async IAsyncEnumerable<ComparisonRow> ReadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var conexion = new SqlConnection(_cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);
 
        await using var comando = conexion.CreateCommand();
        comando.CommandText = _sql;
        comando.CommandType   = CommandType.Text;
        // CommandTimeout is in seconds, so the default of 600 allows ten minutes.
        comando.CommandTimeout = _tiempoEsperaComando;
 
        // A null value is sent as DBNull.Value, so the parameter reaches the server as SQL NULL.
        if (_parametros is not null)
            foreach (var (k, v) in _parametros)
                comando.Parameters.AddWithValue(k, v ?? DBNull.Value);
 
        await using var lector = await comando
            .ExecuteReaderAsync(CommandBehavior.SingleResult, ct)
            .ConfigureAwait(false);
 
        var cantLlave     = ColumnasLlave.Count;
        var cantComparadas = ColumnasComparadas.Count;
 
        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            // New arrays are made for each row because each yielded ComparisonRow keeps references
            // to its arrays.
            var llave    = new object?[cantLlave];
            var valores  = new object?[cantComparadas];
 
            for (int i = 0; i < cantLlave; i++)
                llave[i] = Normalizar(lector.GetValue(i));
 
            // Compared values start after the key columns. For example, with 2 key columns and 3
            // compared columns, the key uses ordinals 0–1 and the values use ordinals 2–4. Any
            // later columns are ignored.
            for (int i = 0; i < cantComparadas; i++)
                valores[i] = Normalizar(lector.GetValue(cantLlave + i));
 
            yield return new ComparisonRow(llave, valores);
        }
    }
 
    /// <summary>
    /// There is nothing to release here, because the connection, command and reader are disposed
    /// when each ReadAsync enumeration ends.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
 
    // SQL Server devuelve DBNull para NULL; unificamos a null de C#
    private static object? Normalizar(object? valor)
        => valor is DBNull ? null : valor;
}

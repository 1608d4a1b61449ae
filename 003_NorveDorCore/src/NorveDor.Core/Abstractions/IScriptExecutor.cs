using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Ejecuta scripts T-SQL y consultas arbitrarias.
/// </summary>
public interface IScriptExecutor
{
    /// <summary>
    /// Ejecuta un script que puede contener múltiples lotes separados por GO.
    /// Si <paramref name="usarTransaccion"/> es true y un lote falla, se hace
    /// rollback de todo lo aplicado hasta ese punto.
    /// </summary>
    Task<ScriptExecutionResult> ExecuteScriptAsync(string cadenaConexion, string script,
        bool usarTransaccion = true, int tiempoEsperaComando = 300,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>
    /// Ejecuta una consulta SELECT (u otro SQL) y devuelve todos los resultsets
    /// producidos: SELECT, EXEC, o cualquier otra instrucción que retorne datos.
    /// </summary>
    Task<ScriptExecutionResult> ExecuteQueryAsync(string cadenaConexion, string script,
        int maximoFilasPorResultado = 10000, int tiempoEsperaComando = 300,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Ejecuta y devuelve el primer valor de la primera fila.</summary>
    Task<object?> ExecuteScalarAsync(string cadenaConexion, string sql,
        IReadOnlyDictionary<string, object?>? parametros = null,
        int tiempoEsperaComando = 300, CancellationToken ct = default);

    /// <summary>Ejecuta una instrucción sin retorno y devuelve filas afectadas.</summary>
    Task<int> ExecuteNonQueryAsync(string cadenaConexion, string sql,
        IReadOnlyDictionary<string, object?>? parametros = null,
        int tiempoEsperaComando = 300, CancellationToken ct = default);

    /// <summary>Ejecuta y devuelve los datos como DataTable.</summary>
    Task<System.Data.DataTable> ExecuteDataTableAsync(string cadenaConexion, string sql,
        IReadOnlyDictionary<string, object?>? parametros = null,
        int tiempoEsperaComando = 300, CancellationToken ct = default);
}

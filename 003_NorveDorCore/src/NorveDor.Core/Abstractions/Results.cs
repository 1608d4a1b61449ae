using NorveDor.Core.Models;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// VersionServidor is optional and may be null, for example when the test fails. Duracion defaults
/// to TimeSpan.Zero when it is not set.
/// </summary>
public sealed record ConnectionTestResult(
    bool Exito,
    string Mensaje,
    string? VersionServidor = null,
    TimeSpan Duracion = default);

/// <summary>Resultado de ejecutar un script de despliegue.</summary>
public sealed record SchemaDeployResult(
    bool Exito,
    IReadOnlyList<string> Mensajes,
    string? Error,
    TimeSpan Duracion);

/// <summary>
/// Resultado de ejecutar un script (DML, DDL u otro SQL).
/// Solo las instrucciones que retornan filas (SELECT, EXEC, etc.) producen resultsets.
/// </summary>
public sealed class ScriptExecutionResult
{
    /// <summary>
    /// Resultados and Mensajes default to empty arrays rather than null, so callers can iterate
    /// them without a null check.
    /// </summary>
    public bool Exito { get; init; }

    /// <summary>Lotes ejecutados exitosamente (delimitados por GO).</summary>
    public int LotesEjecutados { get; init; }

    /// <summary>Total de lotes en el script.</summary>
    public int TotalLotes { get; init; }

    /// <summary>Filas afectadas por las instrucciones no-query.</summary>
    public long FilasAfectadas { get; init; }

    public TimeSpan Duracion { get; init; }
    public string? Error { get; init; }

    /// <summary>Índice del lote que causó el error.</summary>
    public int? LoteConError { get; init; }

    /// <summary>Indica que se hizo rollback de cambios parciales.</summary>
    public bool HuboRollback { get; init; }

    /// <summary>
    /// Resultsets retornados por instrucciones que generan datos (SELECT, EXEC, etc.).
    /// </summary>
    public IReadOnlyList<ResultSet> Resultados { get; init; } = Array.Empty<ResultSet>();

    /// <summary>Mensajes informativos del motor (PRINT, RAISERROR informativos, etc.).</summary>
    public IReadOnlyList<SqlMessage> Mensajes { get; init; } = Array.Empty<SqlMessage>();
}

/// <summary>
/// Un resultset completo. Una instrucción puede producir varios (ej. múltiples SELECT,
/// un EXEC que internamente ejecuta varios SELECT).
/// </summary>
public sealed class ResultSet
{
    /// <summary>
    /// Columnas, TiposColumna and every row array are parallel. Index i names, types and holds the
    /// same column, so all three must have the same length.
    /// </summary>
    public required IReadOnlyList<string> Columnas { get; init; }

    /// <summary>Tipos CLR de cada columna.</summary>
    public required IReadOnlyList<Type> TiposColumna { get; init; }

    /// <summary>
    /// Filas. Los valores son null cuando la celda es SQL NULL.
    /// </summary>
    public required IReadOnlyList<object?[]> Filas { get; init; }

    /// <summary>Posición del lote del script que generó este resultset.</summary>
    public int NumeroLote { get; init; }

    /// <summary>Indica que se alcanzó el límite de filas configurado y puede haber más.</summary>
    public bool Truncado { get; init; }
}

/// <summary>Mensaje informativo o error generado por el motor.</summary>
public sealed record SqlMessage(
    string Texto,
    byte Severidad = 0,
    bool EsError = false);

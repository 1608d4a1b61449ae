using NorveDor.Core.DataComparison;
using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Comparador de datos entre dos bases de datos SQL Server.
/// </summary>
public interface IDataComparer
{
    /// <summary>
    /// Each side is given as a connection string plus a database name. Only the tables listed in
    /// tablas are compared.
    /// </summary>
    Task<DataCompareResult> CompareAsync(
        string cadenaOrigen, string baseOrigen,
        string cadenaDestino, string baseDestino,
        IReadOnlyList<TableCompareConfig> tablas,
        DataCompareOptions opciones,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default);
}

using NorveDor.Core.DataComparison;
using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Resuelve las tablas compartidas entre dos bases de datos.
/// </summary>
public interface ITableMatcher
{
    /// <summary>
    /// The result is what IDataComparer.CompareAsync takes as tablas, built from the same four
    /// connection arguments.
    /// </summary>
    Task<IReadOnlyList<TableCompareConfig>> DiscoverAsync(
        string cadenaOrigen, string baseOrigen,
        string cadenaDestino, string baseDestino,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default);
}

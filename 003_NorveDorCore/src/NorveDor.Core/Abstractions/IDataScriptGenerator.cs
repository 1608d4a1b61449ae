using NorveDor.Core.DataComparison;
using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Genera el script T-SQL que lleva los datos de la base destino
/// al estado de la base origen.
/// </summary>
public interface IDataScriptGenerator
{
    /// <summary>
    /// Genera el script. Si se indica <paramref name="ordenTablas"/>,
    /// las tablas se procesan en ese orden.
    /// </summary>
    Task<string> GenerateAsync(DataCompareResult resultado, DataCompareOptions opciones,
        IReadOnlyList<string>? ordenTablas = null,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default);
}

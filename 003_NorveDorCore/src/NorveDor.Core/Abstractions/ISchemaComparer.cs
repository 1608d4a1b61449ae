using NorveDor.Core.Comparison;
using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Compara el esquema de dos fuentes y genera scripts de sincronización.
/// </summary>
public interface ISchemaComparer
{
    /// <summary>
    /// Compara dos fuentes de esquema.
    /// </summary>
    Task<SchemaComparisonResultModel> CompareAsync(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default);

    /// <summary>
    /// Genera el script T-SQL que lleva el destino al estado del origen.
    /// </summary>
    Task<string> GenerateScriptAsync(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones,
        IReadOnlySet<string>? clavesIncluidas = null,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default);

    /// <summary>
    /// Aplica el script directamente sobre el destino.
    /// </summary>
    Task<SchemaDeployResult> ApplyAsync(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones,
        IReadOnlySet<string>? clavesIncluidas = null,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default);
}

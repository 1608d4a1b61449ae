using NorveDor.Core.Comparison;
using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Compara un esquema de referencia contra múltiples bases tenant.
/// </summary>
public interface IMultiTenantComparer
{
    /// <summary>
    /// Resuelve la lista de bases destino según la configuración.
    /// </summary>
    Task<IReadOnlyList<string>> ResolveTargetsAsync(
        MultiTenantConfig configuracion, CancellationToken ct = default);

    /// <summary>
    /// Compara la base de referencia contra cada tenant.
    /// </summary>
    Task<MultiTenantResult> CompareAllAsync(
        MultiTenantConfig configuracion,
        bool generarScripts = false,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default);
}

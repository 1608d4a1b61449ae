/*
 * Declares storage for comparison projects: loading and saving one at a given file path, plus a
 * separate recent-projects list that can be read, added to, updated and pruned.
 */
using NorveDor.Core.Projects;

namespace NorveDor.Core.Abstractions;

/// <summary>Almacén de proyectos y del registro de recientes.</summary>
public interface IProjectStore
{
    /// <summary>
    /// The result is nullable, so callers must handle getting no project back.
    /// </summary>
    Task<ComparisonProject?> LoadAsync(string ruta, CancellationToken ct = default);
    Task SaveAsync(ComparisonProject proyecto, string ruta, CancellationToken ct = default);

    Task<IReadOnlyList<RecentProject>> GetRecentAsync(CancellationToken ct = default);
    Task RegisterRecentAsync(ComparisonProject proyecto, CancellationToken ct = default);
    Task UpdateRecentAsync(RecentProject entrada, CancellationToken ct = default);
    Task RemoveRecentAsync(Guid id, CancellationToken ct = default);
}

using NorveDor.Core.Models;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Repositorio de conexiones guardadas.
/// </summary>
public interface IConnectionRepository
{
    Task<IReadOnlyList<SavedConnection>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// A null result means no saved connection has that id.
    /// </summary>
    Task<SavedConnection?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Guarda o actualiza. La contraseña en texto plano se protege antes de persistir.
    /// </summary>
    Task SaveAsync(SavedConnection conexion, string? contrasenaPlana, CancellationToken ct = default);
    /// <summary>
    /// Connections are identified by Guid for lookup and deletion, not by name.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>Ruta al archivo de conexiones.</summary>
    string RutaArchivo { get; }
}

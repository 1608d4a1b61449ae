using NorveDor.Core.Models;
using NorveDor.Core.Progress;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Crea y gestiona snapshots (archivos .dacpac) de bases de datos.
/// Sirve tanto para respaldos manuales como para los respaldos
/// automáticos.
/// </summary>
public interface ISnapshotService
{
    /// <summary>Extrae el esquema de una base hacia un .dacpac.</summary>
    Task<Snapshot> CreateAsync(string cadenaConexion, string baseDatos, string rutaDestino,
        string nombre, string? nota = null, bool esRespaldoAutomatico = false,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Lee los metadatos de un .dacpac.</summary>
    Task<Snapshot?> ReadMetadataAsync(string rutaDacpac, CancellationToken ct = default);

    /// <summary>Carpeta de snapshots de uso general.</summary>
    string CarpetaSnapshots { get; }

    /// <summary>Lista todos los snapshots indexados en la biblioteca.</summary>
    Task<IReadOnlyList<Snapshot>> GetLibraryAsync(CancellationToken ct = default);

    /// <summary>Registra un snapshot en la biblioteca.</summary>
    Task SaveToLibraryAsync(Snapshot snapshot, CancellationToken ct = default);

    /// <summary>
    /// Elimina un snapshot de la biblioteca.
    /// Si <paramref name="borrarArchivo"/> es true, también borra el .dacpac del disco.
    /// </summary>
    Task RemoveFromLibraryAsync(Guid id, bool borrarArchivo, CancellationToken ct = default);
}

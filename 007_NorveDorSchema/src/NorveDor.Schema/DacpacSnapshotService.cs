/*
 * Manages .dacpac schema snapshots and an index of them. CreateAsync extracts the schema of one
 * database, without table data, into a .dacpac on a thread-pool thread. It builds a Snapshot from
 * the resulting file and records it in biblioteca.json. ReadMetadataAsync reads an existing
 * package without touching the index. Edits to the index go through a semaphore, and the library
 * is returned newest first.
 */
using Microsoft.SqlServer.Dac;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;

namespace NorveDor.Schema;

/// <summary>
/// Snapshots de esquema como archivos .dacpac: los extrae con DacFx y lleva la biblioteca,
/// un índice JSON en la carpeta de snapshots.
/// </summary>
public sealed class DacpacSnapshotService : ISnapshotService
{
    /// <summary>
    /// Serializes edits to the index; GetLibraryAsync reads it without taking this lock.
    /// </summary>
    private readonly SemaphoreSlim _cerrojo = new(1, 1);

    public DacpacSnapshotService(AppPaths rutas)
    {
        ArgumentNullException.ThrowIfNull(rutas);
        CarpetaSnapshots = rutas.CarpetaSnapshots;
    }

    /// <inheritdoc />
    public string CarpetaSnapshots { get; }

    /// <summary>Índice de la biblioteca.</summary>
    private string ArchivoBiblioteca => Path.Combine(CarpetaSnapshots, "biblioteca.json");

    /// <inheritdoc />
    public async Task<Snapshot> CreateAsync(string cadenaConexion, string baseDatos, string rutaDestino,
        string nombre, string? nota = null, bool esRespaldoAutomatico = false,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default)
    {
        // Storing the full path keeps RutaArchivo in one form for the path comparisons in
        // SaveToLibraryAsync and RemoveFromLibraryAsync.
        var ruta = Path.GetFullPath(rutaDestino);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        progreso.Report("Extrayendo el esquema", baseDatos);

        // Extract is synchronous, so it runs inside Task.Run; the token goes to both calls.
        await Task.Run(() =>
        {
            // The connection string is rewritten to point at baseDatos before extraction.
            var servicios = new DacServices(SqlConnectionStringBuilderService.WithDatabase(cadenaConexion, baseDatos));
            servicios.ProgressChanged += (_, e) => progreso.Report("Extrayendo el esquema", e.Message);
            // The package version is fixed at 1.0.0, matching the Version string set below.
            servicios.Extract(ruta, baseDatos, nombre, new Version(1, 0, 0), nota, null,
                new DacExtractOptions { ExtractAllTableData = false }, ct);
        }, ct).ConfigureAwait(false);

        // The size is read from the file that was just written on disk.
        var snapshot = new Snapshot
        {
            Nombre = nombre,
            Nota = nota,
            Servidor = SqlConnectionStringBuilderService.GetServer(cadenaConexion) ?? string.Empty,
            BaseDatos = baseDatos,
            RutaArchivo = ruta,
            TamanoBytes = new FileInfo(ruta).Length,
            Version = "1.0.0",
            EsRespaldoAutomatico = esRespaldoAutomatico
        };

        // If this call fails, the .dacpac is left on disk but not listed.
        await SaveToLibraryAsync(snapshot, ct).ConfigureAwait(false);
        progreso.Report("Snapshot creado", snapshot.TamanoLegible);
        return snapshot;
    }

    /// <inheritdoc />
    public Task<Snapshot?> ReadMetadataAsync(string rutaDacpac, CancellationToken ct = default)
    {
        var ruta = Path.GetFullPath(rutaDacpac);
        if (!File.Exists(ruta))
        {
            // A missing file returns null instead of throwing.
            return Task.FromResult<Snapshot?>(null);
        }

        return Task.Run<Snapshot?>(() =>
        {
            // The package is opened read-only with an in-memory model; the creation date comes
            // from the file's last write time.
            using var paquete = DacPackage.Load(ruta, DacSchemaModelStorageType.Memory, FileAccess.Read);
            var archivo = new FileInfo(ruta);
            return new Snapshot
            {
                Nombre = Path.GetFileNameWithoutExtension(ruta),
                Nota = string.IsNullOrWhiteSpace(paquete.Description) ? null : paquete.Description,
                BaseDatos = paquete.Name ?? string.Empty,
                RutaArchivo = ruta,
                TamanoBytes = archivo.Length,
                FechaCreacion = archivo.LastWriteTime,
                Version = paquete.Version?.ToString()
            };
        }, ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Snapshot>> GetLibraryAsync(CancellationToken ct = default)
    {
        var lista = await LeerAsync(ct).ConfigureAwait(false);
        return lista.OrderByDescending(s => s.FechaCreacion).ToList();
    }

    /// <inheritdoc />
    public async Task SaveToLibraryAsync(Snapshot snapshot, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        await _cerrojo.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lista = await LeerAsync(ct).ConfigureAwait(false);
            // Matching by Id or by path, case-insensitively, means re-extracting to the same file
            // replaces its old entry. Example: "C:\S\a.dacpac" replaces "c:\s\A.DACPAC".
            lista.RemoveAll(s => s.Id == snapshot.Id ||
                                 string.Equals(s.RutaArchivo, snapshot.RutaArchivo, StringComparison.OrdinalIgnoreCase));
            lista.Add(snapshot);
            await JsonStore.WriteAsync(ArchivoBiblioteca, lista, ct).ConfigureAwait(false);
        }
        finally
        {
            _cerrojo.Release();
        }
    }

    /// <inheritdoc />
    public async Task RemoveFromLibraryAsync(Guid id, bool borrarArchivo, CancellationToken ct = default)
    {
        await _cerrojo.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lista = await LeerAsync(ct).ConfigureAwait(false);
            var snapshot = lista.FirstOrDefault(s => s.Id == id);
            if (snapshot is null)
            {
                // An unknown id returns without rewriting the index.
                return;
            }

            lista.Remove(snapshot);
            // The index is saved before the file is deleted, so a failed delete leaves an unlisted
            // file.
            await JsonStore.WriteAsync(ArchivoBiblioteca, lista, ct).ConfigureAwait(false);

            // Solo se borran del disco los archivos que viven en la carpeta de snapshots de la aplicación.
            var carpeta = Path.GetFullPath(CarpetaSnapshots) + Path.DirectorySeparatorChar;
            // The trailing separator stops sibling folders from passing the prefix test. For
            // example, ...\snapshotsOld\x.dacpac does not start with ...\snapshots\.
            if (borrarArchivo && snapshot.ArchivoExiste &&
                Path.GetFullPath(snapshot.RutaArchivo).StartsWith(carpeta, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(snapshot.RutaArchivo);
            }
        }
        finally
        {
            _cerrojo.Release();
        }
    }

    /// <summary>
    /// This method takes no lock itself; its edit callers already hold _cerrojo. A missing index
    /// yields an empty list.
    /// </summary>
    private Task<List<Snapshot>> LeerAsync(CancellationToken ct) =>
        JsonStore.ReadAsync(ArchivoBiblioteca, new List<Snapshot>(), ct);
}

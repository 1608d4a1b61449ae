/*
 * Reads and writes project files at any path through JsonStore, and keeps a recent-projects list
 * in one JSON file under the data folder. LoadAsync sets RutaArchivo to the path it read from.
 * SaveAsync writes the project and then registers it as recent. Every change to the recent list is
 * a read-modify-write of the whole file under one semaphore.
 */
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Projects;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;

namespace NorveDor.Data.Projects;

/// <summary>
/// Proyectos como archivos <c>.ossproj</c> (JSON) donde el usuario los guarde, y la lista de
/// recientes en <c>proyectos-recientes.json</c> de la carpeta de datos. Guardar un proyecto lo
/// registra también como reciente.
/// </summary>
public sealed class JsonProjectStore : IProjectStore
{
    private readonly string _rutaRecientes;
    /// <summary>
    /// A single permit serializes every access to the recent-projects file made through this
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _candado = new(1, 1);

    public JsonProjectStore(IAppPaths rutas)
    {
        _rutaRecientes = Path.Combine(rutas.CarpetaDatos, "proyectos-recientes.json");
    }

    /// <summary>
    /// A missing file throws. A file that is empty or contains JSON null yields null rather than an
    /// exception.
    /// </summary>
    public async Task<ComparisonProject?> LoadAsync(string ruta, CancellationToken ct = default)
    {
        if (!File.Exists(ruta))
            throw new FileNotFoundException($"No existe el proyecto '{ruta}'.", ruta);

        var proyecto = await JsonStore.ReadAsync<ComparisonProject?>(ruta, null, ct).ConfigureAwait(false);
        if (proyecto is not null)
            proyecto.RutaArchivo = ruta;
        return proyecto;
    }

    /// <summary>
    /// The project is written first, so a failed write leaves RutaArchivo and the recent list
    /// untouched.
    /// </summary>
    public async Task SaveAsync(ComparisonProject proyecto, string ruta, CancellationToken ct = default)
    {
        await JsonStore.WriteAsync(ruta, proyecto, ct).ConfigureAwait(false);
        proyecto.RutaArchivo = ruta;
        await RegisterRecentAsync(proyecto, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<RecentProject>> GetRecentAsync(CancellationToken ct = default) =>
        await LeerAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// The entry is removed by Id and reinserted at index 0, so the list stays most-recent-first
    /// without duplicates.
    /// </summary>
    public Task RegisterRecentAsync(ComparisonProject proyecto, CancellationToken ct = default)
    {
        var entrada = RecentProject.FromProject(proyecto);
        entrada.OrigenServidor = Servidor(proyecto.Origen);
        entrada.DestinoServidor = Servidor(proyecto.Destino);
        return ModificarAsync(lista =>
        {
            lista.RemoveAll(p => p.Id == entrada.Id);
            lista.Insert(0, entrada);
        }, ct);
    }

    /// <summary>
    /// Ids that are not in the list are ignored, although the file is still rewritten.
    /// </summary>
    public Task UpdateRecentAsync(RecentProject entrada, CancellationToken ct = default) =>
        ModificarAsync(lista =>
        {
            var indice = lista.FindIndex(p => p.Id == entrada.Id);
            if (indice >= 0)
                lista[indice] = entrada;
        }, ct);

    public Task RemoveRecentAsync(Guid id, CancellationToken ct = default) =>
        ModificarAsync(lista => lista.RemoveAll(p => p.Id == id), ct);

    /// <summary>
    /// A missing recents file yields a new empty list.
    /// </summary>
    private async Task<List<RecentProject>> LeerAsync(CancellationToken ct)
    {
        await _candado.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await JsonStore.ReadAsync(_rutaRecientes, new List<RecentProject>(), ct).ConfigureAwait(false);
        }
        finally
        {
            _candado.Release();
        }
    }

    /// <summary>
    /// Holding the lock across read, change and write keeps concurrent calls from overwriting each
    /// other's edits.
    /// </summary>
    private async Task ModificarAsync(Action<List<RecentProject>> cambio, CancellationToken ct)
    {
        await _candado.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lista = await JsonStore.ReadAsync(_rutaRecientes, new List<RecentProject>(), ct).ConfigureAwait(false);
            cambio(lista);
            await JsonStore.WriteAsync(_rutaRecientes, lista, ct).ConfigureAwait(false);
        }
        finally
        {
            _candado.Release();
        }
    }

    /// <summary>
    /// Only database sources with a non-blank connection string yield a server name; every other
    /// source yields null.
    /// </summary>
    private static string? Servidor(SchemaSource origen) =>
        origen.Tipo == SchemaSourceKind.BaseDatos && !string.IsNullOrWhiteSpace(origen.CadenaConexion)
            ? SqlConnectionStringBuilderService.GetServer(origen.CadenaConexion)
            : null;
}

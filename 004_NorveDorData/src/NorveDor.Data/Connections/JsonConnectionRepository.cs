using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Core.Utils;

namespace NorveDor.Data.Connections;

/// <summary>
/// Repositorio de conexiones guardadas sobre un archivo JSON (%AppData%, lo aporta <see cref="AppPaths"/>).
///
/// Decisiones:
/// - Cada llamada lee/escribe el fichero completo: el catálogo es pequeño y esto evita estado en memoria que se
///   quede desfasado entre la consola WPF y la app web (ambas leen el mismo archivo).
/// - Escrituras serializadas con un <see cref="SemaphoreSlim"/> dentro del proceso. La otra app es de solo lectura,
///   así que no hay escritores concurrentes entre procesos.
/// - La contraseña se guarda protegida ("D:" DPAPI); aquí es donde se cifra. Si no llega contraseña en
///   <see cref="SaveAsync"/>, se conserva la que ya hubiera guardada para esa conexión.
/// </summary>
public sealed class JsonConnectionRepository : IConnectionRepository
{
    private readonly IPasswordProtector _protector;
    /// <summary>
    /// Single slot, so one operation runs at a time within this process, reads included, and a read
    /// never sees a half-written file from this process. It is not reentrant: no method may call
    /// another while holding it.
    /// </summary>
    private readonly SemaphoreSlim _candado = new(1, 1);

    public JsonConnectionRepository(AppPaths rutas, IPasswordProtector protector)
    {
        ArgumentNullException.ThrowIfNull(rutas);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        RutaArchivo = rutas.ArchivoConexiones;
    }

    /// <summary>Ruta del JSON; útil para diagnóstico y para que WPF/web muestren dónde están.</summary>
    public string RutaArchivo { get; }

    public async Task<IReadOnlyList<SavedConnection>> GetAllAsync(CancellationToken ct = default)
    {
        await _candado.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lista = await JsonStore.ReadAsync(RutaArchivo, new List<SavedConnection>(), ct).ConfigureAwait(false);
            var ordenadas = new List<SavedConnection>();
            // Favourites come first, then entries sorted by name, ignoring case in the current
            // culture.
            ordenadas.AddRange(lista.OrderByDescending(c => c.Favorita).ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase));
            return ordenadas.AsReadOnly();
        }
        finally
        {
            _candado.Release();
        }
    }

    public async Task<SavedConnection?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // This goes through GetAllAsync, so it reads the whole file and takes the lock itself.
        var todas = await GetAllAsync(ct).ConfigureAwait(false);
        return todas.FirstOrDefault(c => c.Id == id);
    }

    public async Task SaveAsync(SavedConnection conexion, string? contrasenaPlana, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(conexion);

        await _candado.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lista = await JsonStore.ReadAsync(RutaArchivo, new List<SavedConnection>(), ct).ConfigureAwait(false);

            // Credentials are set on the clone, never on the argument passed in.
            var copia = conexion.Clone();
            if (copia.Autenticacion == AuthenticationType.Windows)
            {
                // En autenticación integrada no hay credenciales que guardar.
                copia.ContrasenaProtegida = null;
                copia.Usuario = null;
            }
            else if (contrasenaPlana is not null)
            {
                // Llega una contraseña nueva (el usuario la ha escrito o ha confirmado borrarla).
                copia.ContrasenaProtegida = _protector.Protect(contrasenaPlana);
            }
            else
            {
                // Edición sin tocar la contraseña: conservar la ya guardada de esa misma conexión.
                copia.ContrasenaProtegida = lista.FirstOrDefault(c => c.Id == copia.Id)?.ContrasenaProtegida;
            }

            // Id is the key: an existing entry is replaced in place and keeps its position, while
            // a new one is appended.
            var indice = lista.FindIndex(c => c.Id == copia.Id);
            if (indice >= 0)
            {
                lista[indice] = copia;
            }
            else
            {
                lista.Add(copia);
            }

            await JsonStore.WriteAsync(RutaArchivo, lista, ct).ConfigureAwait(false);
        }
        finally
        {
            _candado.Release();
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _candado.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lista = await JsonStore.ReadAsync(RutaArchivo, new List<SavedConnection>(), ct).ConfigureAwait(false);
            // The file is rewritten only when something was removed; an unknown id leaves it
            // untouched.
            if (lista.RemoveAll(c => c.Id == id) > 0)
            {
                await JsonStore.WriteAsync(RutaArchivo, lista, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _candado.Release();
        }
    }
}

// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

using System.Text.Json;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// El archivo local de la licencia (<c>licencia.json</c>). Leerlo no da ninguna licencia:
/// solo el servidor la emite.
/// </summary>
public sealed class LicenseStore
{
    private readonly ILicenseSecretStore? _secretos;

    /// <param name="path">Ruta del archivo.</param>
    /// <param name="secrets">Envoltorio de la clave guardada; <c>null</c> si va sin proteger.</param>
    public LicenseStore(string path, ILicenseSecretStore? secrets)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
        _secretos = secrets;
    }

    /// <summary>Ruta del archivo.</summary>
    public string Path { get; }

    /// <summary>Lee el archivo; <c>null</c> si no existe o no se puede leer.</summary>
    public LicenseFile? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            var archivo = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(Path), Json);
            if (archivo?.Key is { Length: > 0 } clave && _secretos is not null)
            {
                archivo = archivo with { Key = _secretos.Unprotect(clave) };
            }

            return archivo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>Lo que guarda <c>licencia.json</c>.</summary>
public sealed record LicenseFile(string? Key, string? Holder, string? Email);

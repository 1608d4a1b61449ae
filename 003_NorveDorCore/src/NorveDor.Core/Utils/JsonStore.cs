using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorveDor.Core.Utils;

/// <summary>Lee y escribe objetos como archivos JSON legibles.</summary>
public static class JsonStore
{
    public static readonly JsonSerializerOptions Opciones = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Lee el archivo; si no existe o está vacío devuelve <paramref name="predeterminado"/>.</summary>
    public static async Task<T> ReadAsync<T>(string ruta, T predeterminado, CancellationToken ct = default)
    {
        if (!File.Exists(ruta))
            return predeterminado;

        await using var flujo = File.OpenRead(ruta);
        if (flujo.Length == 0)
            return predeterminado;
        return await JsonSerializer.DeserializeAsync<T>(flujo, Opciones, ct).ConfigureAwait(false) ?? predeterminado;
    }

    /// <summary>Escribe el archivo por completo (en uno temporal que luego lo reemplaza).</summary>
    public static async Task WriteAsync<T>(string ruta, T valor, CancellationToken ct = default)
    {
        var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
        if (!string.IsNullOrEmpty(carpeta))
            Directory.CreateDirectory(carpeta);

        var temporal = ruta + ".tmp";
        await using (var flujo = File.Create(temporal))
            await JsonSerializer.SerializeAsync(flujo, valor, Opciones, ct).ConfigureAwait(false);
        File.Move(temporal, ruta, overwrite: true);
    }
}

/*
 * Describes a saved database snapshot file: where it came from, its path, size and creation time,
 * plus derived text for display and for grouping by server and database.
 */
namespace NorveDor.Core.Models;

public sealed class Snapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Nombre { get; set; } = string.Empty;

    public string? Nota { get; set; }

    public string Servidor { get; set; } = string.Empty;

    public string BaseDatos { get; set; } = string.Empty;

    public string RutaArchivo { get; set; } = string.Empty;

    public long TamanoBytes { get; set; }

    public DateTimeOffset FechaCreacion { get; set; } = DateTimeOffset.Now;

    public string? Version { get; set; }

    public bool EsRespaldoAutomatico { get; set; }

    public bool ArchivoExiste => !string.IsNullOrWhiteSpace(RutaArchivo) && File.Exists(RutaArchivo);

    public string TamanoLegible => FormatearTamano(TamanoBytes);

    public string ClaveAgrupacion => $"{Servidor} · {BaseDatos}";

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or GB is reached. For example, 1536 bytes
    /// gives "1.5 KB", and anything larger than GB stays in GB, so five terabytes shows as "5120
    /// GB".
    /// </summary>
    private static string FormatearTamano(long bytes)
    {
        string[] unidades = ["B", "KB", "MB", "GB"];
        double valor = bytes;
        var indice = 0;

        while (valor >= 1024 && indice < unidades.Length - 1)
        {
            valor /= 1024;
            indice++;
        }

        return $"{valor:0.#} {unidades[indice]}";
    }

    public override string ToString()
    {
        return $"{Nombre} ({FechaCreacion:yyyy-MM-dd HH:mm})";
    }
}

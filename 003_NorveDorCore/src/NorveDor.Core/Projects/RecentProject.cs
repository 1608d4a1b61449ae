/*
 * Keeps a light summary of a comparison project for a recent-projects list. FromProject builds it
 * from a full project, and display helpers describe the endpoints and whether the file is still on
 * disk.
 */
namespace NorveDor.Core.Projects;

public sealed class RecentProject
{
    public Guid Id { get; set; }

    public string Nombre { get; set; } = string.Empty;

    public string? Descripcion { get; set; }

    public ProjectKind Tipo { get; set; }

    public bool Favorito { get; set; }

    public string? RutaArchivo { get; set; }

    public string? OrigenServidor { get; set; }

    public string? DestinoServidor { get; set; }

    public string OrigenDescripcion { get; set; } = string.Empty;

    public string DestinoDescripcion { get; set; } = string.Empty;

    public DateTimeOffset FechaCreacion { get; set; }

    public DateTimeOffset? FechaUltimaEjecucion { get; set; }

    /// <summary>
    /// Checks the disk on every read; a blank path counts as missing without touching the file
    /// system.
    /// </summary>
    public bool ArchivoExiste => !string.IsNullOrWhiteSpace(RutaArchivo) && File.Exists(RutaArchivo);

    /// <summary>
    /// Joins the source and destination descriptions with a right arrow set between spaces.
    /// </summary>
    public string Extremos => OrigenDescripcion + " \u2192 " + DestinoDescripcion;

    /// <summary>
    /// Copies only summary fields, and stores the endpoints as the description text of each source.
    /// </summary>
    public static RecentProject FromProject(ComparisonProject proyecto)
    {
        return new RecentProject
        {
            Id = proyecto.Id,
            Nombre = proyecto.Nombre,
            Descripcion = proyecto.Descripcion,
            Tipo = proyecto.Tipo,
            Favorito = proyecto.Favorito,
            RutaArchivo = proyecto.RutaArchivo,
            OrigenDescripcion = proyecto.Origen.Descripcion,
            DestinoDescripcion = proyecto.Destino.Descripcion,
            FechaCreacion = proyecto.FechaCreacion,
            FechaUltimaEjecucion = proyecto.FechaUltimaEjecucion
        };
    }

    public override string ToString()
    {
        return Nombre;
    }
}

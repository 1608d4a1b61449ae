/*
 * Holds everything a comparison project saves: source and destination, schema and data comparison
 * options, tables chosen for data comparison, optional multi-tenant settings and excluded objects.
 * Extension and DescripcionFiltro describe the project file type, and Clone lets callers work on a
 * copy.
 */
using NorveDor.Core.Comparison;

namespace NorveDor.Core.Projects;

public sealed class ComparisonProject
{
    public const string Extension = ".ossproj";

    public const string DescripcionFiltro = "Proyecto de DravonixSQL Studio";

    public int VersionFormato { get; set; } = 1;

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Nombre { get; set; } = "Proyecto sin nombre";

    public string? Descripcion { get; set; }

    public ProjectKind Tipo { get; set; } = ProjectKind.Esquema;

    public bool Favorito { get; set; }

    public DateTimeOffset FechaCreacion { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? FechaUltimaEjecucion { get; set; }

    public SchemaSource Origen { get; set; } = new();

    public SchemaSource Destino { get; set; } = new();

    public NorveDor.Core.Comparison.SchemaComparisonOptions OpcionesEsquema { get; set; }
        = NorveDor.Core.Comparison.SchemaComparisonOptions.Balanced();

    public NorveDor.Core.DataComparison.DataCompareOptions OpcionesDatos { get; set; } = new();

    public List<NorveDor.Core.DataComparison.TableCompareConfig> TablasDatos { get; set; } = new();

    public NorveDor.Core.Comparison.MultiTenantConfig? MultiTenant { get; set; }

    public List<string> ObjetosExcluidos { get; set; } = new();

    /// <summary>
    /// System.Text.Json skips this property, so the location of the project file is never written
    /// into or read from the file's contents.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? RutaArchivo { get; set; }

    /// <summary>
    /// Calls the Clone of each nested settings object and builds new lists, cloning every table
    /// entry. Adding or removing items on the copy therefore leaves the original's lists untouched.
    /// A null MultiTenant stays null, and RutaArchivo is carried over.
    /// </summary>
    public ComparisonProject Clone()
    {
        return new ComparisonProject
        {
            VersionFormato = VersionFormato,
            Id = Id,
            Nombre = Nombre,
            Descripcion = Descripcion,
            Tipo = Tipo,
            Favorito = Favorito,
            FechaCreacion = FechaCreacion,
            FechaUltimaEjecucion = FechaUltimaEjecucion,
            Origen = Origen.Clone(),
            Destino = Destino.Clone(),
            OpcionesEsquema = OpcionesEsquema.Clone(),
            OpcionesDatos = OpcionesDatos.Clone(),
            TablasDatos = TablasDatos.Select(t => t.Clone()).ToList(),
            MultiTenant = MultiTenant?.Clone(),
            ObjetosExcluidos = ObjetosExcluidos.ToList(),
            RutaArchivo = RutaArchivo
        };
    }

    public override string ToString()
    {
        return $"{Nombre} ({Tipo})";
    }
}

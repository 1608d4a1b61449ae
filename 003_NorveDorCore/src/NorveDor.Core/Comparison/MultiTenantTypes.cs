namespace NorveDor.Core.Comparison;

/// <summary>
/// Configuración de una comparación multi-tenant.
///
/// Una base maestra y muchas bases que comparten su forma —una por cliente, por
/// ejemplo—: la maestra es la referencia y el resto se compara contra ella.
/// </summary>
public sealed class MultiTenantConfig
{
    /// <summary>Base maestra: la referencia.</summary>
    public required SchemaSource Maestra { get; set; }

    /// <summary>
    /// Servidor donde viven las bases destino. Si es null, se usa el de la maestra.
    /// </summary>
    public string? CadenaConexionDestinos { get; set; }

    /// <summary>
    /// Bases concretas a comparar. Si está vacía, se resuelven por patrón.
    /// </summary>
    public List<string> BasesDestino { get; set; } = new();

    /// <summary>
    /// Patrón de nombres de base destino. Acepta comodines SQL: <c>Cli_%</c>, <c>%_QA</c>.
    /// Se ignora si <see cref="BasesDestino"/> no está vacío.
    /// </summary>
    public string? PatronNombre { get; set; }

    /// <summary>Bases a omitir aunque casen con el patrón.</summary>
    public List<string> BasesExcluidas { get; set; } = new();

    /// <summary>Cuántas bases se comparan a la vez.</summary>
    public int GradoParalelismo { get; set; } = 4;

    /// <summary>Si falla una base, se detiene el resto en vez de seguir con las demás.</summary>
    public bool DetenerAlPrimerError { get; set; }

    /// <summary>Opciones aplicadas a cada comparación par a par.</summary>
    public SchemaComparisonOptions Opciones { get; set; } = new();

    /// <summary>
    /// Maestra, both lists and Opciones are cloned, so edits to the copy never reach this
    /// configuration. The remaining members are strings or value types.
    /// </summary>
    public MultiTenantConfig Clone() => new()
    {
        Maestra = Maestra.Clone(),
        CadenaConexionDestinos = CadenaConexionDestinos,
        BasesDestino = BasesDestino.ToList(),
        PatronNombre = PatronNombre,
        BasesExcluidas = BasesExcluidas.ToList(),
        GradoParalelismo = GradoParalelismo,
        DetenerAlPrimerError = DetenerAlPrimerError,
        Opciones = Opciones.Clone()
    };
}

/// <summary>Resultado de comparar la maestra contra una base concreta.</summary>
public sealed class TenantComparisonResult
{
    public required string BaseDatos { get; init; }
    public TenantState Estado { get; set; }
    /// <summary>
    /// This is set on its own and is not computed from SoloEnMaestra, SoloEnTenant and Distintos,
    /// so whoever fills the result must keep them consistent.
    /// </summary>
    public int TotalDiferencias { get; set; }
    public int SoloEnMaestra { get; set; }
    public int SoloEnTenant { get; set; }
    public int Distintos { get; set; }
    /// <summary>
    /// Null means this base has not been compared yet.
    /// </summary>
    public DateTimeOffset? UltimaComparacion { get; set; }
    public TimeSpan Duracion { get; set; }

    /// <summary>Motivo del error cuando <see cref="Estado"/> es <see cref="TenantState.Error"/>.</summary>
    public string? Error { get; set; }

    /// <summary>
    /// Script para llevar a esta base la forma de la maestra.
    /// </summary>
    public string? Script { get; set; }

    /// <summary>
    /// It starts as an empty array, so readers can enumerate it without a null check unless someone
    /// assigns null.
    /// </summary>
    public IReadOnlyList<SchemaDifference> Diferencias { get; set; } = Array.Empty<SchemaDifference>();

    public override string ToString() => $"{BaseDatos}: {Estado} ({TotalDiferencias} diferencias)";
}

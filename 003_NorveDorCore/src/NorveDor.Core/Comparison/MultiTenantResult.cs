namespace NorveDor.Core.Comparison;

/// <summary>
/// Resultado de comparar muchas bases contra una maestra.
/// </summary>
public sealed class MultiTenantResult
{
    /// <summary>Descripción de la maestra, para cabecera y exportación.</summary>
    public required string MaestraDescripcion { get; init; }

    public required IReadOnlyList<TenantComparisonResult> Bases { get; init; }

    public TimeSpan Duracion { get; init; }
    public DateTimeOffset FechaComparacion { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Each count walks Bases again on every read.
    /// </summary>
    public int BasesAlDia => Bases.Count(b => b.Estado == TenantState.AlDia);
    public int BasesDesfasadas => Bases.Count(b => b.Estado == TenantState.Desfasada);
    public int BasesConError => Bases.Count(b => b.Estado == TenantState.Error);
    /// <summary>
    /// Only Desfasada and Error bases make this false, so an empty Bases list reports true.
    /// </summary>
    public bool TodasAlDia => BasesDesfasadas == 0 && BasesConError == 0;
}

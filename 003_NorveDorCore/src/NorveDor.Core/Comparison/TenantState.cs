namespace NorveDor.Core.Comparison;

/// <summary>
/// Estado de cada tenant al compararlo contra la base de referencia.
/// </summary>
public enum TenantState
{
    /// <summary>
    /// Pendiente and Comparando come before a result. The other values describe how a tenant ended.
    /// </summary>
    Pendiente,
    Comparando,
    AlDia,
    Desfasada,
    Error,
    Cancelada
}

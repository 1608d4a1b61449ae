namespace NorveDor.Core.Security;

/// <summary>
/// Nivel de riesgo de una sentencia.
/// </summary>
public enum RiskLevel
{
    /// <summary>
    /// Ninguno is zero and the default. Values grow with risk, so ordered comparisons hold.
    /// </summary>
    Ninguno,
    Advertencia,
    Destructivo
}

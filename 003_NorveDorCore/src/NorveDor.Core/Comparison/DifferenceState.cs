using NorveDor.Core.Models;

namespace NorveDor.Core.Comparison;

/// <summary>
/// Estados posibles de un elemento al comparar dos fuentes de esquema.
/// </summary>
public enum DifferenceState
{
    /// <summary>
    /// Origen is the reference side. The generated scripts change destino to match it.
    /// </summary>
    Igual,
    SoloEnOrigen,
    SoloEnDestino,
    Diferente
}

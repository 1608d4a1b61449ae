/*
 * Maps each DifferenceState to the label, symbol and hex color used to show it, with one switch
 * expression per aspect. A value outside the four known states gets a fallback in each switch
 * rather than an exception.
 */
namespace NorveDor.Core.Comparison;

/// <summary>
/// Cómo se muestra cada estado de diferencia: texto, símbolo y color.
/// </summary>
public static class DifferenceStateExtensions
{
    /// <summary>
    /// A new DifferenceState member needs a case in all three switches, or it shows up as the
    /// fallback text, symbol and color.
    /// </summary>
    public static string DisplayName(this DifferenceState estado) => estado switch
    {
        DifferenceState.Igual => "Igual",
        DifferenceState.SoloEnOrigen => "Solo en origen",
        DifferenceState.SoloEnDestino => "Solo en destino",
        DifferenceState.Diferente => "Diferente",
        _ => "Desconocido"
    };

    /// <summary>
    /// The arrow points right for objects only in the origin and left for objects only in the
    /// destination.
    /// </summary>
    public static string Symbol(this DifferenceState estado) => estado switch
    {
        DifferenceState.Igual => "=",
        DifferenceState.SoloEnOrigen => "→",
        DifferenceState.SoloEnDestino => "←",
        DifferenceState.Diferente => "≠",
        _ => "?"
    };

    /// <summary>Color del estado en formato #RRGGBB.</summary>
    public static string ColorHex(this DifferenceState estado) => estado switch
    {
        DifferenceState.Igual => "#4CAF50",
        DifferenceState.SoloEnOrigen => "#2196F3",
        DifferenceState.SoloEnDestino => "#FF9800",
        DifferenceState.Diferente => "#AB47BC",
        _ => "#9E9E9E"
    };
}

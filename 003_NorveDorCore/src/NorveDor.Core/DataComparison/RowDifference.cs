using NorveDor.Core.Comparison;

namespace NorveDor.Core.DataComparison;

public sealed class RowDifference
{
    public required DifferenceState Estado { get; init; }

    public required object?[] Llave { get; init; }

    public object?[]? ValoresOrigen { get; init; }

    public object?[]? ValoresDestino { get; init; }

    /// <summary>
    /// Defaults to an empty list, so it is never null for rows built without it.
    /// </summary>
    public IReadOnlyList<int> ColumnasDistintas { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Valores de la llave separados por " | " para presentarlos en la interfaz.
    /// </summary>
    public string LlaveTexto => string.Join(" | ", Llave.Select(v => v?.ToString() ?? "NULL"));

    /// <summary>
    /// A key of 5 and null renders as "[state] 5 | NULL". A real string "NULL" looks the same as a
    /// null.
    /// </summary>
    public override string ToString() => $"[{Estado}] {LlaveTexto}";
}

namespace NorveDor.DataCompare.Engine;
 
/// <summary>
/// Fila genérica: columnas de llave + valores a comparar.
/// </summary>
public sealed record ComparisonRow(
    object?[] Llave,
    object?[] Valores)
{
    /// <summary>Representación legible de la llave.</summary>
    public override string ToString()
        => string.Join(" | ", Llave.Select(v => v?.ToString() ?? "NULL"));
}

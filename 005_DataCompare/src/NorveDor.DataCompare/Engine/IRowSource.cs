namespace NorveDor.DataCompare.Engine;

/// <summary>
/// Origen de filas que el motor de diferencias recorre.
/// </summary>
public interface IRowSource : IAsyncDisposable
{
    /// <summary>Columnas que participan en la llave primaria.</summary>
    IReadOnlyList<string> ColumnasLlave { get; }

    /// <summary>Columnas no llave comparadas.</summary>
    IReadOnlyList<string> ColumnasComparadas { get; }

    /// <summary>
    /// Lee las filas del origen.
    /// </summary>
    IAsyncEnumerable<ComparisonRow> ReadAsync(CancellationToken ct = default);
}

/*
 * Holds the outcome of comparing one table's data, with row counts, sampled differences and any
 * error. It also holds the outcome of a whole run, which aggregates those tables. Every total is
 * computed from the stored counts on each read, so it cannot drift from them.
 */
using NorveDor.Core.Comparison;

namespace NorveDor.Core.DataComparison;

/// <summary>
/// Resultado de comparar los datos de una tabla entre dos bases.
/// </summary>
public sealed class TableCompareResult
{
    public required TableCompareConfig Configuracion { get; init; }
    public long FilasIguales { get; set; }
    public long FilasDistintas { get; set; }
    public long FilasSoloEnOrigen { get; set; }
    public long FilasSoloEnDestino { get; set; }
    public bool ListaRecortada { get; set; }
    public string? Error { get; set; }
    public TimeSpan Duracion { get; set; }

    /// <summary>Muestra de las diferencias encontradas.</summary>
    public List<RowDifference> Diferencias { get; init; } = new();

    /// <summary>
    /// Columnas que se compararon de verdad, ya decididas.
    /// </summary>
    public IReadOnlyList<string> ColumnasComparadas { get; set; } = Array.Empty<string>();

    /// <summary>
    /// For example, 10 equal, 2 different, 3 origin-only and 1 destination-only rows give
    /// TotalFilas 16 and TotalDiferencias 6.
    /// </summary>
    public long TotalFilas => FilasIguales + FilasDistintas + FilasSoloEnOrigen + FilasSoloEnDestino;
    public long TotalDiferencias => FilasDistintas + FilasSoloEnOrigen + FilasSoloEnDestino;
    /// <summary>
    /// SonIguales also requires Error to be null, while EstadoGeneral looks only at the counts. A
    /// failed table with all counts at zero is therefore Igual but not SonIguales.
    /// </summary>
    public bool SonIguales => Error is null && TotalDiferencias == 0;

    public DifferenceState EstadoGeneral
        => TotalDiferencias == 0 ? DifferenceState.Igual : DifferenceState.Diferente;

    public override string ToString()
        => $"{Configuracion}: ={FilasIguales} ≠{FilasDistintas} →{FilasSoloEnOrigen} ←{FilasSoloEnDestino}";
}

/// <summary>Resultado de una comparación de datos completa.</summary>
public sealed class DataCompareResult
{
    public required IReadOnlyList<TableCompareResult> Tablas { get; init; }
    public TimeSpan Duracion { get; init; }
    public DateTimeOffset FechaComparacion { get; init; } = DateTimeOffset.Now;

    /// <summary>Descripción breve de los orígenes.</summary>
    public string OrigenDescripcion { get; init; } = string.Empty;
    public string DestinoDescripcion { get; init; } = string.Empty;

    public long TotalDiferencias => Tablas.Sum(t => t.TotalDiferencias);
    /// <summary>
    /// A table counts here only through its row differences. A failed table with no counted rows
    /// appears only in TablasConError, which is why SonIguales checks both.
    /// </summary>
    public int TablasConDiferencias => Tablas.Count(t => t.TotalDiferencias > 0);
    public int TablasConError => Tablas.Count(t => t.Error is not null);
    public bool SonIguales => TotalDiferencias == 0 && TablasConError == 0;
}

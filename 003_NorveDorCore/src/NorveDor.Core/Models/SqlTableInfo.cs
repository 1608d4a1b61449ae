/*
 * Models a table's column metadata and derives type text and key information from it. SqlTableInfo
 * holds the columns; its primary key is the subset of columns with PosicionLlavePrimaria set,
 * ordered by that position.
 */
namespace NorveDor.Core.Models;

public sealed class SqlColumn
{
    public required string Nombre { get; init; }

    public required string TipoDato { get; init; }

    public int Posicion { get; init; }

    public bool AdmiteNulos { get; init; }

    public bool EsIdentity { get; init; }

    public bool EsCalculada { get; init; }

    public bool EsRowVersion { get; init; }

    public int? LongitudMaxima { get; init; }

    public byte? Precision { get; init; }

    public byte? Escala { get; init; }

    public string? Collation { get; init; }

    public int? PosicionLlavePrimaria { get; init; }

    /// <summary>
    /// Indica si la columna puede usarse para comparar filas; quedan fuera las de tipo
    /// <c>rowversion</c> y las calculadas.
    /// </summary>
    public bool EsComparable => !EsRowVersion && !EsCalculada;

    /// <summary>
    /// Builds the SQL type text from the lowercased type name. Decimal with precision 18 and scale
    /// 2 gives decimal(18,2). A length of -1 gives max. For nchar and nvarchar the stored length is
    /// halved, so nvarchar with 100 gives nvarchar(50). A null length gives 0.
    /// </summary>
    public string TipoCompleto => TipoDato.ToLowerInvariant() switch
    {
        "decimal" or "numeric" => $"{TipoDato.ToLowerInvariant()}({Precision},{Escala})",
        "char" or "varchar" or "binary" or "varbinary" => $"{TipoDato.ToLowerInvariant()}({(LongitudMaxima is -1 ? "max" : LongitudMaxima?.ToString() ?? "0")})",
        "nchar" or "nvarchar" => $"{TipoDato.ToLowerInvariant()}({(LongitudMaxima is -1 ? "max" : (LongitudMaxima / 2)?.ToString() ?? "0")})",
        "datetime2" or "time" or "datetimeoffset" => $"{TipoDato.ToLowerInvariant()}({Escala})",
        _ => TipoDato.ToLowerInvariant()
    };

    public override string ToString() => Nombre + " " + TipoCompleto;
}

public sealed class SqlTableInfo
{
    public required string Esquema { get; init; }

    public required string Nombre { get; init; }

    public List<SqlColumn> Columnas { get; init; } = [];

    public long FilasAproximadas { get; init; }

    public string NombreCompleto => $"{Esquema}.{Nombre}";

    /// <summary>
    /// Rebuilt as a new list on each access, so columns added later are included and callers cannot
    /// reorder the table's own list through it.
    /// </summary>
    public IReadOnlyList<SqlColumn> LlavePrimaria =>
    [
        .. Columnas
            .Where(c => c.PosicionLlavePrimaria is not null)
            .OrderBy(c => c.PosicionLlavePrimaria!.Value)
    ];

    public bool TieneLlavePrimaria => Columnas.Any(c => c.PosicionLlavePrimaria is not null);

    public override string ToString()
    {
        return NombreCompleto;
    }
}

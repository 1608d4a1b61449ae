using NorveDor.Core.Models;

namespace NorveDor.DataCompare.Sql;

/// <summary>
/// Lo que hace falta saber de una tabla para leerla y compararla:
/// llave, columnas comparadas, filtro opcional y transformaciones.
/// </summary>
public sealed class TableReadPlan
{
    public required string Esquema { get; init; }

    public required string Tabla { get; init; }

    /// <summary>
    /// The order of Llave is the sort order and the leading column order in every SELECT; block
    /// queries use only Llave[0].
    /// </summary>
    public required IReadOnlyList<SqlColumn> Llave { get; init; }

    public required IReadOnlyList<SqlColumn> Comparadas { get; init; }

    public string? Filtro { get; init; }

    public string NombreCompleto => Esquema + "." + Tabla;

    /// <summary>
    /// Expresión por columna que sustituye a la columna al leerla; el
    /// marcador <c>{col}</c> se reemplaza por el nombre de la columna.
    /// </summary>
    public IReadOnlyDictionary<string, string> Transformaciones { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

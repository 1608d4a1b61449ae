using System.Text;
using NorveDor.Core.Models;
using NorveDor.Core.Utils;

namespace NorveDor.DataCompare.Sql;

/// <summary>
/// Construye el SELECT que lee los datos de una tabla para compararla.
/// </summary>
/// <remarks>
/// Dos decisiones que afectan directamente a los resultados:
/// <list type="bullet">
///   <item>
///     Toda lectura es <c>WITH (NOLOCK)</c>. Compararemos dos bases que
///     están vivas mientras se lee; un bloqueo compartido más lento aquí
///     solo provocaría falsos positivos.
///   </item>
///   <item>
///     Las columnas de texto se ordenan con una intercalación binaria.
///     El orden por defecto ignora mayúsculas, acentos e incluso espacios
///     finales, y con él dos filas con la llave <c>"a "</c> y <c>"A"</c>
///     se emparejarían como la misma aunque sean tan distintas como
///     <c>0</c> y <c>1</c>. El orden y la comparación de llaves deben
///     hacerse siempre bajo el mismo criterio.
///   </item>
/// </list>
/// Una tabla sin llave no lleva ordenación: no hay un orden determinístico
/// posible, y la consecuencia real es que no se comparará, no que se
/// comparará mal (ver <see cref="TableMatcher"/>).
/// </remarks>
public static class DataQueryBuilder
{
    /// <summary>Intercalación binaria, compara byte a byte sin ignorar nada.</summary>
    public const string CollationBinaria = "Latin1_General_BIN2";

    /// <summary>
    /// Construye el SELECT de lectura de una tabla. Las columnas llave van
    /// las primeras y en orden, que es lo que el ordenamiento y el
    /// comparador por llave esperan.
    /// </summary>
    public static string BuildSelect(TableReadPlan plan)
    {
        // An empty key fails here instead of producing a query with no ORDER BY, since the
        // row-by-row comparison depends on reading rows sorted by key.
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Llave.Count == 0)
            throw new InvalidOperationException(
                $"La tabla {plan.NombreCompleto} no tiene llave de comparación definida.");

        var proyeccion = new StringBuilder();
        proyeccion.Append("SELECT ");
        // Key columns come first and in list order, so a row's key values always sit at the
        // leading positions.
        proyeccion.Append(string.Join(", ", plan.Llave.Select(c => Proyeccion(plan, c))));

        // A table whose only shared columns are key columns still gets a valid SELECT; the
        // separating comma is added only when there is something after the key.
        if (plan.Comparadas.Count > 0)
        {
            proyeccion.Append(", ");
            proyeccion.Append(string.Join(", ", plan.Comparadas.Select(c => Proyeccion(plan, c))));
        }

        proyeccion.Append($" FROM {SqlIdentifier.QuoteTwoPart(plan.Esquema, plan.Tabla)} WITH (NOLOCK)");

        // A whitespace-only filter counts as no filter, so an empty WHERE is never emitted.
        if (!string.IsNullOrWhiteSpace(plan.Filtro))
            proyeccion.Append($" WHERE {plan.Filtro}");

        // The key columns are sorted by their own names with the binary collation for text,
        // whatever transformation their projection uses.
        proyeccion.Append($" ORDER BY {OrderBy(plan.Llave)}");
        return proyeccion.ToString();
    }

    /// <summary>
    /// Selecciona solo las llaves que inician cada bloque de
    /// <paramref name="tamanoBloque"/> filas, en orden de llave. Es el
    /// modo rápido por bloques: en lugar de emparejar todas las filas se
    /// emparejan las fronteras y se difiere a huellas.
    /// </summary>
    /// <remarks>
    /// El ordenamiento de <c>ROW_NUMBER</c> debe ser bajo el mismo criterio de
    /// intercalación que se usa en todo lo demás. Ordenar en SQL bajo una
    /// intercalación y comparar en .NET bajo <c>Ordinal</c> haría que los
    /// bloques no contuvieran un rango continuo, y las tiras de filas no
    /// emparejadas agruparían filas sin relación entre sí.
    /// </remarks>
    public static string BuildBlockBoundaries(
        TableReadPlan plan,
        int tamanoBloque)
    {
        // Block boundaries are compared against a single @desde/@hasta pair, which only works for
        // a one-column key.
        if (plan.Llave.Count != 1)
            throw new InvalidOperationException(
                "El modo rápido por bloques solo funciona con llaves de una sola columna.");

        var llave = SqlIdentifier.Quote(plan.Llave[0].Nombre);
        var orden = OrderBy(plan.Llave);
        var filtro = string.IsNullOrWhiteSpace(plan.Filtro)
            ? string.Empty
            : $" WHERE {plan.Filtro}";

        // With @tamanoBloque = 1000, rows rn 1, 1001, 2001 pass because (rn - 1) % 1000 = 0, so
        // 2500 filtered rows give three boundaries. The filter sits inside the subquery, so
        // numbering counts only filtered rows. @tamanoBloque must be at least 1; zero makes SQL
        // Server raise a divide-by-zero error.
        return
$"SELECT x.{llave}\n" +
$"FROM (\n" +
$"    SELECT {llave},\n" +
$"           ROW_NUMBER() OVER (ORDER BY {orden}) AS rn\n" +
$"    FROM {SqlIdentifier.QuoteTwoPart(plan.Esquema, plan.Tabla)} WITH (NOLOCK){filtro}\n" +
$") AS x\n" +
$"WHERE (x.rn - 1) % @tamanoBloque = 0\n" +
$"ORDER BY x.rn;";
    }

    /// <summary>
    /// Huella de un bloque por el rango de llaves
    /// <c>[@desde, @hasta)</c>, con tres agregados en una sola pasada:
    /// filas, suma de checksums y <c>CHECKSUM_AGG</c>. El primer bloque va
    /// sin límite inferior, como el último sin superior: las fronteras salen
    /// del origen, y el destino puede tener llaves menores que la primera.
    /// </summary>
    /// <remarks>
    /// El <c>SUM</c> solo es seguro porque cada término se convierte a
    /// <c>bigint</c> antes de sumar. Sin esa conversión el resultado se
    /// acumula como <c>int</c> y una suma que rebasa 2.147.483.647
    /// desborda. Son dos defensas
    /// independientes; perder una de las dos huellas no basta para pasar
    /// por igual una diferencia real, siempre que no se pierdan las dos.
    /// </remarks>
    public static string BuildBlockHash(
        TableReadPlan plan,
        bool tieneLimiteSuperior,
        bool tieneLimiteInferior = true)
    {
        if (plan.Llave.Count != 1)
            throw new InvalidOperationException(
                "El modo rápido por bloques solo funciona con llaves de una sola columna.");

        // El rango se compara bajo la misma intercalación con que se ordenaron las fronteras.
        var llave = OrderBy([plan.Llave[0]]);
        // La misma proyección que se envía al comparador. Si el SQL hashea
        // una cosa y el comparador compara otra, ninguna discrepancia se
        // detectaría jamás y la tabla quedaría aparentemente limpia.
        var columnas = plan.Llave.Concat(plan.Comparadas)
            .Select(c => Proyeccion(plan, c, conAlias: false));
        // Both aggregates hash the same column list, in key-then-compared order, with no aliases
        // because BINARY_CHECKSUM takes bare expressions.
        var columnasConsulta = string.Join(", ", columnas);

        // Over an empty range SUM and CHECKSUM_AGG return NULL; ISNULL turns them into 0, so an
        // empty block hashes as 0, 0, 0 and matches an empty block on the other side.
        return
$"SELECT COUNT_BIG(*)                                        AS filas,\n" +
$"       ISNULL(SUM(CAST(BINARY_CHECKSUM({columnasConsulta}) AS bigint)), 0) AS suma,\n" +
$"       ISNULL(CHECKSUM_AGG(BINARY_CHECKSUM({columnasConsulta})), 0)        AS agregado\n" +
$"FROM {SqlIdentifier.QuoteTwoPart(plan.Esquema, plan.Tabla)} WITH (NOLOCK)\n" +
$"WHERE {CondicionesDeRango(plan, llave, tieneLimiteSuperior, tieneLimiteInferior)};";
    }

    /// <summary>
    /// Lee las filas de un bloque por rango de llave, ya ordenadas por
    /// llave bajo la misma intercalación que el resto de la comparación.
    /// </summary>
    /// <remarks>
    /// Rango abierto por arriba (<c>[@desde, @hasta)</c>) para que dos
    /// bloques consecutivos nunca lean la misma fila dos veces; el primero
    /// va sin <c>@desde</c> y el último sin <c>@hasta</c>. La llave de texto
    /// se compara con la intercalación binaria del orden. Llave entre
    /// parámetros nombrados, nunca concatenada; el filtro del usuario va
    /// entre paréntesis para que no se rompa la precedencia de las
    /// condiciones anteriores.
    /// </remarks>
    public static string BuildRangeSelect(TableReadPlan plan, bool tieneLimiteSuperior, bool tieneLimiteInferior = true)
    {
        // Only Llave[0] bounds the range, so Llave must hold at least one column.
        var llave = OrderBy([plan.Llave[0]]);
        // Projections keep their aliases here, so transformed columns are still read under their
        // original names.
        var columnas = plan.Llave.Concat(plan.Comparadas).Select(c => Proyeccion(plan, c));

        return
$"SELECT {string.Join(", ", columnas)}\n" +
$"FROM {SqlIdentifier.QuoteTwoPart(plan.Esquema, plan.Tabla)} WITH (NOLOCK)\n" +
$"WHERE {CondicionesDeRango(plan, llave, tieneLimiteSuperior, tieneLimiteInferior)}\n" +
$"ORDER BY {OrderBy(plan.Llave)};";
    }

    /// <summary>
    /// El rango de un bloque y el filtro del usuario: la huella y la lectura del bloque
    /// tienen que ver exactamente las mismas filas.
    /// </summary>
    private static string CondicionesDeRango(TableReadPlan plan, string llave, bool tieneLimiteSuperior, bool tieneLimiteInferior)
    {
        // With both limits and a filter this yields "key >= @desde AND key < @hasta AND (filter)";
        // each part is added only when present.
        var condiciones = new List<string>();
        if (tieneLimiteInferior)
            condiciones.Add($"{llave} >= @desde");
        if (tieneLimiteSuperior)
            condiciones.Add($"{llave} < @hasta");
        if (!string.IsNullOrWhiteSpace(plan.Filtro))
            condiciones.Add($"({plan.Filtro})");
        return string.Join(" AND ", condiciones);
    }

    /// <summary>Cuenta las filas que entran en la comparación.</summary>
    public static string BuildCount(TableReadPlan plan)
    {
        // Same filter as BuildSelect, so the count matches the rows that query returns.
        var filtro = string.IsNullOrWhiteSpace(plan.Filtro)
            ? string.Empty
            : $" WHERE {plan.Filtro}";
        return $"SELECT COUNT_BIG(*) FROM {SqlIdentifier.QuoteTwoPart(plan.Esquema, plan.Tabla)} WITH (NOLOCK){filtro};";
    }

    /// <summary>
    /// Proyección de una columna. Si el usuario definió una transformación
    /// para ella se usa esa expresión en lugar de la columna tal cual; así
    /// se pueden saltar diferencias conocidas como minúsculas contra
    /// mayúsculas en un código de estado (<c>UPPER(col)</c>) o bases con
    /// sede distinta (<c>col + 1000</c>). El valor se lee con el nombre
    /// original de la columna, que es por donde se compara.
    /// </summary>
    private static string Proyeccion(TableReadPlan plan, SqlColumn columna, bool conAlias = true)
    {
        var nombre = SqlIdentifier.Quote(columna.Nombre);
        // Every occurrence of {col} is replaced, with ordinal matching; a missing or blank
        // transformation falls back to the plain column.
        var expresion = plan.Transformaciones.TryGetValue(columna.Nombre, out var transformacion)
            && !string.IsNullOrWhiteSpace(transformacion)
            ? transformacion.Replace("{col}", nombre, StringComparison.Ordinal)
            : nombre;

        // The alias is only added when the expression differs from the name and conAlias is true.
        return conAlias && expresion != nombre
            ? $"{expresion} AS {nombre}"
            : expresion;
    }

    /// <summary>
    /// Expresión de ordenamiento. Las columnas de texto llevan
    /// intercalación binaria para que el orden coincida con la
    /// comparación, que se hace byte a byte.
    /// </summary>
    private static string OrderBy(IReadOnlyList<SqlColumn> llave) =>
        string.Join(", ", llave.Select(c => EsTexto(c)
            ? SqlIdentifier.Quote(c.Nombre) + " COLLATE " + CollationBinaria
            : SqlIdentifier.Quote(c.Nombre)));

    /// <summary>
    /// Dice si una columna es de texto. Solo para estas se usa la
    /// intercalación binaria y solo ellas aceptan una expresión de
    /// transformación: no tiene sentido convertir a mayúsculas una fecha.
    /// </summary>
    public static bool EsTexto(SqlColumn columna) =>
        TiposTexto.Contains(columna.TipoDato);

    /// <summary>
    /// Lookup ignores case, so "NVARCHAR" and "nvarchar" both count as text.
    /// </summary>
    private static readonly HashSet<string> TiposTexto = new(StringComparer.OrdinalIgnoreCase)
    {
        "char", "varchar", "text", "nchar", "nvarchar", "ntext",
    };
}

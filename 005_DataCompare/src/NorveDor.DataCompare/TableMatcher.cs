using NorveDor.Core.Abstractions;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;

namespace NorveDor.DataCompare;

/// <summary>
/// Construye la lista de tablas y columnas comparables entre dos bases.
/// Se reutiliza la misma lógica de emparejamiento por nombre exacto que
/// el comparador de esquema, para que lo que se ofrece aquí coincida con
/// lo que se reporta como común.
/// </summary>
public sealed class TableMatcher(IMetadataReader lector) : ITableMatcher
{
    private readonly IMetadataReader _lector = lector
        ?? throw new ArgumentNullException(nameof(lector));

    /// <inheritdoc />
    public async Task<IReadOnlyList<TableCompareConfig>> DiscoverAsync(
        string cadenaOrigen,
        string baseOrigen,
        string cadenaDestino,
        string baseDestino,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        progreso.Report("Buscando tablas comparables", baseOrigen);

        var tablasOrigen = await _lector
            .GetTablesWithColumnsAsync(cadenaOrigen, baseOrigen, ct).ConfigureAwait(false);

        progreso.Report("Buscando tablas comparables", baseDestino);

        // Destination tables are keyed by full name ignoring case; two names differing only in
        // case make ToDictionary throw.
        var tablasDestinoPorNombre = (await _lector
                .GetTablesWithColumnsAsync(cadenaDestino, baseDestino, ct).ConfigureAwait(false))
            .ToDictionary(t => t.NombreCompleto, StringComparer.OrdinalIgnoreCase);

        var resultado = new List<TableCompareConfig>();

        // Tables found only in the destination are never visited, and the result follows the
        // source order.
        foreach (var origen in tablasOrigen)
        {
            ct.ThrowIfCancellationRequested();
            if (!tablasDestinoPorNombre.TryGetValue(origen.NombreCompleto, out var destino))
                continue;

            resultado.Add(Build(origen, destino));
        }

        progreso.Report("Tablas comparables", $"{resultado.Count} tablas");
        return resultado;
    }

    /// <summary>
    /// Construye la configuración de una tabla a partir de sus dos
    /// definiciones. Se expone como método estático para poder probarla
    /// sin necesidad de un motor de base de datos encima.
    /// </summary>
    public static TableCompareConfig Build(SqlTableInfo origen, SqlTableInfo destino)
    {
        // Destination column names that differ only in case make ToDictionary throw.
        var columnasDestino = destino.Columnas
            .ToDictionary(c => c.Nombre, StringComparer.OrdinalIgnoreCase);

        var mapeos = new List<ColumnMapping>();
        var excluidas = new List<string>();

        foreach (var columna in origen.Columnas)
        {
            // A column missing from the destination is skipped entirely: neither mapped nor listed
            // as excluded.
            if (!columnasDestino.TryGetValue(columna.Nombre, out var destinoCol))
                continue;

            // A column is compared only when both sides are comparable; otherwise it stays mapped
            // but is listed as excluded.
            var comparable = columna.EsComparable && destinoCol.EsComparable;
            mapeos.Add(new ColumnMapping
            {
                ColumnaOrigen = columna.Nombre,
                ColumnaDestino = destinoCol.Nombre,
                Comparar = comparable,
                // Calculadas y rowversion nunca se llevan al destino: el
                // valor se regenerará solo, o el tipo no se puede insertar.
                IncluirEnScript = !columna.EsCalculada && !columna.EsRowVersion,
            });

            if (!comparable)
                excluidas.Add(columna.Nombre);
        }

        // The key is the source primary key restricted to columns the destination also has, in the
        // same order; a partly missing key becomes shorter, not empty.
        var llave = origen.LlavePrimaria
            .Where(c => columnasDestino.ContainsKey(c.Nombre))
            .Select(c => c.Nombre)
            .ToList();

        var comparables = llave.Count > 0;

        return new TableCompareConfig
        {
            EsquemaOrigen = origen.Esquema,
            TablaOrigen = origen.Nombre,
            EsquemaDestino = destino.Esquema,
            TablaDestino = destino.Nombre,
            // Sin llave no se puede decidir insertar frente a actualizar.
            // Se queda visible, pero apagada y con el motivo registrado.
            Incluida = comparables && mapeos.Count > 0,
            ColumnasLlave = llave,
            Columnas = mapeos,
            ColumnasExcluidas = excluidas,
            FilasAproximadas = origen.FilasAproximadas,
            TieneIdentity = destino.Columnas.Any(c => c.EsIdentity),
        };
    }

    /// <summary>
    /// Comprueba que una configuración sigue siendo válida antes de
    /// comparar. Algo pudo haber cambiado desde que se pulsó el botón de
    /// buscar las tablas.
    /// </summary>
    public static string? Validate(
        TableCompareConfig configuracion,
        SqlTableInfo? origen,
        SqlTableInfo? destino)
    {
        if (origen is null)
            return $"La tabla {configuracion.NombreOrigen} no existe en el origen.";
        if (destino is null)
            return $"La tabla {configuracion.NombreDestino} no existe en el destino.";

        // A configured key takes precedence; the source primary key is only the fallback.
        var llave = configuracion.ColumnasLlave.Count > 0
            ? configuracion.ColumnasLlave
            : origen.LlavePrimaria.Select(c => c.Nombre).ToList();

        if (llave.Count == 0)
            return $"La tabla {configuracion.NombreOrigen} no tiene llave primaria ni llave definida.";

        foreach (var nombreLlave in llave)
        {
            // Names match ignoring case, the same way Build pairs columns.
            if (!origen.Columnas.Any(c => c.Nombre.Equals(nombreLlave, StringComparison.OrdinalIgnoreCase)))
                return $"La columna de llave '{nombreLlave}' no existe en {configuracion.NombreOrigen}.";

            if (!destino.Columnas.Any(c => c.Nombre.Equals(nombreLlave, StringComparison.OrdinalIgnoreCase)))
                return $"La columna de llave '{nombreLlave}' no existe en {configuracion.NombreDestino}.";
        }

        // Null means the configuration is still valid.
        return null;
    }
}

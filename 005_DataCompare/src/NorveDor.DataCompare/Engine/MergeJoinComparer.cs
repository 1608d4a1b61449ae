using System.Runtime.CompilerServices;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;

namespace NorveDor.DataCompare.Engine;

/// <summary>
/// Compara dos flujos de filas que llegan ordenados por la misma llave: mezcla igual
/// que la merge join del plan de ejecución de SQL Server. Con ambos lados ordenados
/// alcanza un solo paso y uso de memoria constante, sin importar cuántas filas tenga la tabla.
///
/// Si un lado no llega ordenado o repite una llave, se detecta y se reporta el problema.
/// </summary>
public static class MergeJoinComparer
{
    /// <summary>
    /// Yields one entry per key, in key order. Both sources must be ascending by key under
    /// CompareKeys and unique. A broken order or a repeated key throws InvalidOperationException
    /// partway through, after earlier differences were already yielded. Equal rows are yielded only
    /// when emitirIguales is true.
    /// </summary>
    public static async IAsyncEnumerable<RowDifference> CompareAsync(
        IRowSource origen,
        IRowSource destino,
        SqlValueComparer comparador,
        bool emitirIguales = false,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(destino);
        ArgumentNullException.ThrowIfNull(comparador);

        // Los dos lados se recorren en un solo paso, avanzando el de llave menor.
        await using var ladoOrigen = origen.ReadAsync(ct).GetAsyncEnumerator(ct);
        await using var ladoDestino = destino.ReadAsync(ct).GetAsyncEnumerator(ct);

        var hayOrigen = await ladoOrigen.MoveNextAsync().ConfigureAwait(false);
        var hayDestino = await ladoDestino.MoveNextAsync().ConfigureAwait(false);

        // Last key consumed on each side; null until that side advances once, so the first row is
        // never order-checked.
        object[]? ultimaOrigen = null;
        object[]? ultimaDestino = null;

        while (hayOrigen && hayDestino)
        {
            ct.ThrowIfCancellationRequested();

            var filaOrigen = ladoOrigen.Current;
            var filaDestino = ladoDestino.Current;

            // Both sides are checked on every pass, including the side that did not advance. Its
            // previous key is unchanged, so the repeat check gives the same result.
            VerificarOrden(comparador, ultimaOrigen, filaOrigen.Llave, "origen");
            VerificarOrden(comparador, ultimaDestino, filaDestino.Llave, "destino");

            var relacion = comparador.CompareKeys(filaOrigen.Llave, filaDestino.Llave);
            if (relacion < 0)
            {
                // La llave está en el origen y no en el destino.
                yield return SoloEnOrigen(filaOrigen);
                // The previous key is recorded only when a row is consumed, so an unconsumed row
                // is checked against the right predecessor.
                ultimaOrigen = filaOrigen.Llave;
                hayOrigen = await ladoOrigen.MoveNextAsync().ConfigureAwait(false);
            }
            else if (relacion > 0)
            {
                // La llave está en el destino y no en el origen.
                yield return SoloEnDestino(filaDestino);
                ultimaDestino = filaDestino.Llave;
                hayDestino = await ladoDestino.MoveNextAsync().ConfigureAwait(false);
            }
            else
            {
                // La misma llave en los dos lados: se comparan tal cual viene.
                if (!comparador.AreRowsEqual(filaOrigen.Valores, filaDestino.Valores, out var columnasDistintas))
                {
                    yield return new RowDifference
                    {
                        Estado = DifferenceState.Diferente,
                        Llave = filaOrigen.Llave,
                        ValoresOrigen = filaOrigen.Valores,
                        ValoresDestino = filaDestino.Valores,
                        ColumnasDistintas = columnasDistintas
                    };
                }
                else if (emitirIguales)
                {
                    yield return new RowDifference
                    {
                        Estado = DifferenceState.Igual,
                        Llave = filaOrigen.Llave,
                        ValoresOrigen = filaOrigen.Valores,
                        ValoresDestino = filaDestino.Valores
                    };
                }

                // A match consumes a row from both sides, so both previous keys move together.
                ultimaOrigen = filaOrigen.Llave;
                ultimaDestino = filaDestino.Llave;

                hayOrigen = await ladoOrigen.MoveNextAsync().ConfigureAwait(false);
                hayDestino = await ladoDestino.MoveNextAsync().ConfigureAwait(false);
            }
        }

        // El lado que sigue tiene filas que el otro no tiene.
        while (hayOrigen)
        {
            ct.ThrowIfCancellationRequested();
            var fila = ladoOrigen.Current;
            VerificarOrden(comparador, ultimaOrigen, fila.Llave, "origen");
            yield return SoloEnOrigen(fila);
            ultimaOrigen = fila.Llave;
            hayOrigen = await ladoOrigen.MoveNextAsync().ConfigureAwait(false);
        }

        while (hayDestino)
        {
            ct.ThrowIfCancellationRequested();
            var fila = ladoDestino.Current;
            VerificarOrden(comparador, ultimaDestino, fila.Llave, "destino");
            yield return SoloEnDestino(fila);
            ultimaDestino = fila.Llave;
            hayDestino = await ladoDestino.MoveNextAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Compara y reúne los totales junto con la lista de diferencias (acotada).
    /// </summary>
    public static async Task<TableCompareResult> AggregateAsync(
        TableCompareConfig configuracion,
        IRowSource origen,
        IRowSource destino,
        DataCompareOptions opciones,
        CancellationToken ct = default)
    {
        var comparador = new SqlValueComparer(opciones);
        var resultado = new TableCompareResult
        {
            Configuracion = configuracion,
            ColumnasComparadas = origen.ColumnasComparadas
        };

        // A cap of zero or less means the list is unbounded.
        var tope = opciones.MaximoFilasEnMemoriaPorTabla;

        await foreach (var diferencia in CompareAsync(origen, destino, comparador, emitirIguales: true, ct).ConfigureAwait(false))
        {
            switch (diferencia.Estado)
            {
                case DifferenceState.Igual:
                    resultado.FilasIguales++;
                    break;
                case DifferenceState.Diferente:
                    resultado.FilasDistintas++;
                    break;
                case DifferenceState.SoloEnOrigen:
                    resultado.FilasSoloEnOrigen++;
                    break;
                case DifferenceState.SoloEnDestino:
                    resultado.FilasSoloEnDestino++;
                    break;
            }

            // Equal rows are counted above but stored only when ConservarFilasIguales is set. They
            // also never set ListaRecortada.
            if (diferencia.Estado == DifferenceState.Igual && !opciones.ConservarFilasIguales)
                continue;

            // Once the cap is reached, later rows are only counted, and ListaRecortada tells the
            // caller the list is partial.
            if (tope > 0 && resultado.Diferencias.Count >= tope)
            {
                resultado.ListaRecortada = true;
                continue;
            }

            resultado.Diferencias.Add(diferencia);
        }

        return resultado;
    }

    private static RowDifference SoloEnOrigen(ComparisonRow fila) =>
        new()
        {
            Estado = DifferenceState.SoloEnOrigen,
            Llave = fila.Llave,
            ValoresOrigen = fila.Valores
        };

    private static RowDifference SoloEnDestino(ComparisonRow fila) =>
        new()
        {
            Estado = DifferenceState.SoloEnDestino,
            Llave = fila.Llave,
            ValoresDestino = fila.Valores
        };

    private static void VerificarOrden(
        SqlValueComparer comparador,
        object[]? anterior,
        object?[] actual,
        string lado)
    {
        // Null is passed only before the first row of a side has been consumed.
        if (anterior is null)
            return;

        var relacion = comparador.CompareKeys(anterior, actual);

        if (relacion > 0)
        {
            // Los flujos no están ordenados y la comparación arrojaría un falso resultado.
            throw new InvalidOperationException(
                $"Las filas del {lado} no llegaron ordenadas por la llave. " +
                "Revisa la intercalación de las columnas de texto de la llave.");
        }

        // An equal key on the same side would pair one row on the other side twice, so it is
        // rejected. NULL parts are shown as "NULL" in the message.
        if (relacion == 0)
        {
            throw new InvalidOperationException(
                $"El {lado} tiene llaves repetidas: " +
                $"'{string.Join(" | ", actual.Select(v => v?.ToString() ?? "NULL"))}'. " +
                "La llave de comparación debe ser única.");
        }
    }
}

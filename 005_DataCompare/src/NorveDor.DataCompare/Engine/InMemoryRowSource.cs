/*
 * Serves a fixed set of comparison rows, captured once at construction, as an async stream that
 * checks for cancellation before each row.
 */
using System.Runtime.CompilerServices;

namespace NorveDor.DataCompare.Engine;

/// <summary>Fuente en memoria, útil para pruebas y para fixtures.</summary>
public sealed class InMemoryRowSource : IRowSource, IAsyncDisposable
{
    private readonly IReadOnlyList<ComparisonRow> _filas;

    public InMemoryRowSource(
        IReadOnlyList<string> columnasLlave,
        IReadOnlyList<string> columnasComparadas,
        IEnumerable<ComparisonRow> filas)
    {
        // Enumerates the input once into a new collection, so repeated reads return the same rows.
        _filas = [.. filas];
        ColumnasComparadas = columnasComparadas;
        ColumnasLlave = columnasLlave;
    }

    public IReadOnlyList<string> ColumnasComparadas { get; }
    public IReadOnlyList<string> ColumnasLlave { get; }

    public async IAsyncEnumerable<ComparisonRow> ReadAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        foreach (var f in _filas)
        {
            // On an empty list this check never runs, so cancellation raises nothing.
            ct.ThrowIfCancellationRequested();
            yield return f;
        }
        // Awaits an already completed task, so it never suspends.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

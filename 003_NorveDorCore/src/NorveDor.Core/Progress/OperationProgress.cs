/*
 * Describes a progress update for a long operation as a phase, an optional detail and optional
 * counts, and formats it as text. The Report extensions build these records and skip the call when
 * the progress receiver is null.
 */
namespace NorveDor.Core.Progress;

public sealed record OperationProgress(
    string Fase,
    string? Detalle = null,
    long? Actual = null,
    long? Total = null)
{
    /// <summary>
    /// Needs a positive Total and a known Actual. For example, 250 of 1000 gives 25, and 1200 of
    /// 1000 is clamped to 100. A zero or missing Total gives null, which marks the progress as
    /// indeterminate.
    /// </summary>
    public double? Porcentaje =>
        Total is > 0 && Actual is not null
            ? Math.Clamp(Actual.Value * 100.0 / Total.Value, 0, 100)
            : null;

    public bool EsIndeterminado => Porcentaje is null;

    public string Texto
    {
        get
        {
            var texto = string.IsNullOrWhiteSpace(Detalle) ? Fase : $"{Fase}: {Detalle}";
            return Porcentaje is { } porcentaje ? $"{texto} ({porcentaje:0}%)" : texto;
        }
    }

    public static OperationProgress Phase(string fase) => new(fase);

    public override string ToString() => Texto;
}

public static class ProgressExtensions
{
    public static void Report(this IProgress<OperationProgress>? progreso, string fase)
    {
        progreso?.Report(new OperationProgress(fase));
    }

    public static void Report(this IProgress<OperationProgress>? progreso, string fase, string? detalle)
    {
        progreso?.Report(new OperationProgress(fase, detalle));
    }

    public static void Report(
        this IProgress<OperationProgress>? progreso,
        string fase,
        string? detalle,
        long actual,
        long? total)
    {
        progreso?.Report(new OperationProgress(fase, detalle, actual, total));
    }
}

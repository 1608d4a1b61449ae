using NorveDor.Core.Models;
using NorveDor.Core.Security;

namespace NorveDor.Core.Comparison;

/// <summary>
/// Una diferencia encontrada entre los dos esquemas.
///
/// Es una entrada del árbol de la página de comparación: un objeto que sólo existe
/// en uno de los dos lados, o uno que existe en ambos pero no es igual. Los objetos
/// que difieren pueden llevar hijos —las columnas de una tabla, por ejemplo— que el
/// árbol muestra anidados.
/// </summary>
public sealed class SchemaDifference
{
    /// <summary>Clave de identidad: nombre completo del objeto raíz.</summary>
    public required string Clave { get; init; }

    public required SqlObjectType Tipo { get; init; }

    /// <summary>Clase DacFx, para abrir la definición en el editor.</summary>
    public string TipoDacFx { get; init; } = string.Empty;

    public string Esquema { get; init; } = string.Empty;

    public required string Nombre { get; init; }

    /// <summary>Nombre completo legible: <c>Esquema.Objeto</c>.</summary>
    public string NombreCompleto => string.IsNullOrEmpty(Esquema) ? Nombre : $"{Esquema}.{Nombre}";

    /// <summary>En qué lado aparece el objeto, o si difiere.</summary>
    public required DifferenceState Estado { get; init; }

    public string ScriptOrigen { get; init; } = string.Empty;
    public string ScriptDestino { get; init; } = string.Empty;

    /// <summary>Si el objeto se incluye al generar el script. Se puede marcar desde el árbol.</summary>
    public bool Incluido { get; set; } = true;

    /// <summary>Si el usuario puede excluirlo.</summary>
    public bool SePuedeExcluir { get; init; } = true;

    /// <summary>Qué tan arriesgado es aplicarlo. Lo fija el análisis de riesgo.</summary>
    public RiskLevel Riesgo { get; set; }

    /// <summary>Motivo del riesgo, redactado para persona.</summary>
    public string? MotivoRiesgo { get; set; }

    /// <summary>Lo que cuelga por debajo: columnas de una tabla, parámetros de un procedimiento…</summary>
    public List<SchemaDifference> Hijos { get; init; } = new();

    public override string ToString() => $"[{Estado}] {Tipo}: {NombreCompleto}";
}

/// <summary>
/// Recuento de las diferencias, para el resumen de la cabecera.
///
/// Son recuentos de entradas del árbol y no de objetos de la base, que puede tener
/// cientos o miles: así el resumen coincide con lo que se ve al abrir un grupo.
/// </summary>
public sealed record ComparisonSummary(int Iguales, int SoloEnOrigen, int SoloEnDestino, int Diferentes)
{
    /// <summary>
    /// Total counts Iguales, while TotalDiferencias leaves them out. For example, 2 equal, 1
    /// source-only, 0 target-only and 3 different give Total 6 and TotalDiferencias 4.
    /// </summary>
    public int Total => Iguales + SoloEnOrigen + SoloEnDestino + Diferentes;
    public int TotalDiferencias => SoloEnOrigen + SoloEnDestino + Diferentes;
    /// <summary>
    /// An empty list of differences counts as equal.
    /// </summary>
    public bool SonIguales => TotalDiferencias == 0;

    /// <summary>
    /// Only the top-level entries passed in are counted, never their Hijos. An Estado outside the
    /// four cases is skipped, so Total can be smaller than the number of entries.
    /// </summary>
    public static ComparisonSummary FromDifferences(IEnumerable<SchemaDifference> diferencias)
    {
        var iguales = 0;
        var soloOrigen = 0;
        var soloDestino = 0;
        var distintos = 0;

        // The sequence is enumerated once, so a lazy query runs a single time.
        foreach (var d in diferencias)
        {
            switch (d.Estado)
            {
                case DifferenceState.Igual: iguales++; break;
                case DifferenceState.SoloEnOrigen: soloOrigen++; break;
                case DifferenceState.SoloEnDestino: soloDestino++; break;
                case DifferenceState.Diferente: distintos++; break;
            }
        }

        return new ComparisonSummary(iguales, soloOrigen, soloDestino, distintos);
    }

    public override string ToString()
        => $"Iguales: {Iguales} · Solo en origen: {SoloEnOrigen} · " +
           $"Solo en destino: {SoloEnDestino} · Diferentes: {Diferentes}";
}

/// <summary>Resultado de una comparación entre una fuente origen y otra destino.</summary>
public sealed class SchemaComparisonResultModel
{
    public required SchemaSource Origen { get; init; }
    public required SchemaSource Destino { get; init; }
    public required IReadOnlyList<SchemaDifference> Diferencias { get; init; }
    public TimeSpan Duracion { get; init; }
    public DateTimeOffset FechaComparacion { get; init; } = DateTimeOffset.Now;
    public IReadOnlyList<string> Mensajes { get; init; } = Array.Empty<string>();

    /// <summary>Resumen calculado al vuelo; nunca se almacena en paralelo, para no desincronizarse.</summary>
    public ComparisonSummary Resumen => ComparisonSummary.FromDifferences(Diferencias);

    /// <summary>
    /// Each read rebuilds Resumen by walking all of Diferencias.
    /// </summary>
    public bool SonIguales => Resumen.SonIguales;
}

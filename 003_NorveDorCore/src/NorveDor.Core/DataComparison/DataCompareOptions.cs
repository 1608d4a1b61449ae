namespace NorveDor.Core.DataComparison;

public sealed class DataCompareOptions
{
    /// <summary>
    /// Mantiene las filas iguales en los resultados en vez de solo cuantificarlas.
    /// </summary>
    public bool ConservarFilasIguales { get; set; } = true;

    /// <summary>
    /// Límite de filas que se cargan en memoria por tabla.
    /// </summary>
    public int MaximoFilasEnMemoriaPorTabla { get; set; } = 20_000;

    public bool IgnorarEspaciosFinales { get; set; } = true;

    public bool TratarVacioComoNulo { get; set; }

    public bool IgnorarMayusculasEnTexto { get; set; }

    public bool ExcluirRowVersion { get; set; } = true;

    public bool ExcluirColumnasCalculadas { get; set; } = true;

    /// <summary>
    /// Compara por bloques de filas.
    /// </summary>
    public bool ModoRapidoPorBloques { get; set; } = true;

    /// <summary>
    /// Cantidad de filas por bloque del modo rápido.
    /// </summary>
    public int TamanoBloque { get; set; } = 10_000;

    /// <summary>
    /// A partir de cuántos registros se aplica el modo rápido.
    /// </summary>
    public int UmbralModoRapido { get; set; } = 50_000;

    /// <summary>
    /// Número máximo de instrucciones por archivo o por bloque de script.
    /// </summary>
    public int TamanoLoteScript { get; set; } = 500;

    public bool UsarTransaccion { get; set; } = true;

    public bool UsarIdentityInsert { get; set; } = true;

    public bool DeshabilitarRestricciones { get; set; }

    public bool GenerarInsert { get; set; } = true;

    public bool GenerarUpdate { get; set; } = true;

    public bool GenerarDelete { get; set; }

    public int TiempoEsperaComando { get; set; } = 600;

    /// <summary>
    /// MemberwiseClone makes a shallow copy. That is enough while every option is a bool or an int.
    /// A reference-typed option would be shared between the copy and the original, and
    /// ComparisonProject.Clone relies on this copy being independent.
    /// </summary>
    public DataCompareOptions Clone()
    {
        return (DataCompareOptions)MemberwiseClone();
    }
}

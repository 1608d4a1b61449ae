using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Una fila real de un lado (A = origen, B = destino) en la grilla de filas: la llave seguida
/// de las columnas comparadas, con las columnas cuyo valor difiere marcadas.
/// </summary>
public sealed partial class DataRowViewModel : ObservableObject
{
    /// <summary>
    /// Indexes of the columns whose values differ; Texto marks these with ≠.
    /// </summary>
    private readonly IReadOnlyList<int> _columnasDistintas;

    public DataRowViewModel(RowDifference diferencia, string lado, object?[] valores, IReadOnlyList<int> columnasDistintas)
    {
        Diferencia = diferencia;
        Lado = lado;
        Valores = valores;
        _columnasDistintas = columnasDistintas;

        // Un cambio se muestra en dos filas; la casilla va solo en la del origen.
        SePuedeIncluir = Estado != DifferenceState.Igual && !(Estado == DifferenceState.Diferente && lado != "A");
        // Rows that exist only in the destination start unchecked even when they can be checked.
        // Every other checkable row starts included.
        _incluido = SePuedeIncluir && Estado != DifferenceState.SoloEnDestino;
    }

    public RowDifference Diferencia { get; }
    public string Lado { get; }
    public object?[] Valores { get; }
    public DifferenceState Estado => Diferencia.Estado;
    public string Simbolo => Estado.Symbol();
    public bool SePuedeIncluir { get; }

    [ObservableProperty] private bool _incluido;

    /// <summary>El valor de la columna <paramref name="indice"/> como texto; las distintas van marcadas con ≠.</summary>
    public string Texto(int indice)
    {
        // An index at or past the end of the row gives an empty cell instead of throwing. A
        // negative index still throws.
        if (indice >= Valores.Length)
        {
            return string.Empty;
        }

        var texto = Valores[indice] switch
        {
            null or DBNull => "NULL",
            byte[] bytes => "0x" + Convert.ToHexString(bytes),
            var valor => Convert.ToString(valor, CultureInfo.CurrentCulture) ?? string.Empty,
        };
        // The mark is added after formatting, so NULL and hex cells get it too, e.g. "≠ NULL".
        return _columnasDistintas.Contains(indice) ? "≠ " + texto : texto;
    }
}

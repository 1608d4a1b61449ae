/*
 * Gives SQL Server-like ordering and equality for row values. CompareKeys and CompareValues build
 * a total order over key arrays, and AreRowsEqual and AreValuesEqual decide which columns of two
 * matched rows differ. Both paths share the null test and the numeric normalization in
 * CompararNumerico. Ordering compares text ordinally and exactly, while equality applies the
 * trimming, case and blank-as-null options held in the one options field.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using NorveDor.Core.DataComparison;

namespace NorveDor.DataCompare.Engine;

/// <summary>
/// Comparador sensible a tipos. Reproduce las reglas de comparación de SQL Server
/// para que el diff en memoria coincida con el que haría el servidor.
/// </summary>
public sealed class SqlValueComparer
{
    private readonly DataCompareOptions _opciones;

    public SqlValueComparer(DataCompareOptions opciones)
    {
        // Options are required because the text and null rules read them on every equality call.
        _opciones = opciones ?? throw new ArgumentNullException(nameof(opciones));
    }

    /// <summary>
    /// Compara dos claves primarias ordinal a ordinal. Devuelve -1/0/1.
    /// </summary>
    public int CompareKeys(object[] izquierda, object[] derecha)
    {
        // Positions are compared in order and the first nonzero result wins, e.g. [1,"a"] against
        // [1,"b"] gives -1 from the second position.
        var limite = Math.Min(izquierda.Length, derecha.Length);
        for (var i = 0; i < limite; i++)
        {
            var comparacion = CompareValues(izquierda[i], derecha[i]);
            if (comparacion != 0) return comparacion;
        }
        // If the shared prefix ties, the shorter key sorts first: [1] against [1,2] gives -1.
        return izquierda.Length.CompareTo(derecha.Length);
    }

    /// <summary>Orden total sensible a tipos.</summary>
    public int CompareValues(object? izquierda, object? derecha)
    {
        var nuloIzq = EsNulo(izquierda);
        var nuloDer = EsNulo(derecha);
        // Null and DBNull count as equal to each other and sort before every non-null value.
        if (nuloIzq && nuloDer) return 0;
        if (nuloIzq) return -1;
        if (nuloDer) return 1;

        // Same-type pairs of the listed types use that type's own order; any other pair, including
        // mixed numeric types, goes to CompararNumerico.
        return (izquierda, derecha) switch
        {
            (string a, string b) => string.CompareOrdinal(a, b),
            (byte[] a, byte[] b) => CompararBinario(a, b),
            (Guid a, Guid b) => CompararGuid(a, b),
            (bool a, bool b) => a.CompareTo(b),
            (DateTime a, DateTime b) => a.CompareTo(b),
            (DateTimeOffset a, DateTimeOffset b) => a.CompareTo(b),
            (TimeSpan a, TimeSpan b) => a.CompareTo(b),
            _ => CompararNumerico(izquierda!, derecha!)
        };
    }

    /// <summary>
    /// Decide si dos filas idénticas por clave son iguales en todas las columnas comparables.
    /// Devuelve la lista de columnas que difieren.
    /// </summary>
    public bool AreRowsEqual(object[] origen, object[] destino,
                             out IReadOnlyList<int> columnasDistintas)
    {
        var distintas = new List<int>();
        // Only positions present in both arrays are checked, and the reported indexes are
        // positions in those arrays.
        var columnas = Math.Min(origen.Length, destino.Length);
        for (var i = 0; i < columnas; i++)
        {
            if (!AreValuesEqual(origen[i], destino[i])) distintas.Add(i);
        }
        columnasDistintas = distintas;
        return distintas.Count == 0;
    }

    /// <summary>
    /// Igualdad entre dos celdas: texto con las opciones configuradas,
    /// numéricos por valor sin importar el tipo, resto por igualdad.
    /// </summary>
    public bool AreValuesEqual(object? origen, object? destino)
    {
        var nuloOrigen = EsNuloLogico(origen);
        var nuloDestino = EsNuloLogico(destino);
        // With TratarVacioComoNulo, a whitespace-only string equals null or another blank string;
        // null against a non-blank value is always different.
        if (nuloOrigen || nuloDestino)
        {
            return nuloOrigen && nuloDestino;
        }

        if (origen is string textoOrigen && destino is string textoDestino)
        {
            return CompararTexto(textoOrigen, textoDestino);
        }

        if (origen is byte[] binarioOrigen && destino is byte[] binarioDestino)
        {
            return binarioOrigen.AsSpan().SequenceEqual(binarioDestino);
        }

        // Numbers of different types match by value, e.g. int 5 and decimal 5.0m are equal.
        if (EsNumerico(origen) && EsNumerico(destino))
        {
            return CompararNumerico(origen!, destino!) == 0;
        }

        // Remaining pairs fall back to the left value's own Equals.
        return origen!.Equals(destino);
    }

    private bool CompararTexto(string izquierda, string derecha)
    {
        // Only trailing whitespace is removed, so "abc  " equals "abc" when the option is on,
        // while leading spaces still count.
        if (_opciones.IgnorarEspaciosFinales)
        {
            izquierda = izquierda.TrimEnd();
            derecha = derecha.TrimEnd();
        }

        var comparador = _opciones.IgnorarMayusculasEnTexto
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(izquierda, derecha, comparador);
    }

    private static bool EsNulo(object? valor) => valor is null or DBNull;

    private bool EsNuloLogico(object? valor)
    {
        if (EsNulo(valor)) return true;
        return _opciones.TratarVacioComoNulo
            && valor is string texto
            && texto.Trim().Length == 0;
    }

    private static bool EsNumerico(object? valor) => valor is
        byte or sbyte or short or ushort or int or uint or long or ulong
        or float or double or decimal;

    private static int CompararNumerico(object izquierda, object derecha)
    {
        // When both values have the same runtime type, that type's own CompareTo decides directly.
        if (izquierda is IComparable comparable && izquierda.GetType() == derecha.GetType())
        {
            return comparable.CompareTo(derecha);
        }

        // Tipos mezclados (int vs decimal vs double): se normalizan a decimal y,
        // si el valor no cabe, a double.
        if (EsNumerico(izquierda) && EsNumerico(derecha))
        {
            // Decimal keeps integers and decimals exact; a double such as 1e30 overflows decimal,
            // so the catch repeats the comparison with both values as double.
            try
            {
                var decimalIzquierda = Convert.ToDecimal(izquierda, CultureInfo.InvariantCulture);
                var decimalDerecha = Convert.ToDecimal(derecha, CultureInfo.InvariantCulture);
                return decimalIzquierda.CompareTo(decimalDerecha);
            }
            catch (OverflowException)
            {
                var dobleIzquierda = Convert.ToDouble(izquierda, CultureInfo.InvariantCulture);
                var dobleDerecha = Convert.ToDouble(derecha, CultureInfo.InvariantCulture);
                return dobleIzquierda.CompareTo(dobleDerecha);
            }
        }

        // Any other pair of unlike types is ordered by the ordinal order of its invariant-culture
        // text.
        return string.CompareOrdinal(
            Convert.ToString(izquierda, CultureInfo.InvariantCulture),
            Convert.ToString(derecha, CultureInfo.InvariantCulture));
    }

    private static int CompararBinario(byte[] a, byte[] b)
    {
        var minimo = Math.Min(a.Length, b.Length);
        for (var i = 0; i < minimo; i++)
        {
            var comparacion = a[i].CompareTo(b[i]);
            if (comparacion != 0) return comparacion;
        }
        return a.Length.CompareTo(b.Length);
    }

    // SQL Server compara las guid por los últimos 6 bytes primero.
    private static readonly int[] OrdenBytesGuid =
    {
        10, 11, 12, 13, 14, 15, 8, 9, 6, 7, 4, 5, 0, 1, 2, 3
    };

    public static int CompararGuid(Guid a, Guid b)
    {
        var ba = a.ToByteArray();
        var bb = b.ToByteArray();

        // Bytes are visited in the table's order, and the first differing byte decides; the result
        // is 0 only when all 16 bytes match.
        foreach (var indice in OrdenBytesGuid)
        {
            var comparacion = ba[indice].CompareTo(bb[indice]);
            if (comparacion != 0) return comparacion;
        }
        return 0;
    }
}

/*
 * Wraps one query ResultSet for display, passing through its columns, rows and truncation flag,
 * and adds a numbered title.
 */
using System.Collections.Generic;
using NorveDor.Core.Abstractions;

namespace NorveDor.App.ViewModels;

/// <summary>Una tabla de resultados de una consulta.</summary>
public sealed class ResultSetViewModel
{
    private readonly int _numero;

    public ResultSetViewModel(ResultSet resultado, int numero)
    {
        _numero = numero;
        Resultado = resultado;
    }

    public ResultSet Resultado { get; }

    /// <summary>
    /// N0 groups digits by the current culture: number 2 with 1500 rows gives "Resultado 2 (1,500
    /// filas)" in English formatting.
    /// </summary>
    public string Titulo => $"Resultado {_numero} ({Resultado.Filas.Count:N0} filas)";

    public IReadOnlyList<string> Columnas => Resultado.Columnas;

    public IReadOnlyList<object?[]> Filas => Resultado.Filas;

    public bool Truncado => Resultado.Truncado;
}

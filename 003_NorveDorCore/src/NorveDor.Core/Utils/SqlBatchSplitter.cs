using System.Text;
using System.Text.RegularExpressions;

namespace NorveDor.Core.Utils;

/// <summary>Un lote de un script: su texto, cuántas veces se ejecuta (GO n) y la línea donde empieza.</summary>
public sealed record SqlBatch(string Texto, int Repeticiones, int LineaInicial);

/// <summary>
/// Separa un script en lotes por las líneas <c>GO</c> (o <c>GO n</c>), como hacen SSMS y sqlcmd.
/// Un GO dentro de un comentario de bloque o de una cadena no separa.
/// </summary>
public static partial class SqlBatchSplitter
{
    [GeneratedRegex(@"^\s*GO(?:\s+(?<n>\d+))?\s*(?:--.*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex LineaGo();

    public static IReadOnlyList<SqlBatch> Split(string? script)
    {
        var lotes = new List<SqlBatch>();
        if (string.IsNullOrWhiteSpace(script))
            return lotes;

        var actual = new StringBuilder();
        var lineaInicial = 1;
        var enComentario = false;
        var enCadena = false;
        var lineas = script.Replace("\r\n", "\n").Split('\n');

        for (var i = 0; i < lineas.Length; i++)
        {
            var linea = lineas[i];
            var go = !enComentario && !enCadena ? LineaGo().Match(linea) : Match.Empty;
            if (go.Success)
            {
                Agregar(lotes, actual, go.Groups["n"].Success ? int.Parse(go.Groups["n"].Value) : 1, lineaInicial);
                actual.Clear();
                lineaInicial = i + 2;
                continue;
            }

            if (actual.Length == 0 && string.IsNullOrWhiteSpace(linea))
                lineaInicial = i + 2;
            else
                actual.Append(linea).Append('\n');
            Recorrer(linea, ref enComentario, ref enCadena);
        }

        Agregar(lotes, actual, 1, lineaInicial);
        return lotes;
    }

    public static int CountBatches(string? script) => Split(script).Count;

    private static void Agregar(List<SqlBatch> lotes, StringBuilder texto, int repeticiones, int linea)
    {
        var t = texto.ToString().TrimEnd();
        if (t.Trim().Length > 0)
            lotes.Add(new SqlBatch(t, Math.Max(1, repeticiones), linea));
    }

    /// <summary>Sigue si al final de la línea se queda abierto un comentario /* */ o una cadena '...'.</summary>
    private static void Recorrer(string linea, ref bool enComentario, ref bool enCadena)
    {
        for (var j = 0; j < linea.Length; j++)
        {
            var c = linea[j];
            var siguiente = j + 1 < linea.Length ? linea[j + 1] : '\0';
            if (enComentario)
            {
                if (c == '*' && siguiente == '/') { enComentario = false; j++; }
            }
            else if (enCadena)
            {
                if (c == '\'') enCadena = false;
            }
            else if (c == '-' && siguiente == '-') return;
            else if (c == '/' && siguiente == '*') { enComentario = true; j++; }
            else if (c == '\'') enCadena = true;
        }
    }
}

/*
 * Builds T-SQL text from .NET values. Quote wraps a name in brackets and doubles any closing
 * bracket; QuoteTwoPart omits the schema part when it is empty. ToLiteral picks a literal form by
 * runtime type: strings and unknown types become N'...' with doubled quotes, booleans become 1/0,
 * numbers use invariant culture, and dates use fixed ISO-style formats. LikeToRegex converts a
 * LIKE pattern into an anchored regular expression.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorveDor.Core.Utils;

/// <summary>Identificadores y literales de T-SQL.</summary>
public static class SqlIdentifier
{
    /// <summary>[nombre], con los corchetes de cierre duplicados.</summary>
    public static string Quote(string nombre) => "[" + nombre.Replace("]", "]]") + "]";

    /// <summary>[esquema].[nombre]; sin esquema, solo [nombre].</summary>
    public static string QuoteTwoPart(string? esquema, string nombre) =>
        string.IsNullOrEmpty(esquema) ? Quote(nombre) : Quote(esquema) + "." + Quote(nombre);

    /// <summary>Un valor .NET escrito como literal de T-SQL.</summary>
    public static string ToLiteral(object? valor) => valor switch
    {
        null or DBNull => "NULL",
        string s => "N'" + s.Replace("'", "''") + "'",
        char c => "N'" + (c == '\'' ? "''" : c.ToString()) + "'",
        bool b => b ? "1" : "0",
        byte[] bytes => ToHexLiteral(bytes),
        Guid g => "'" + g.ToString("D") + "'",
        DateTime d => "CAST('" + d.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "' AS datetime2)",
        DateTimeOffset d => "'" + d.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture) + "'",
        DateOnly d => "'" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'",
        TimeSpan t => "'" + t.ToString("c", CultureInfo.InvariantCulture) + "'",
        TimeOnly t => "'" + t.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'",
        float or double or decimal or byte or sbyte or short or ushort or int or uint or long or ulong =>
            Convert.ToString(valor, CultureInfo.InvariantCulture)!,
        IFormattable f => "N'" + f.ToString(null, CultureInfo.InvariantCulture).Replace("'", "''") + "'",
        _ => "N'" + (valor.ToString() ?? string.Empty).Replace("'", "''") + "'"
    };

    /// <summary>0x seguido de los bytes en hexadecimal.</summary>
    public static string ToHexLiteral(byte[] bytes) => "0x" + Convert.ToHexString(bytes);

    /// <summary>
    /// Convierte un patrón LIKE (% y _, [..] como clase) en una expresión regular anclada.
    /// </summary>
    public static string LikeToRegex(string patron)
    {
        // Anchoring with ^ and $ makes the pattern match the whole input, as LIKE does: "ab%"
        // becomes "^ab.*$".
        var sb = new StringBuilder("^");
        for (var i = 0; i < patron.Length; i++)
        {
            var c = patron[i];
            switch (c)
            {
                case '%': sb.Append(".*"); break;
                case '_': sb.Append('.'); break;
                // A class runs to the next ']'. A leading '^' stays a negation and the rest is
                // escaped. Regex.Escape leaves '-' alone, so "[a-c]" keeps its range.
                case '[':
                    var cierre = patron.IndexOf(']', i + 1);
                    // With no closing bracket, '[' is matched as a literal character.
                    if (cierre < 0) { sb.Append(@"\["); break; }
                    var clase = patron.Substring(i + 1, cierre - i - 1);
                    sb.Append('[').Append(clase.StartsWith('^') ? "^" + Regex.Escape(clase[1..]) : Regex.Escape(clase)).Append(']');
                    // Jumps to the ']'; the loop's i++ then moves past it.
                    i = cierre;
                    break;
                // Any other character is escaped, so "a.b" matches only a literal dot.
                default: sb.Append(Regex.Escape(c.ToString())); break;
            }
        }
        return sb.Append('$').ToString();
    }
}

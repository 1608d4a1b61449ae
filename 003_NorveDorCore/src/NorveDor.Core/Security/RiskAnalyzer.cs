/*
 * Flags risky T-SQL line by line. Analyze splits the script into lines and strips the comments
 * from each one, carrying the open block-comment state from one line to the next. It then tests
 * what remains against the ordered rule table and records at most one finding per line, numbered
 * from 1. MaxLevel reduces a list of findings to its highest level. RiskLevelExtensions maps each
 * level to a label and a hex color, with a fallback for unknown values.
 */
using System.Text.RegularExpressions;

namespace NorveDor.Core.Security;

/// <summary>Un hallazgo del analizador de riesgo: qué línea, cuánto riesgo y por qué.</summary>
public sealed record RiskFinding(RiskLevel Nivel, int NumeroLinea, string Categoria, string Descripcion, string Fragmento);

/// <summary>
/// Revisa un script T-SQL línea a línea y marca las sentencias que pierden datos o estructura
/// (destructivas) o que conviene revisar (advertencias). Los comentarios no cuentan.
/// </summary>
public static class RiskAnalyzer
{
    /// <summary>
    /// Pairs a compiled pattern with the level, category and description copied into each finding
    /// it produces.
    /// </summary>
    private sealed record Regla(Regex Patron, RiskLevel Nivel, string Categoria, string Descripcion);

    private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Order matters: the four Destructivo rules come before the Advertencia ones, and Analyze
    /// keeps only the first match. Each pattern sees a single line, so "UPDATE dbo.T SET x = 1"
    /// followed by WHERE on the next line is still flagged. The DELETE rule is anchored to the
    /// whole line, so "DELETE FROM dbo.T;" matches but "DELETE FROM dbo.T WHERE id = 1" does not.
    /// </summary>
    private static readonly Regla[] Reglas =
    [
        new(new(@"\bDROP\s+(TABLE|DATABASE|SCHEMA)\b", Opciones), RiskLevel.Destructivo, "Eliminación", "Elimina un objeto con sus datos."),
        new(new(@"\bALTER\s+TABLE\b.*\bDROP\s+COLUMN\b", Opciones), RiskLevel.Destructivo, "Eliminación", "Elimina una columna y sus datos."),
        new(new(@"\bTRUNCATE\s+TABLE\b", Opciones), RiskLevel.Destructivo, "Pérdida de datos", "Vacía la tabla."),
        new(new(@"^\s*DELETE\s+(FROM\s+)?[\[\]\w.]+\s*;?\s*$", Opciones), RiskLevel.Destructivo, "Pérdida de datos", "DELETE sin WHERE: borra todas las filas."),
        new(new(@"^\s*UPDATE\s+[\[\]\w.]+\s+SET\b(?!.*\bWHERE\b)", Opciones), RiskLevel.Advertencia, "Modificación masiva", "UPDATE sin WHERE en la misma línea: puede cambiar todas las filas."),
        new(new(@"\bDROP\s+(VIEW|PROCEDURE|PROC|FUNCTION|TRIGGER|INDEX|SYNONYM|TYPE|SEQUENCE|USER|ROLE)\b", Opciones), RiskLevel.Advertencia, "Eliminación", "Elimina un objeto; revisa quién lo usa."),
        new(new(@"\bDROP\s+CONSTRAINT\b", Opciones), RiskLevel.Advertencia, "Integridad", "Elimina una restricción."),
        new(new(@"\bALTER\s+TABLE\b.*\bALTER\s+COLUMN\b", Opciones), RiskLevel.Advertencia, "Cambio de tipo", "Cambia una columna; puede truncar o rechazar datos."),
        new(new(@"\bsp_rename\b", Opciones), RiskLevel.Advertencia, "Renombrado", "Renombra un objeto; las referencias por nombre dejan de funcionar."),
    ];

    public static IReadOnlyList<RiskFinding> Analyze(string? script)
    {
        var hallazgos = new List<RiskFinding>();
        // Null or empty input gives an empty list rather than an error.
        if (string.IsNullOrEmpty(script))
            return hallazgos;

        // After CRLF is normalized, each array index plus one is the line number reported to the
        // user.
        var lineas = script.Replace("\r\n", "\n").Split('\n');
        var enComentario = false;
        for (var i = 0; i < lineas.Length; i++)
        {
            var codigo = QuitarComentarios(lineas[i], ref enComentario);
            if (string.IsNullOrWhiteSpace(codigo))
                continue;

            // La primera regla que encaja, que es la de más riesgo.
            var regla = Reglas.FirstOrDefault(r => r.Patron.IsMatch(codigo));
            if (regla is not null)
                hallazgos.Add(new RiskFinding(regla.Nivel, i + 1, regla.Categoria, regla.Descripcion, codigo.Trim()));
        }
        return hallazgos;
    }

    /// <summary>El nivel más alto de los hallazgos; <see cref="RiskLevel.Ninguno"/> si no hay ninguno.</summary>
    public static RiskLevel MaxLevel(IEnumerable<RiskFinding> hallazgos) =>
        hallazgos.Select(h => h.Nivel).DefaultIfEmpty(RiskLevel.Ninguno).Max();

    /// <summary>
    /// String state is local and resets on every line, unlike the comment state, which the caller
    /// keeps. A doubled quote ('') toggles twice, so the state is unchanged. Example: "SELECT '--x'
    /// -- nota" returns "SELECT '--x' ", because the dashes inside the quotes are kept.
    /// </summary>
    private static string QuitarComentarios(string linea, ref bool enComentario)
    {
        var sb = new System.Text.StringBuilder();
        var enCadena = false;
        for (var j = 0; j < linea.Length; j++)
        {
            var c = linea[j];
            var siguiente = j + 1 < linea.Length ? linea[j + 1] : '\0';
            if (enComentario)
            {
                if (c == '*' && siguiente == '/') { enComentario = false; j++; }
                continue;
            }
            // Everything after "--" is dropped for the rest of this line only.
            if (!enCadena && c == '-' && siguiente == '-') break;
            if (!enCadena && c == '/' && siguiente == '*') { enComentario = true; j++; continue; }
            if (c == '\'') enCadena = !enCadena;
            sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>Cómo se muestra cada nivel de riesgo: texto y color.</summary>
public static class RiskLevelExtensions
{
    /// <summary>
    /// Values outside the three known levels get "Desconocido" here and gray in ColorHex.
    /// </summary>
    public static string DisplayName(this RiskLevel nivel) => nivel switch
    {
        RiskLevel.Ninguno => "Sin riesgo",
        RiskLevel.Advertencia => "Advertencia",
        RiskLevel.Destructivo => "Destructivo",
        _ => "Desconocido"
    };

    /// <summary>Color del nivel en formato #RRGGBB.</summary>
    public static string ColorHex(this RiskLevel nivel) => nivel switch
    {
        RiskLevel.Ninguno => "#4CAF50",
        RiskLevel.Advertencia => "#FF9800",
        RiskLevel.Destructivo => "#F44336",
        _ => "#9E9E9E"
    };
}

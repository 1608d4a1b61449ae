/*
 * Central console output for the commands: headers, labelled values, success, warning and error
 * lines, plus an in-place progress reporter. Whether stdout is redirected is read once; when it
 * is, colors and line rewriting are dropped and plain lines are written instead.
 */
using NorveDor.Core.Progress;

namespace NorveDor.Cli;

/// <summary>
/// Salida de la consola con color cuando hay terminal, y texto plano cuando se
/// redirige a un archivo o a una tubería.
/// </summary>
internal static class Consola
{
    /// <summary>El texto solo se colorea si la consola es interactiva.</summary>
    private static readonly bool Interactiva = !Console.IsOutputRedirected;

    public static void Encabezado(string texto)
    {
        Console.WriteLine();
        EscribirColor(texto, ConsoleColor.Cyan);
        // The underline matches the length of the text but is capped at 78 characters.
        Console.WriteLine(new string('─', Math.Min(texto.Length, 78)));
    }

    public static void Info(string texto) => Console.WriteLine(texto);

    public static void Exito(string texto) => EscribirColor("✓ " + texto, ConsoleColor.Green);

    public static void Aviso(string texto) => EscribirColor("! " + texto, ConsoleColor.Yellow);

    /// <summary>
    /// Errors go to standard error, so they stay visible when stdout is redirected. Coloring still
    /// depends on whether stdout is redirected.
    /// </summary>
    public static void Error(string texto) => EscribirColor("✗ " + texto, ConsoleColor.Red, Console.Error);

    /// <summary>
    /// The label is padded to 26 columns so values line up.
    /// </summary>
    public static void Dato(string etiqueta, object? valor) =>
        Console.WriteLine($"  {etiqueta,-26} {valor}");

    /// <summary>Progreso en línea, que se reescribe sobre la misma línea.</summary>
    public static IProgress<OperationProgress> Progreso(bool detalle)
    {
        // Holds the last line shown; the callback captures it so identical consecutive updates are
        // skipped.
        string ultimo = string.Empty;

        return new Progress<OperationProgress>(p =>
        {
            if (!detalle)
            {
                return;
            }

            string linea = p.Texto;
            if (linea == ultimo)
            {
                return;
            }

            ultimo = linea;

            if (Interactiva)
            {
                // Pads the line to the window width minus one and cuts it to that length, so "\r"
                // overwrites the whole previous line without wrapping. A width of 80 gives 79
                // characters.
                int ancho = Math.Max(0, Console.WindowWidth - 1);
                Console.Write("\r" + linea.PadRight(ancho)[..ancho]);
            }
            else
            {
                Console.WriteLine(linea);
            }
        });
    }

    public static void TerminarProgreso(bool detalle)
    {
        if (detalle && Interactiva)
        {
            Console.WriteLine();
        }
    }

    /// <summary>
    /// The finally block restores the previous color even if the write throws.
    /// </summary>
    private static void EscribirColor(string texto, ConsoleColor color, TextWriter? destino = null)
    {
        destino ??= Console.Out;

        if (!Interactiva)
        {
            destino.WriteLine(texto);
            return;
        }

        ConsoleColor anterior = Console.ForegroundColor;
        try
        {
            Console.ForegroundColor = color;
            destino.WriteLine(texto);
        }
        finally
        {
            Console.ForegroundColor = anterior;
        }
    }
}

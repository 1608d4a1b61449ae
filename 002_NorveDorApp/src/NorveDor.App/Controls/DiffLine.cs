using Avalonia.Media;

namespace NorveDor.App.Controls;

/// <summary>Una fila de un panel del <see cref="DiffViewer"/>: número, texto y su resaltado.</summary>
public sealed class DiffLine
{
    /// <summary>Número de línea en su texto; vacío en las filas que no existen de ese lado.</summary>
    public string Numero { get; init; } = string.Empty;

    /// <summary>
    /// Line text; empty in the padding rows of the side where the line does not exist.
    /// </summary>
    public string Texto { get; init; } = string.Empty;

    /// <summary>Signo del cambio (+, -, ≠) o un espacio.</summary>
    public string Marca { get; init; } = " ";

    /// <summary>
    /// Row background, chosen by change type in DiffViewer.
    /// </summary>
    public IBrush? Fondo { get; init; }

    /// <summary>
    /// Brush for Marca; opaque for real changes.
    /// </summary>
    public IBrush? PincelMarca { get; init; }

    /// <summary>True si la fila difiere del otro lado.</summary>
    public bool EsDiferencia { get; init; }
}

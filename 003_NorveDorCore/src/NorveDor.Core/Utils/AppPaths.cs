using NorveDor.Core.Abstractions;

namespace NorveDor.Core.Utils;

/// <summary>
/// Carpetas de trabajo de DravonixSQL Studio, bajo la carpeta de datos de aplicación del usuario.
/// El CLI y el escritorio comparten las mismas.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public AppPaths()
    {
        var raiz = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        CarpetaDatos = Path.Combine(raiz, "Dravonix", "DravonixSQL");
    }

    public string CarpetaDatos { get; }
    public string CarpetaLogs => Path.Combine(CarpetaDatos, "logs");
    public string CarpetaSnapshots => Path.Combine(CarpetaDatos, "snapshots");
    public string CarpetaProyectos => Path.Combine(CarpetaDatos, "proyectos");
    public string CarpetaReportes => Path.Combine(CarpetaDatos, "reportes");
    public string CarpetaScripts => Path.Combine(CarpetaDatos, "scripts");

    /// <summary>Conexiones guardadas.</summary>
    public string ArchivoConexiones => Path.Combine(CarpetaDatos, "conexiones.json");

    /// <summary>Preferencias del usuario.</summary>
    public string ArchivoPreferencias => Path.Combine(CarpetaDatos, "preferencias.json");

    public void EnsureCreated()
    {
        foreach (var carpeta in new[] { CarpetaDatos, CarpetaLogs, CarpetaSnapshots, CarpetaProyectos, CarpetaReportes, CarpetaScripts })
            Directory.CreateDirectory(carpeta);
    }

    /// <summary>Quita de un nombre de archivo los caracteres que el sistema no admite.</summary>
    public static string SanitizeFileName(string nombre) => SanitizeFileName(nombre, '-');

    /// <summary>Cambia por <paramref name="reemplazo"/> los caracteres no válidos en un nombre de archivo.</summary>
    public static string SanitizeFileName(string nombre, char reemplazo)
    {
        var invalidos = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var limpio = new string(nombre.Select(c => invalidos.Contains(c) || char.IsControl(c) ? reemplazo : c).ToArray()).Trim();
        return limpio.Length == 0 ? "sin-nombre" : limpio;
    }
}

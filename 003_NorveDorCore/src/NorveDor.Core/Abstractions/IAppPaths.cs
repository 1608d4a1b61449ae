namespace NorveDor.Core.Abstractions;

/// <summary>
/// Carpetas de trabajo de la aplicación.
/// </summary>
public interface IAppPaths
{
    /// <summary>
    /// These folders may not exist yet; call EnsureCreated before writing into them.
    /// </summary>
    string CarpetaDatos { get; }
    string CarpetaLogs { get; }
    string CarpetaSnapshots { get; }
    string CarpetaProyectos { get; }
    string CarpetaReportes { get; }
    string CarpetaScripts { get; }

    /// <summary>Crea las carpetas si todavía no existen.</summary>
    void EnsureCreated();
}

// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>Opciones del cliente de licencias.</summary>
public sealed class LicenseOptions
{
    /// <summary>Cómo se llama el software en el servidor de licencias.</summary>
    public string SoftwareCode { get; set; } = string.Empty;

    /// <summary>Versión del software que pide la licencia.</summary>
    public string Version { get; set; } = "1.0.0";

    /// <summary>Versión mayor a la que se ata la licencia.</summary>
    public int VersionMajor { get; set; } = 1;

    /// <summary>Tiempo máximo de una llamada al servidor.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Días antes del vencimiento desde los que se avisa.</summary>
    public int WarnDaysBefore { get; set; } = 5;

    /// <summary>El nombre de este equipo, para mostrarlo.</summary>
    public static string CurrentMachineName() => Environment.MachineName;
}

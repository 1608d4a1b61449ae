using System.Diagnostics;
using Dravonix.Licencias.Cliente;
using NorveDor.Core.Abstractions;

namespace NorveDor.App.Licensing;

/// <summary>
/// Cómo se presenta DravonixSQL Studio ante el servidor de licencias. El escritorio y el CLI
/// comparten el mismo <c>licencia.json</c> en la carpeta de datos.
/// </summary>
public static class LicenciaDravonixSql
{
    /// <summary>Cómo se llama este software en el servidor de licencias (el mismo que el CLI).</summary>
    public const string CodigoSoftware = "ORIONSQL";

    /// <summary>Versión de la aplicación, en tres números.</summary>
    public static string Version { get; } =
        typeof(LicenciaDravonixSql).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Las opciones del cliente de licencias.</summary>
    public static LicenseOptions Opciones(IAppPaths rutas) => new()
    {
        SoftwareCode = CodigoSoftware,
        Version = Version,
        VersionMajor = 1,
    };

    /// <summary>Ruta de <c>licencia.json</c> en la carpeta de datos.</summary>
    public static string RutaLicencia(IAppPaths rutas) => Path.Combine(rutas.CarpetaDatos, "licencia.json");

    /// <summary>Abre una dirección en el navegador del sistema; false si no se pudo.</summary>
    public static bool AbrirEnNavegador(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Serilog.Log.Warning(ex, "No se pudo abrir el navegador en {Url}", url);
            return false;
        }
    }
}

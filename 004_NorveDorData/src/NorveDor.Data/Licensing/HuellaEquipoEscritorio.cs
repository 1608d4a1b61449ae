using System.Diagnostics;
using Dravonix.Licencias.Cliente;

namespace NorveDor.Data.Licensing;

/// <summary>
/// Huella de la máquina para escritorio (Windows, macOS y Linux).
///
///   - Windows: lee el registro HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid.
///   - Linux:   lee /etc/machine-id (o /var/lib/dbus/machine-id).
///   - macOS:   lee la propiedad IOPlatformUUID (el UUID de hardware del Mac).
///   - La combina con el nombre del equipo.
/// </summary>
public sealed class HuellaEquipoEscritorio : IMachineFingerprint
{
    /// <summary>
    /// Computed once per instance. Concurrent first callers wait for a single run, and later calls
    /// reuse the value even if the machine name changes.
    /// </summary>
    private readonly Lazy<string> _valor = new(Calcular, LazyThreadSafetyMode.ExecutionAndPublication);

    public string Compute() => _valor.Value;

    private static string Calcular() =>
        MachineFingerprint.FromParts(Environment.MachineName, IdentificadorDelSistema());

    private static string IdentificadorDelSistema()
    {
        if (OperatingSystem.IsWindows())
        {
            // reg.exe viene con todos los Windows modernos.
            var salida = Ejecutar("reg", @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid");
            // The GUID is the text after the REG_SZ type column on the MachineGuid line.
            return TrasLaMarca(salida, "REG_SZ");
        }

        if (OperatingSystem.IsLinux())
        {
            foreach (var ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                // The first existing, readable file wins. Trim drops its trailing newline.
                try { if (File.Exists(ruta)) return File.ReadAllText(ruta).Trim(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return string.Empty;
        }

        if (OperatingSystem.IsMacOS())
        {
            var salida = Ejecutar("ioreg", "-rd1 -c IOPlatformExpertDevice");
            return TrasLaMarca(salida, "\"IOPlatformUUID\" =");
        }

        return string.Empty;
    }

    /// <summary>Toma el texto que sigue a <paramref name="marca"/> en alguna de las líneas.</summary>
    private static string TrasLaMarca(string salida, string marca)
    {
        // Splitting on LF alone leaves a CR from Windows output, which the Trim below removes. The
        // first matching line wins.
        foreach (var linea in salida.Split('\n'))
        {
            var indice = linea.IndexOf(marca, StringComparison.Ordinal);
            // Example: "IOPlatformUUID" = "X" yields X once spaces and quotes are trimmed.
            if (indice >= 0)
                return linea[(indice + marca.Length)..].Trim().Trim('"');
        }
        return string.Empty;
    }

    /// <summary>
    /// Ejecuta un proceso y devuelve su salida estándar, vía la herramienta
    /// que ya trae el sistema, sin paquetes extra.
    /// </summary>
    private static string Ejecutar(string archivo, string argumentos)
    {
        try
        {
            using var proceso = Process.Start(new ProcessStartInfo(archivo, argumentos)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proceso is null) return string.Empty;

            // Leer antes de esperar para evitar bloqueos si el buffer se llena.
            var salida = proceso.StandardOutput.ReadToEnd();
            // A tool that has not exited after five seconds is killed, and its output is
            // discarded.
            if (!proceso.WaitForExit(TimeSpan.FromSeconds(5)))
            {
                proceso.Kill(entireProcessTree: true);
                return string.Empty;
            }
            return salida;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            // Win32Exception covers a tool that cannot be found. These failures give an empty
            // identifier instead of propagating.
            return string.Empty;
        }
    }
}

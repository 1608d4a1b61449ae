// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

using System.Security.Cryptography;
using System.Text;

namespace Dravonix.Licencias.Cliente;

/// <summary>Construye huellas de equipo a partir de datos de la máquina.</summary>
public static class MachineFingerprint
{
    /// <summary>
    /// SHA-256 de las partes (sin espacios a los lados y en mayúsculas), de la que se
    /// devuelven los primeros 16 bytes en hexadecimal en minúsculas: 32 caracteres.
    /// </summary>
    public static string FromParts(params string?[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        string texto = string.Join('\n', parts.Select(p => (p ?? string.Empty).Trim().ToUpperInvariant()));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(texto));
        return Convert.ToHexStringLower(hash, 0, 16);
    }
}

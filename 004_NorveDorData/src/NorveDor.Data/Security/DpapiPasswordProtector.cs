using System.Security.Cryptography;
using System.Text;
using NorveDor.Core.Abstractions;

namespace NorveDor.Data.Security;

/// <summary>
/// Protege las contraseñas con DPAPI en la cuenta del usuario de Windows ("D:" + base64).
/// DPAPI solo existe en Windows: en otra plataforma <see cref="EstaDisponible"/> es false y
/// no se guarda ninguna contraseña (nunca en texto plano).
/// </summary>
public sealed class DpapiPasswordProtector : IPasswordProtector
{
    private const string Prefijo = "D:";
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("DravonixSQL.Conexiones");

    public bool EstaDisponible => OperatingSystem.IsWindows();

    public string Protect(string contrasenaPlana)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(contrasenaPlana))
            return string.Empty;

        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(contrasenaPlana), Entropia, DataProtectionScope.CurrentUser);
        return Prefijo + Convert.ToBase64String(cifrado);
    }

    public string Unprotect(string contrasenaProtegida)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(contrasenaProtegida) ||
            !contrasenaProtegida.StartsWith(Prefijo, StringComparison.Ordinal))
            return string.Empty;

        var plano = ProtectedData.Unprotect(Convert.FromBase64String(contrasenaProtegida[Prefijo.Length..]), Entropia, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plano);
    }
}

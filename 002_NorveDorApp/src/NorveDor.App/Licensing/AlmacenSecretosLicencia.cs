using Dravonix.Licencias.Cliente;
using NorveDor.Core.Abstractions;

namespace NorveDor.App.Licensing;

/// <summary>
/// Protege la clave de licencia guardada en <c>licencia.json</c> con el mismo protector que las
/// contraseñas (DPAPI). Donde no hay DPAPI la clave no se guarda.
/// </summary>
public sealed class AlmacenSecretosLicencia(IPasswordProtector protector) : ILicenseSecretStore
{
    public string Protect(string value) => protector.Protect(value);

    public string? Unprotect(string protectedValue)
    {
        string plano = protector.Unprotect(protectedValue);
        return plano.Length == 0 ? null : plano;
    }
}

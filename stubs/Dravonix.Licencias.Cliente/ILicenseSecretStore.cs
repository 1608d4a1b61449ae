// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>Envoltorio de la clave de licencia guardada en disco (lo aporta la aplicación).</summary>
public interface ILicenseSecretStore
{
    /// <summary>Protege un secreto para guardarlo en el archivo de licencia.</summary>
    string Protect(string value);

    /// <summary>Recupera un secreto protegido; <c>null</c> si no se puede.</summary>
    string? Unprotect(string protectedValue);
}

// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Estado de la licencia de este equipo. El CLI y la aplicación lo llaman con nombres
/// distintos: cada par de nombres tiene el mismo valor.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Este equipo no tiene licencia.</summary>
    None = 0,

    /// <summary>Versión de prueba vigente.</summary>
    Trial = 1,

    /// <summary>Licencia perpetua activada.</summary>
    Activated = 2,

    /// <summary>Otro nombre de <see cref="Activated"/>.</summary>
    Perpetual = Activated,

    /// <summary>Activa, pero conviene revalidarla contra el servidor.</summary>
    RenewalNeeded = 3,

    /// <summary>Otro nombre de <see cref="RenewalNeeded"/>.</summary>
    GraceOffline = RenewalNeeded,

    /// <summary>Pasó el plazo sin conexión: hay que revalidarla para seguir.</summary>
    MustRevalidate = 4,

    /// <summary>Otro nombre de <see cref="MustRevalidate"/>.</summary>
    GraceExpired = MustRevalidate,

    /// <summary>La licencia caducó.</summary>
    Expired = 5,

    /// <summary>El servidor revocó la licencia.</summary>
    Revoked = 6,

    /// <summary>La licencia no es válida (firma, equipo o producto).</summary>
    Invalid = 7,
}

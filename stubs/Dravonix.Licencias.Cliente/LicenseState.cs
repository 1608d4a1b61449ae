// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Lo que se sabe de la licencia de este equipo. Solo <see cref="LicenseManager"/> lo crea.
/// </summary>
public sealed class LicenseState
{
    internal LicenseState(LicenseStatus status, string? message)
    {
        Status = status;
        Message = message;
    }

    /// <summary>El estado.</summary>
    public LicenseStatus Status { get; }

    /// <summary>Mensaje de la última operación, para mostrarlo.</summary>
    public string? Message { get; }

    /// <summary>Titular de la licencia; vacío si no hay.</summary>
    public string Holder { get; } = string.Empty;

    /// <summary>La licencia firmada por el servidor, si hay una.</summary>
    public LicensePayload? Payload { get; }

    /// <summary>Cuándo vence; <c>null</c> si no vence o no hay licencia.</summary>
    public DateTimeOffset? ExpiresUtc { get; }

    /// <summary>Días totales de la prueba; <c>null</c> si no es de prueba.</summary>
    public int? TotalDays { get; }

    /// <summary>Equipos que admite la licencia.</summary>
    public int MaxActivations { get; }

    /// <summary>Equipos que la usan ahora.</summary>
    public int ActiveDevices { get; }

    /// <summary>Días que quedan hasta <see cref="ExpiresUtc"/>; <c>null</c> si no vence.</summary>
    public int? DaysLeft(DateTimeOffset now)
    {
        if (ExpiresUtc is not { } vence)
        {
            return null;
        }

        return Math.Max(0, (int)Math.Ceiling((vence - now).TotalDays));
    }
}

/// <summary>
/// La licencia firmada que emite el servidor. Este sustituto no tiene servidor, así que
/// nunca hay una.
/// </summary>
public sealed class LicensePayload
{
    private LicensePayload()
    {
    }
}

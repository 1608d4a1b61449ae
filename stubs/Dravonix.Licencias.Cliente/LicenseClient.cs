// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// El servidor de licencias. En esta instalación no está disponible: toda petición se
/// rechaza sin hacer ninguna llamada de red.
/// </summary>
public sealed class LicenseClient
{
    private readonly LicenseOptions _opciones;

    /// <param name="options">Opciones del cliente.</param>
    /// <param name="http">Cliente HTTP; este sustituto no lo usa.</param>
    public LicenseClient(LicenseOptions options, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(http);
        _opciones = options;
    }

    /// <summary>Pide la licencia de prueba. Siempre se rechaza.</summary>
    public Task<LicenseServerResponse> StartTrialAsync(
        string fingerprint, string email, string name, string? company, CancellationToken ct = default)
        => Rechazar("pedir la licencia de prueba", ct);

    /// <summary>Activa una clave en este equipo. Siempre se rechaza.</summary>
    public Task<LicenseServerResponse> ActivateAsync(
        string key, string fingerprint, string email, string name, string? company, CancellationToken ct = default)
        => Rechazar("activar la clave", ct);

    /// <summary>Revalida la licencia de este equipo. Siempre se rechaza.</summary>
    public Task<LicenseServerResponse> RevalidateAsync(string fingerprint, CancellationToken ct = default)
        => Rechazar("revalidar la licencia", ct);

    /// <summary>Libera este equipo. Siempre se rechaza.</summary>
    public Task<LicenseServerResponse> ReleaseAsync(string fingerprint, CancellationToken ct = default)
        => Rechazar("liberar este equipo", ct);

    private Task<LicenseServerResponse> Rechazar(string accion, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string software = string.IsNullOrWhiteSpace(_opciones.SoftwareCode) ? string.Empty : $" ({_opciones.SoftwareCode})";
        return Task.FromResult(new LicenseServerResponse(
            $"El servidor de licencias no está disponible en esta instalación: no se pudo {accion}{software}. " +
            "Este equipo sigue sin licencia."));
    }
}

/// <summary>Respuesta del servidor de licencias.</summary>
public sealed class LicenseServerResponse
{
    internal LicenseServerResponse(string message)
    {
        Message = message;
    }

    /// <summary>Si el servidor aceptó la petición. Aquí nunca.</summary>
    public bool Accepted => false;

    /// <summary>Explicación para el usuario.</summary>
    public string Message { get; }
}

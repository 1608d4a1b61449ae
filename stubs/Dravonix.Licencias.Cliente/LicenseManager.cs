// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Gestor de la licencia del equipo: resuelve el estado y habla con el servidor. Solo el
/// servidor emite licencias y aquí siempre las rechaza, así que el estado es siempre
/// <see cref="LicenseStatus.None"/>. Un <c>licencia.json</c> que no emitió el servidor no cuenta.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseStore _almacen;
    private readonly LicenseClient _cliente;
    private readonly IMachineFingerprint _huella;
    private readonly TimeProvider _reloj;
    private string? _huellaCalculada;

    /// <param name="options">Opciones del cliente.</param>
    /// <param name="store">Archivo local de la licencia.</param>
    /// <param name="client">Servidor de licencias.</param>
    /// <param name="fingerprint">Huella del equipo.</param>
    /// <param name="timeProvider">Reloj; por omisión el del sistema.</param>
    public LicenseManager(
        LicenseOptions options,
        LicenseStore store,
        LicenseClient client,
        IMachineFingerprint fingerprint,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _almacen = store ?? throw new ArgumentNullException(nameof(store));
        _cliente = client ?? throw new ArgumentNullException(nameof(client));
        _huella = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _reloj = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Ahora, en UTC.</summary>
    public DateTimeOffset Now => _reloj.GetUtcNow();

    /// <summary>Huella de este equipo.</summary>
    public string Fingerprint => _huellaCalculada ??= _huella.Compute();

    /// <summary>Último bloque de la clave activada; <c>null</c> porque no hay ninguna.</summary>
    public string? KeySuffix => null;

    /// <summary>El estado de la licencia de este equipo, sin ir al servidor.</summary>
    public LicenseState Resolve()
    {
        if (_almacen.Load() is null)
        {
            return new LicenseState(LicenseStatus.None, null);
        }

        return new LicenseState(
            LicenseStatus.None,
            $"El archivo {_almacen.Path} no lo emitió el servidor de licencias y no cuenta como licencia.");
    }

    /// <summary>Pide la licencia de prueba.</summary>
    public async Task<LicenseState> StartTrialAsync(string email, string name, string? company, CancellationToken ct = default)
        => Rechazada(await _cliente.StartTrialAsync(Fingerprint, email, name, company, ct).ConfigureAwait(false));

    /// <summary>Activa una clave en este equipo.</summary>
    public async Task<LicenseState> ActivateAsync(string key, string email, string name, string? company, CancellationToken ct = default)
        => Rechazada(await _cliente.ActivateAsync(key, Fingerprint, email, name, company, ct).ConfigureAwait(false));

    /// <summary>Revalida la licencia contra el servidor.</summary>
    public async Task<LicenseState> RevalidateAsync(CancellationToken ct = default)
        => Rechazada(await _cliente.RevalidateAsync(Fingerprint, ct).ConfigureAwait(false));

    /// <summary>Libera este equipo.</summary>
    public async Task<LicenseState> ReleaseAsync(CancellationToken ct = default)
        => Rechazada(await _cliente.ReleaseAsync(Fingerprint, ct).ConfigureAwait(false));

    /// <summary>El servidor no emitió nada: el equipo sigue sin licencia.</summary>
    private static LicenseState Rechazada(LicenseServerResponse respuesta)
        => new(LicenseStatus.None, respuesta.Message);
}

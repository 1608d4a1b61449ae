// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>Decide qué deja hacer un estado de licencia.</summary>
public static class LicenseGuard
{
    /// <summary>Si el estado deja abrir sesiones de trabajo.</summary>
    public static bool CanOpenSession(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.Status is LicenseStatus.Trial or LicenseStatus.Activated or LicenseStatus.RenewalNeeded;
    }

    /// <summary>Si conviene avisar: hay que revalidar o el vencimiento está cerca.</summary>
    public static bool ShouldWarn(LicenseState state, DateTimeOffset now, LicenseOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);

        if (state.Status is LicenseStatus.RenewalNeeded or LicenseStatus.MustRevalidate)
        {
            return true;
        }

        return state.DaysLeft(now) is { } dias && dias <= options.WarnDaysBefore;
    }
}

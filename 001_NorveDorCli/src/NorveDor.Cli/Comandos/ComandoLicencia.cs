using System.CommandLine;
using Dravonix.Licencias.Cliente;
using NorveDor.Core.Utils;
using NorveDor.Data.Licensing;

namespace NorveDor.Cli;

/// <summary>
/// Comando <c>license</c>: deja ver el estado de la licencia de este equipo y
/// permite activarla, pedir la de prueba y revalidarla.
///
/// <code>
///   dravonix-sql license
///   dravonix-sql license --trial  --email cliente@empresa.example --name "Empresa SA"
///   dravonix-sql license --activate ORIONSQL-XXXXX-XXXXX-XXXXX-XXXXX \
///                     --email cliente@empresa.example --name "Empresa SA"
///   dravonix-sql license --revalidate
/// </code>
///
/// El mismo
/// <see cref="LicenseManager" /> que usa la aplicación de escritorio: el CLI y
/// el escritorio comparten la licencia que está guardada en <c>licencia.json</c>,
/// que por defecto vive en la misma carpeta de datos de ambos. Así que basta con
/// activar hoy en el escritorio y el comando de mañana dirá «activada».
/// </summary>
internal static class ComandoLicencia
{
    /// <summary>Cómo se llama este software en el servidor de licencias.</summary>
    public const string CodigoSoftware = "ORIONSQL";

    public static Command Construir(AppPaths rutas, Option<bool> opcionDetalle)
    {
        var comando = new Command(
            "license",
            "Consulta, prueba o activa la licencia de este equipo.");

        Option<string> opcionActivar = new("--activate")
        {
            Description = "Clave de licencia a activar."
        };
        Option<bool> opcionPrueba = new("--trial")
        {
            Description = "Pide la licencia de prueba de 30 días."
        };
        Option<string> opcionCorreo = new("--email")
        {
            Description = "Correo del titular."
        };
        Option<string> opcionNombre = new("--name")
        {
            Description = "Nombre del titular."
        };
        Option<bool> opcionRevalidar = new("--revalidate")
        {
            Description = "Revalida la licencia contra el servidor."
        };
        Option<bool> opcionLiberar = new("--release")
        {
            Description = "Libera este equipo para poder usar la licencia en otro."
        };

        comando.Options.Add(opcionActivar);
        comando.Options.Add(opcionPrueba);
        comando.Options.Add(opcionCorreo);
        comando.Options.Add(opcionNombre);
        comando.Options.Add(opcionRevalidar);
        comando.Options.Add(opcionLiberar);

        comando.SetAction(async (resultado, ct) =>
        {
            Program.ConfigurarRegistro(rutas, resultado.GetValue(opcionDetalle));

            LicenseManager licencias = Crear(rutas);

            string? correo = resultado.GetValue(opcionCorreo);
            string? nombre = resultado.GetValue(opcionNombre);

            // Only the first of --release, --revalidate, --trial and --activate that is present
            // runs, in that order, so any other of these flags given with it is ignored.
            if (resultado.GetValue(opcionLiberar))
            {
                var estado = await licencias.ReleaseAsync(ct).ConfigureAwait(false);
                return Informar(estado, licencias);
            }

            if (resultado.GetValue(opcionRevalidar))
            {
                var estado = await licencias.RevalidateAsync(ct).ConfigureAwait(false);
                return Informar(estado, licencias);
            }

            if (resultado.GetValue(opcionPrueba))
            {
                // Faltan has already printed the reason when it returns 2. Past this check both
                // values are non-blank, which is what the null-forgiving operators below rely on.
                if (Faltan(correo, nombre) is int error)
                {
                    return error;
                }

                var estado = await licencias
                    .StartTrialAsync(correo!, nombre!, null, ct)
                    .ConfigureAwait(false);
                return Informar(estado, licencias);
            }

            // An empty --activate value counts as absent and falls through to the plain report.
            string? clave = resultado.GetValue(opcionActivar);
            if (!string.IsNullOrEmpty(clave))
            {
                if (Faltan(correo, nombre) is int error)
                {
                    return error;
                }

                var estado = await licencias
                    .ActivateAsync(clave, correo!, nombre!, null, ct)
                    .ConfigureAwait(false);
                return Informar(estado, licencias);
            }

            // Sin ninguna opción: solo se informa, y el código de salida dice si
            // se puede trabajar.
            var actual = licencias.Resolve();
            Mostrar(actual, licencias);
            // Exit code 0 only when a session can be opened and 2 otherwise, the same code Exigir
            // returns, so scripts can test the license with this command alone.
            return LicenseGuard.CanOpenSession(actual) ? 0 : 2;
        });

        return comando;
    }

    /// <summary>
    /// Comprueba que haya sesión abierta con licencia vigente antes de comparar o
    /// generar un snapshot.
    /// </summary>
    /// <returns>El código de salida si no se puede seguir; <c>null</c> si sí.</returns>
    public static int? Exigir(AppPaths rutas)
    {
        LicenseManager licencias = Crear(rutas);
        LicenseState estado = licencias.Resolve();

        if (LicenseGuard.CanOpenSession(estado))
        {
            if (estado.Status == LicenseStatus.Trial)
            {
                Consola.Aviso(
                    $"Versión de prueba: quedan {estado.DaysLeft(licencias.Now)} días. " +
                    "Después solo podrás usar «dravonix-sql license».");
            }

            return null;
        }

        // Any status not listed here, including the state with no license at all, gets the generic
        // no-license message.
        string porque = estado.Status switch
        {
            LicenseStatus.Expired => "La licencia de DravonixSQL Studio caducó.",
            LicenseStatus.MustRevalidate => "Pasó el plazo para trabajar sin conexión. Ejecuta «dravonix-sql license --revalidate».",
            LicenseStatus.Revoked => "Esta licencia se revocó.",
            LicenseStatus.Invalid => "La licencia de este equipo no es válida.",
            _ => "Este equipo no tiene licencia de DravonixSQL Studio."
        };

        Consola.Error(porque);
        Consola.Error("Prueba 30 días con:  dravonix-sql license --trial --email <correo> --name <nombre>");
        return 2;
    }

    private static LicenseManager Crear(AppPaths rutas)
    {
        var opciones = new LicenseOptions
        {
            SoftwareCode = CodigoSoftware,
            Version = typeof(ComandoLicencia).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            VersionMajor = 1
        };

        return new LicenseManager(
            opciones,
            new LicenseStore(Path.Combine(rutas.CarpetaDatos, "licencia.json"), null),
            new LicenseClient(opciones, new HttpClient { Timeout = opciones.Timeout }),
            new HuellaEquipoEscritorio(),
            null);
    }

    private static int? Faltan(string? correo, string? nombre)
    {
        // The email check only requires non-blank text containing '@', so "a@" passes.
        if (string.IsNullOrWhiteSpace(correo) || !correo.Contains('@'))
        {
            Consola.Error("Falta --email con un correo válido.");
            return 2;
        }

        if (string.IsNullOrWhiteSpace(nombre))
        {
            Consola.Error("Falta --name con el nombre del titular.");
            return 2;
        }

        return null;
    }

    /// <summary>Escribe el resultado de una operación sobre la licencia.</summary>
    private static int Informar(LicenseState estado, LicenseManager licencias)
    {
        // The exit code and the message color come from the resulting state, not from whether the
        // server call succeeded. A failed revalidation that still leaves the license usable
        // returns 0.
        bool puedoTrabajar = LicenseGuard.CanOpenSession(estado);

        if (!string.IsNullOrWhiteSpace(estado.Message))
        {
            if (puedoTrabajar)
            {
                Consola.Exito(estado.Message);
            }
            else
            {
                Consola.Error(estado.Message);
            }
        }

        Mostrar(estado, licencias);

        return puedoTrabajar ? 0 : 2;
    }

    private static void Mostrar(LicenseState estado, LicenseManager licencias)
    {
        Consola.Encabezado("Licencia de DravonixSQL Studio");

        string descripcion = estado.Status switch
        {
            LicenseStatus.Activated => "Licencia perpetua, activada",
            LicenseStatus.Trial => $"Prueba, quedan {estado.DaysLeft(licencias.Now)} días",
            LicenseStatus.RenewalNeeded => "Activa, conviene revalidarla",
            LicenseStatus.MustRevalidate => "Hay que revalidarla para continuar",
            LicenseStatus.Expired => "Caducada",
            LicenseStatus.Revoked => "Revocada",
            LicenseStatus.Invalid => "No válida",
            _ => "Sin licencia"
        };

        Consola.Dato("Estado", descripcion);

        // Key and holder are printed only when a key suffix is stored. The rest of the key is
        // fixed text with masked groups.
        if (!string.IsNullOrEmpty(licencias.KeySuffix))
        {
            Consola.Dato("Clave", $"ORIONSQL-•••••-•••••-•••••-{licencias.KeySuffix}");
            Consola.Dato("Registrada a", estado.Holder);
        }

        Consola.Dato("Equipo", LicenseOptions.CurrentMachineName());
        Consola.Dato("Código del equipo", licencias.Fingerprint);
    }
}

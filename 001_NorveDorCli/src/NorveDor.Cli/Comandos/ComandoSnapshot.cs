/*
 * Runs the snapshot command, which extracts the schema of one database into a .dacpac at a path
 * the user chooses. Construir declares the options; its action configures logging, passes the
 * license check in ComandoLicencia.Exigir, and only then calls EjecutarAsync. EjecutarAsync reads
 * the database name from the connection string, prints a header, and delegates the extraction to
 * DacpacSnapshotService.CreateAsync with progress reporting. It maps success to 0, and
 * cancellation or any other exception to CodigoSalida.Error.
 */
using System.CommandLine;
using NorveDor.Core.Models;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;
using NorveDor.Schema;
using Serilog;

namespace NorveDor.Cli;

/// <summary>
/// Comando <c>snapshot</c>: crea un snapshot <c>.dacpac</c> del esquema de una
/// base y lo escribe en la ruta indicada.
///
/// <code>
///   dravonix-sql snapshot --source "&lt;cadena&gt;" --out respaldo.dacpac [--name "..."] [--note "..."]
/// </code>
///
/// El mismo
/// <see cref="DacpacSnapshotService" /> que usa la aplicación de escritorio; la
/// única diferencia es que aquí se indica uno mismo dónde queda el archivo, en vez
/// de dejarlo en la biblioteca de <c>%APPDATA%</c>.
/// </summary>
internal static class ComandoSnapshot
{
    public static Command Construir(AppPaths rutas, Option<bool> opcionDetalle)
    {
        var comando = new Command("snapshot", "Crea un snapshot .dacpac del esquema de una base.");

        Option<string> origen = new("--source", "-s")
        {
            Description = "Cadena de conexión de la base de la que se extrae el esquema.",
            Required = true
        };

        Option<string> salida = new("--out", "-o")
        {
            Description = "Ruta del archivo .dacpac que se va a crear.",
            Required = true
        };

        Option<string?> nombre = new("--name")
        {
            Description = "Nombre del snapshot en la biblioteca."
        };

        Option<string?> nota = new("--note")
        {
            Description = "Nota libre: por qué se toma este snapshot."
        };

        comando.Options.Add(origen);
        comando.Options.Add(salida);
        comando.Options.Add(nombre);
        comando.Options.Add(nota);

        comando.SetAction(async (resultado, ct) =>
        {
            bool detalle = resultado.GetValue(opcionDetalle);
            Program.ConfigurarRegistro(rutas, detalle);

            // A non-null code means the license blocks work; Exigir has already printed the
            // reason.
            if (ComandoLicencia.Exigir(rutas) is int cerrado)
            {
                return cerrado;
            }

            return await EjecutarAsync(
                    rutas,
                    resultado.GetRequiredValue(origen),
                    resultado.GetRequiredValue(salida),
                    resultado.GetValue(nombre),
                    resultado.GetValue(nota),
                    detalle,
                    ct)
                .ConfigureAwait(false);
        });

        return comando;
    }

    internal static async Task<int> EjecutarAsync(
        AppPaths rutas,
        string cadenaConexion,
        string rutaSalida,
        string? nombre,
        string? nota,
        bool detalle,
        CancellationToken ct)
    {
        try
        {
            // The database name is needed both for display and as an argument to CreateAsync, so a
            // connection string without one ends the command here.
            string? baseDatos = SqlConnectionStringBuilderService.GetDatabase(cadenaConexion);

            if (baseDatos is null)
            {
                Consola.Error("La cadena de conexión debe incluir la base de datos.");
                return CodigoSalida.Error;
            }

            Consola.Encabezado("Snapshot de esquema");
            Consola.Dato("Base de datos:", baseDatos);
            Consola.Dato("Archivo:", Path.GetFullPath(rutaSalida));

            var servicio = new DacpacSnapshotService(rutas);

            // The output path is made absolute. Without --name, the snapshot name is the database
            // name followed by the local time as yyyy-MM-dd HH:mm.
            Snapshot snapshot = await servicio.CreateAsync(
                    cadenaConexion,
                    baseDatos,
                    Path.GetFullPath(rutaSalida),
                    nombre ?? $"{baseDatos} {DateTimeOffset.Now:yyyy-MM-dd HH:mm}",
                    nota,
                    false,
                    Consola.Progreso(detalle),
                    ct)
                .ConfigureAwait(false);

            // Ends the progress line so the success message starts on a fresh line.
            Consola.TerminarProgreso(detalle);
            Consola.Exito($"Snapshot creado: {snapshot.RutaArchivo} ({snapshot.TamanoLegible})");

            return 0;
        }
        catch (OperationCanceledException)
        {
            Consola.Error("La operación se canceló.");
            return CodigoSalida.Error;
        }
        catch (Exception ex)
        {
            Consola.Error(ex.Message);
            Log.Error(ex, "Error en el comando snapshot");
            return CodigoSalida.Error;
        }
    }
}

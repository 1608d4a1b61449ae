/*
 * Defines the "data" command, which compares the rows of the tables two databases have in common.
 * It reads the source and target connection strings and optional script and report paths, sets up
 * logging, checks the license, and then runs the comparison. The run takes each database name from
 * its connection string, finds the tables to compare, compares their rows, and prints one line per
 * table and a summary. Table discovery, comparison and script generation share one metadata reader
 * and one progress reporter. The exit code is an error if the run failed or any table failed, and
 * otherwise says whether the data is equal or different.
 */
using System.CommandLine;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;
using NorveDor.Data.Metadata;
using NorveDor.DataCompare;
using NorveDor.Reports;
using Serilog;

namespace NorveDor.Cli;

/// <summary>
/// Comando <c>data</c>: compara los datos de las tablas comunes de dos bases.
///
/// <code>
///   dravonix-sql data --source "&lt;cadena&gt;" --target "&lt;cadena&gt;" --script datos.sql --report datos.html
/// </code>
/// </summary>
internal static class ComandoDatos
{
    /// <summary>
    /// The verbose option is passed in by the caller, so its value is read from the same parse
    /// result as this command's own options.
    /// </summary>
    public static Command Construir(AppPaths rutas, Option<bool> opcionDetalle)
    {
        var comando = new Command("data", "Compara los datos de dos bases.");

        Option<string> origen = new("--source", "-s")
        {
            Description = "Cadena de conexión de la base origen (la referencia), con la base de datos.",
            Required = true
        };

        Option<string> destino = new("--target", "-t")
        {
            Description = "Cadena de conexión de la base destino, con la base de datos.",
            Required = true
        };

        Option<string?> script = new("--script")
        {
            Description = "Archivo donde se escribe el script que lleva los datos del destino a los del origen."
        };

        Option<string?> reporte = new("--report")
        {
            Description = "Archivo donde se escribe el reporte HTML."
        };

        comando.Options.Add(origen);
        comando.Options.Add(destino);
        comando.Options.Add(script);
        comando.Options.Add(reporte);

        // Logging is configured before the license check so that both the check and the comparison
        // log at the chosen level.
        comando.SetAction(async (resultado, ct) =>
        {
            bool detalle = resultado.GetValue(opcionDetalle);
            Program.ConfigurarRegistro(rutas, detalle);

            // A non-null code from the license check stops the command, and that code is returned
            // unchanged without comparing anything.
            if (ComandoLicencia.Exigir(rutas) is int cerrado)
            {
                return cerrado;
            }

            return await EjecutarAsync(
                    resultado.GetRequiredValue(origen),
                    resultado.GetRequiredValue(destino),
                    resultado.GetValue(script),
                    resultado.GetValue(reporte),
                    detalle,
                    ct)
                .ConfigureAwait(false);
        });

        return comando;
    }

    /// <summary>
    /// Cancellation and any other exception are caught here and become the error code. It is
    /// internal and takes plain values, so it can be called without command-line parsing.
    /// </summary>
    internal static async Task<int> EjecutarAsync(
        string cadenaOrigen,
        string cadenaDestino,
        string? rutaScript,
        string? rutaReporte,
        bool detalle,
        CancellationToken ct)
    {
        try
        {
            string? baseOrigen = SqlConnectionStringBuilderService.GetDatabase(cadenaOrigen);
            string? baseDestino = SqlConnectionStringBuilderService.GetDatabase(cadenaDestino);

            // Both strings must name a database, because discovery, comparison and script
            // generation all receive the database name. A string with only a server ends here with
            // the error code.
            if (baseOrigen is null || baseDestino is null)
            {
                Consola.Error("Las cadenas de conexión de --source y --target deben incluir la base de datos.");
                return CodigoSalida.Error;
            }

            Consola.Encabezado("Comparación de datos");
            Consola.Dato("Origen:", baseOrigen);
            Consola.Dato("Destino:", baseDestino);

            var lector = new SqlMetadataReader();
            var progreso = Consola.Progreso(detalle);
            // The same options object goes to the comparer and later to the script generator, so
            // both use the same settings.
            var opciones = new DataCompareOptions();

            // Discovery must finish first, because the comparer walks the list of table
            // configurations it returns.
            IReadOnlyList<TableCompareConfig> tablas = await new TableMatcher(lector)
                .DiscoverAsync(cadenaOrigen, baseOrigen, cadenaDestino, baseDestino, progreso, ct)
                .ConfigureAwait(false);

            DataCompareResult resultado = await new SqlDataComparer(lector)
                .CompareAsync(cadenaOrigen, baseOrigen, cadenaDestino, baseDestino, tablas, opciones, progreso, ct)
                .ConfigureAwait(false);

            Consola.TerminarProgreso(detalle);

            Consola.Encabezado("Tablas");
            foreach (TableCompareResult tabla in resultado.Tablas)
            {
                // A failed table shows only its error text. Any other table shows four counts,
                // e.g. "iguales 10 · distintas 2 · solo en origen 1 · solo en destino 0".
                string estado = tabla.Error is not null
                    ? $"ERROR: {tabla.Error}"
                    : $"iguales {tabla.FilasIguales} · distintas {tabla.FilasDistintas} · " +
                      $"solo en origen {tabla.FilasSoloEnOrigen} · solo en destino {tabla.FilasSoloEnDestino}";

                // The ",-40" format left-aligns the table text in a 40-character column. Longer
                // text is not cut and pushes the state to the right.
                Consola.Info($"  {tabla.Configuracion,-40} {estado}");
            }

            Consola.Encabezado("Resumen");
            Consola.Dato("Tablas comparadas:", resultado.Tablas.Count);
            Consola.Dato("Con diferencias:", resultado.TablasConDiferencias);
            Consola.Dato("Con error:", resultado.TablasConError);
            Consola.Dato("Filas distintas:", resultado.TotalDiferencias);
            // Printed with one decimal, e.g. a duration of 12.34 seconds prints "12.3 s".
            Consola.Dato("Duración:", $"{resultado.Duracion.TotalSeconds:0.0} s");

            string? script = null;
            if (rutaScript is not null)
            {
                // The script follows the dependency order of the tables in the destination
                // database, the database the script changes.
                IReadOnlyList<string> orden = await lector
                    .GetTablesInDependencyOrderAsync(cadenaDestino, baseDestino, ct)
                    .ConfigureAwait(false);

                script = await new DataScriptGenerator()
                    .GenerateAsync(resultado, opciones, orden, progreso, ct)
                    .ConfigureAwait(false);

                // UTF8Encoding(true) writes a byte order mark at the start of the file, and an
                // existing file at the path is overwritten.
                await File.WriteAllTextAsync(rutaScript, script, new System.Text.UTF8Encoding(true), ct)
                    .ConfigureAwait(false);
                Consola.Exito($"Script escrito en {rutaScript}");
            }

            if (rutaReporte is not null)
            {
                var generador = new HtmlReportGenerator();
                // The report receives the script text only when --script was given; otherwise
                // script is still null here.
                string html = generador.BuildDataReport(resultado, script);
                await generador.WriteAsync(html, rutaReporte, ct).ConfigureAwait(false);
                Consola.Exito($"Reporte escrito en {rutaReporte}");
            }

            // This check comes before the equality test, so one failed table makes the run end
            // with the error code even if no rows differ.
            if (resultado.TablasConError > 0)
            {
                return CodigoSalida.Error;
            }

            if (resultado.SonIguales)
            {
                Consola.Exito("Los datos son iguales.");
                return CodigoSalida.Iguales;
            }

            Consola.Aviso($"{resultado.TablasConDiferencias} tabla(s) con diferencias.");
            return CodigoSalida.HayDiferencias;
        }
        catch (OperationCanceledException)
        {
            // Cancellation prints a message but, unlike the general case below, writes nothing to
            // the log.
            Consola.Error("La operación se canceló.");
            return CodigoSalida.Error;
        }
        catch (Exception ex)
        {
            Consola.Error(ex.Message);
            // The console shows only the message, while the log keeps the whole exception.
            Log.Error(ex, "Error en el comando data");
            return CodigoSalida.Error;
        }
    }
}

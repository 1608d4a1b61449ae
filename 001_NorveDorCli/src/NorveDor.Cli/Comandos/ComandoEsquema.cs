/*
 * Defines the "schema" command, which compares two schemas given either as connection strings or
 * as .dacpac paths. Each input becomes a schema source through OrigenCli, and a named preset
 * supplies the comparison options. One comparer instance does the comparison and, when asked, the
 * script generation. The result is printed as counts and then as a sorted list of differences, and
 * a written script is also passed to the HTML report. The exit code tells apart failure,
 * equivalent schemas and schemas with differences.
 */
using System.CommandLine;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Security;
using NorveDor.Core.Utils;
using NorveDor.Reports;
using NorveDor.Schema;
using Serilog;

namespace NorveDor.Cli;

/// <summary>
/// Comando <c>schema</c>: compara el esquema de dos bases o archivos <c>.dacpac</c>.
///
/// <code>
///   dravonix-sql schema --source "&lt;cadena&gt;" --target "&lt;cadena&gt;" --script cambios.sql --report esquema.html
///   dravonix-sql schema --source release.dacpac --target produccion.dacpac --preset Espejo
/// </code>
/// </summary>
internal static class ComandoEsquema
{
    public static Command Construir(AppPaths rutas, Option<bool> opcionDetalle)
    {
        var comando = new Command("schema", "Compara el esquema de dos bases o archivos .dacpac.");

        Option<string> origen = new("--source", "-s")
        {
            Description = "Origen (la referencia): cadena de conexión con la base, o la ruta de un .dacpac.",
            Required = true
        };

        Option<string> destino = new("--target", "-t")
        {
            Description = "Destino: cadena de conexión con la base, o la ruta de un .dacpac.",
            Required = true
        };

        // When --preset is omitted, the factory supplies "Equilibrado".
        Option<string> preajuste = new("--preset")
        {
            Description = "Preajuste de opciones: Conservador, Equilibrado o Espejo.",
            DefaultValueFactory = _ => "Equilibrado"
        };

        // The parser rejects any other value before the action runs, so FromPreset only ever
        // receives one of these three names.
        preajuste.AcceptOnlyFromAmong(
            "Conservador",
            "Equilibrado",
            "Espejo");

        Option<string?> script = new("--script")
        {
            Description = "Archivo donde se escribe el script que lleva el destino al estado del origen."
        };

        Option<string?> reporte = new("--report")
        {
            Description = "Archivo donde se escribe el reporte HTML."
        };

        comando.Options.Add(origen);
        comando.Options.Add(destino);
        comando.Options.Add(preajuste);
        comando.Options.Add(script);
        comando.Options.Add(reporte);

        comando.SetAction(async (resultado, ct) =>
        {
            bool detalle = resultado.GetValue(opcionDetalle);
            Program.ConfigurarRegistro(rutas, detalle);

            // A non-null code from the license check ends the command with that code.
            if (ComandoLicencia.Exigir(rutas) is int cerrado)
            {
                return cerrado;
            }

            return await EjecutarAsync(
                    resultado.GetRequiredValue(origen),
                    resultado.GetRequiredValue(destino),
                    resultado.GetValue(preajuste) ?? "Equilibrado",
                    resultado.GetValue(script),
                    resultado.GetValue(reporte),
                    detalle,
                    ct)
                .ConfigureAwait(false);
        });

        return comando;
    }

    /// <summary>
    /// Cancellation and any other exception caught here return the error code. An input that is
    /// neither a .dacpac path nor a connection string with a database makes Interpretar throw
    /// ArgumentException, whose message is printed by the general catch.
    /// </summary>
    internal static async Task<int> EjecutarAsync(
        string origenTexto,
        string destinoTexto,
        string nombrePreajuste,
        string? rutaScript,
        string? rutaReporte,
        bool detalle,
        CancellationToken ct)
    {
        try
        {
            // Both inputs are parsed before anything is printed, so a bad target fails before the
            // header appears.
            SchemaSource origen = OrigenCli.Interpretar(origenTexto);
            SchemaSource destino = OrigenCli.Interpretar(destinoTexto);
            SchemaComparisonOptions opciones = SchemaComparisonOptions.FromPreset(nombrePreajuste);

            Consola.Encabezado("Comparación de esquemas");
            Consola.Dato("Origen:", origen.Descripcion);
            Consola.Dato("Destino:", destino.Descripcion);
            Consola.Dato("Preajuste:", opciones.Preajuste);

            // The same comparer instance is reused below to generate the script.
            var comparador = new DacFxSchemaComparer();
            SchemaComparisonResultModel resultado = await comparador
                .CompareAsync(origen, destino, opciones, Consola.Progreso(detalle), ct)
                .ConfigureAwait(false);

            Consola.TerminarProgreso(detalle);

            // Sin diferencias y con mensajes: DacFx no pudo comparar.
            if (resultado.Diferencias.Count == 0 && resultado.Mensajes.Count > 0)
            {
                // Each message is printed as an error, and the command ends without the summary,
                // script or report.
                foreach (string mensaje in resultado.Mensajes)
                {
                    Consola.Error(mensaje);
                }

                return CodigoSalida.Error;
            }

            ComparisonSummary resumen = resultado.Resumen;
            Consola.Encabezado("Resumen");
            Consola.Dato("Iguales:", resumen.Iguales);
            Consola.Dato("Solo en origen:", resumen.SoloEnOrigen);
            Consola.Dato("Solo en destino:", resumen.SoloEnDestino);
            Consola.Dato("Diferentes:", resumen.Diferentes);
            Consola.Dato("Duración:", $"{resultado.Duracion.TotalSeconds:0.0} s");

            // The detailed list is printed only when the summary says the schemas differ.
            if (!resumen.SonIguales)
            {
                Consola.Encabezado("Diferencias");

                // Equal objects are left out. The rest are grouped by the order of the state enum
                // and, within a state, sorted by full name ignoring case, so "dbo.a" comes before
                // "dbo.B".
                foreach (SchemaDifference diferencia in resultado.Diferencias
                             .Where(d => d.Estado != DifferenceState.Igual)
                             .OrderBy(d => d.Estado)
                             .ThenBy(d => d.NombreCompleto, StringComparer.OrdinalIgnoreCase))
                {
                    // A bracketed risk label is added only above Ninguno; a difference with no
                    // risk gets no label.
                    string riesgo = diferencia.Riesgo > RiskLevel.Ninguno ? $"  [{diferencia.Riesgo.DisplayName()}]" : string.Empty;
                    // The type name is padded to 26 characters so that the object names line up in
                    // one column.
                    Consola.Info($"  {diferencia.Estado.Symbol()} {diferencia.Tipo.DisplayName(),-26} {diferencia.NombreCompleto}{riesgo}");
                }
            }

            string? script = null;
            if (rutaScript is not null)
            {
                // The script comes from a second call with the same sources and options, after the
                // comparison, and that call gets its own progress reporter.
                script = await comparador
                    .GenerateScriptAsync(origen, destino, opciones, null, Consola.Progreso(detalle), ct)
                    .ConfigureAwait(false);

                // UTF8Encoding(true) writes a byte order mark, and an existing file at the path is
                // overwritten.
                await File.WriteAllTextAsync(rutaScript, script, new System.Text.UTF8Encoding(true), ct)
                    .ConfigureAwait(false);
                Consola.Exito($"Script escrito en {rutaScript}");
            }

            if (rutaReporte is not null)
            {
                var generador = new HtmlReportGenerator();
                // The script is null here unless --script was given, so the report receives it
                // only in that case.
                string html = generador.BuildSchemaReport(resultado, script);
                await generador.WriteAsync(html, rutaReporte, ct).ConfigureAwait(false);
                Consola.Exito($"Reporte escrito en {rutaReporte}");
            }

            // Equality is taken from the summary, not from the count of the differences list.
            if (resumen.SonIguales)
            {
                Consola.Exito("Los dos esquemas son equivalentes.");
                return CodigoSalida.Iguales;
            }

            Consola.Aviso($"{resumen.TotalDiferencias} diferencia(s).");
            return CodigoSalida.HayDiferencias;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported on the console and is not logged.
            Consola.Error("La operación se canceló.");
            return CodigoSalida.Error;
        }
        catch (Exception ex)
        {
            Consola.Error(ex.Message);
            // The full exception goes to the log, and the console gets only its message.
            Log.Error(ex, "Error en el comando schema");
            return CodigoSalida.Error;
        }
    }
}

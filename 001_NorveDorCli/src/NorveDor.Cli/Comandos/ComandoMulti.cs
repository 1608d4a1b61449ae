/*
 * Runs the multi command, which compares one master schema (a connection string or a .dacpac path)
 * against a set of target databases on one server. It reports which targets are current, out of
 * date or failed. Construir declares the options; its action configures logging, then runs the
 * license check in ComandoLicencia.Exigir, and only if that passes calls EjecutarAsync.
 * EjecutarAsync resolves the target server string, gathers target names from the --targets file
 * and/or --pattern, builds a MultiTenantConfig, and lets MultiTenantComparer first resolve the
 * targets and then compare them all. Results are printed as a matrix and a summary, optionally
 * written as per-database scripts and an HTML report, and mapped to an exit code.
 */
using System.CommandLine;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Utils;
using NorveDor.Data.Metadata;
using NorveDor.Reports;
using NorveDor.Schema;
using Serilog;

namespace NorveDor.Cli;

/// <summary>
/// Comando <c>multi</c>: compara una base maestra contra una flota de bases
/// destino, por ejemplo las de cada cliente de un ERP.
///
/// <code>
///   dravonix-sql multi --master "&lt;maestra&gt;" --pattern "ERP_%" --report matriz.html
///   dravonix-sql multi --master release.dacpac --targets bases.txt --scripts parches/ --report m.html
/// </code>
/// </summary>
internal static class ComandoMulti
{
    /// <summary>
    /// Builds the command. The caller supplies rutas and the verbose option, so the action can set
    /// up logging before anything else runs.
    /// </summary>
    public static Command Construir(AppPaths rutas, Option<bool> opcionDetalle)
    {
        var comando = new Command("multi", "Compara una base maestra contra varias bases destino.");

        Option<string> maestra = new("--master", "-m")
        {
            Description = "Cadena de conexión de la base maestra, o la ruta de un .dacpac.",
            Required = true
        };

        // When this is omitted, EjecutarAsync falls back to the master's own connection string,
        // but only if the master is a database; a .dacpac master then has no server, and the run
        // ends with an error.
        Option<string?> servidor = new("--server")
        {
            Description = "Cadena de conexión del servidor donde viven las bases destino. " +
                          "Si se omite, se usa la de --master."
        };

        // Both --targets and --pattern are optional when parsing. EjecutarAsync rejects the run
        // only when the file yields no names and no pattern is given, so either one alone, or both
        // together, is accepted.
        Option<string?> lista = new("--targets")
        {
            Description = "Archivo de texto con un nombre de base por línea."
        };

        Option<string?> patron = new("--pattern")
        {
            Description = "Patrón de nombre de las bases destino, por ejemplo ERP_%."
        };

        Option<string?> reporte = new("--report")
        {
            Description = "Archivo donde se escribe el reporte HTML."
        };

        Option<string?> carpetaScripts = new("--scripts")
        {
            Description = "Carpeta donde se escribe un script por cada base desfasada."
        };

        // Default 4. Values below 1 are raised to 1 when the config is built, so --parallel 0 or
        // --parallel -3 still compares one database at a time.
        Option<int> paralelismo = new("--parallel")
        {
            Description = "Cuántas bases se comparan a la vez.",
            DefaultValueFactory = _ => 4
        };

        // This flag is inverted into DetenerAlPrimerError, so without it that setting is true.
        Option<bool> continuar = new("--continue-on-error")
        {
            Description = "Sigue con las demás bases aunque una falle."
        };

        Option<string> preajuste = new("--preset")
        {
            Description = "Preajuste de opciones: Conservador, Equilibrado o Espejo.",
            DefaultValueFactory = _ => "Equilibrado"
        };

        // The parser rejects any other name, so through this command FromPreset only receives one
        // of these three values.
        preajuste.AcceptOnlyFromAmong(
            "Conservador",
            "Equilibrado",
            "Espejo");

        comando.Options.Add(maestra);
        comando.Options.Add(servidor);
        comando.Options.Add(lista);
        comando.Options.Add(patron);
        comando.Options.Add(reporte);
        comando.Options.Add(carpetaScripts);
        comando.Options.Add(paralelismo);
        comando.Options.Add(continuar);
        comando.Options.Add(preajuste);

        comando.SetAction(async (resultado, ct) =>
        {
            bool detalle = resultado.GetValue(opcionDetalle);
            Program.ConfigurarRegistro(rutas, detalle);

            // The license check comes after logging is set up and before any connection is made. A
            // non-null value is the exit code Exigir returns after it has already printed the
            // reason and the trial hint.
            if (ComandoLicencia.Exigir(rutas) is int cerrado)
            {
                return cerrado;
            }

            // The ?? fallback repeats the option default in case GetValue yields null.
            return await EjecutarAsync(
                    resultado.GetRequiredValue(maestra),
                    resultado.GetValue(servidor),
                    resultado.GetValue(lista),
                    resultado.GetValue(patron),
                    resultado.GetValue(reporte),
                    resultado.GetValue(carpetaScripts),
                    resultado.GetValue(paralelismo),
                    resultado.GetValue(continuar),
                    resultado.GetValue(preajuste) ?? "Equilibrado",
                    detalle,
                    ct)
                .ConfigureAwait(false);
        });

        return comando;
    }

    /// <summary>
    /// Returns CodigoSalida.Error for bad input, a failed database, cancellation or any exception.
    /// It returns 0 when no target resolves, CodigoSalida.Iguales when every database is current,
    /// and CodigoSalida.HayDiferencias otherwise.
    /// </summary>
    internal static async Task<int> EjecutarAsync(
        string maestraTexto,
        string? servidorTexto,
        string? rutaLista,
        string? patron,
        string? rutaReporte,
        string? carpetaScripts,
        int paralelismo,
        bool continuarAnteError,
        string nombrePreajuste,
        bool detalle,
        CancellationToken ct)
    {
        try
        {
            SchemaSource maestra = OrigenCli.Interpretar(maestraTexto);

            // Example: --master "Server=a;Database=M" with no --server uses that same string for
            // the targets. With --master release.dacpac and no --server the value is null and the
            // check below stops the run.
            string? cadenaDestinos = servidorTexto
                                     ?? (maestra.Tipo == SchemaSourceKind.BaseDatos ? maestra.CadenaConexion : null);

            if (string.IsNullOrWhiteSpace(cadenaDestinos))
            {
                Consola.Error("Indica --server con la cadena de conexión del servidor de las bases destino.");
                return CodigoSalida.Error;
            }

            List<string> bases = [];

            if (rutaLista is not null)
            {
                if (!File.Exists(rutaLista))
                {
                    Consola.Error($"No se encontró el archivo '{rutaLista}'.");
                    return CodigoSalida.Error;
                }

                // Each line is trimmed, then empty lines and lines starting with # are dropped, so
                // "  # old" is skipped. A file with only comments yields no names, and the run
                // then needs --pattern.
                bases.AddRange((await File.ReadAllLinesAsync(rutaLista, ct).ConfigureAwait(false))
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith('#')));
            }

            if (bases.Count == 0 && string.IsNullOrWhiteSpace(patron))
            {
                Consola.Error("Indica --targets con un archivo de nombres, o --pattern.");
                return CodigoSalida.Error;
            }

            var configuracion = new MultiTenantConfig
            {
                Maestra = maestra,
                CadenaConexionDestinos = cadenaDestinos,
                BasesDestino = bases,
                PatronNombre = patron,
                GradoParalelismo = Math.Max(1, paralelismo),
                DetenerAlPrimerError = !continuarAnteError,
                Opciones = SchemaComparisonOptions.FromPreset(nombrePreajuste)
            };

            Consola.Encabezado("Comparación multi-tenant");
            Consola.Dato("Maestra:", maestra.Descripcion);
            Consola.Dato("Patrón:", patron ?? "(sin patrón)");
            Consola.Dato("Paralelismo:", configuracion.GradoParalelismo);

            var lector = new SqlMetadataReader();
            var comparador = new MultiTenantComparer(new DacFxSchemaComparer(), lector);

            // Targets are resolved before any comparison, so an empty set can end the run early
            // with exit code 0, writing no matrix, scripts or report.
            IReadOnlyList<string> destinos = await comparador.ResolveTargetsAsync(configuracion, ct).ConfigureAwait(false);
            Consola.Dato("Bases destino:", destinos.Count);

            if (destinos.Count == 0)
            {
                Consola.Aviso("No se encontró ninguna base destino.");
                return 0;
            }

            // The second argument requests scripts only when --scripts was given, so scripts are
            // asked for only when there is a folder to write them to.
            MultiTenantResult resultado = await comparador
                .CompareAllAsync(configuracion, carpetaScripts is not null, Consola.Progreso(detalle), ct)
                .ConfigureAwait(false);

            // Closes the in-place progress line before the matrix is printed.
            Consola.TerminarProgreso(detalle);

            Consola.Encabezado("Matriz de resultados");

            // Sorted by difference count with the largest first, so the most out-of-date databases
            // head the matrix.
            foreach (TenantComparisonResult base_ in resultado.Bases.OrderByDescending(b => b.TotalDiferencias))
            {
                string estado = base_.Estado switch
                {
                    TenantState.AlDia => "al día",
                    TenantState.Desfasada => $"{base_.TotalDiferencias} diferencias",
                    TenantState.Error => $"ERROR: {base_.Error}",
                    TenantState.Cancelada => "cancelada",
                    _ => "pendiente"
                };

                // The name is left-aligned in 40 columns so the states line up; a longer name
                // pushes its state to the right.
                Consola.Info($"  {base_.BaseDatos,-40} {estado}");
            }

            Consola.Encabezado("Resumen");
            Consola.Dato("Al día:", resultado.BasesAlDia);
            Consola.Dato("Desfasadas:", resultado.BasesDesfasadas);
            Consola.Dato("Con error:", resultado.BasesConError);
            Consola.Dato("Duración:", $"{resultado.Duracion.TotalSeconds:0.0} s");

            if (carpetaScripts is not null)
            {
                Directory.CreateDirectory(carpetaScripts);

                // Only databases with a non-empty script get a file. The file name is the database
                // name plus .sql, with invalid characters replaced by _, and it is written as
                // UTF-8 with a byte order mark.
                foreach (TenantComparisonResult base_ in resultado.Bases.Where(b => !string.IsNullOrEmpty(b.Script)))
                {
                    string ruta = Path.Combine(
                        carpetaScripts,
                        AppPaths.SanitizeFileName($"{base_.BaseDatos}.sql", '_'));

                    await File.WriteAllTextAsync(ruta, base_.Script, new System.Text.UTF8Encoding(true), ct)
                        .ConfigureAwait(false);
                }

                Consola.Exito($"Scripts escritos en {Path.GetFullPath(carpetaScripts)}");
            }

            if (rutaReporte is not null)
            {
                var generador = new HtmlReportGenerator();
                string html = generador.BuildMultiTenantReport(resultado);
                await generador.WriteAsync(html, rutaReporte, ct).ConfigureAwait(false);
                Consola.Exito($"Reporte escrito en {rutaReporte}");
            }

            // The order of these checks matters. Any database error returns Error even if other
            // databases only differ, and only then is "all current" considered.
            if (resultado.BasesConError > 0)
            {
                return CodigoSalida.Error;
            }

            if (resultado.TodasAlDia)
            {
                Consola.Exito("Todas las bases están al día.");
                return CodigoSalida.Iguales;
            }

            Consola.Aviso($"{resultado.BasesDesfasadas} base(s) desfasada(s).");
            return CodigoSalida.HayDiferencias;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through ct gets a short message with no log entry. Every other
            // exception is also logged through Serilog with its details.
            Consola.Error("La operación se canceló.");
            return CodigoSalida.Error;
        }
        catch (Exception ex)
        {
            Consola.Error(ex.Message);
            Log.Error(ex, "Error en el comando multi");
            return CodigoSalida.Error;
        }
    }
}

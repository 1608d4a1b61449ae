/*
 * Sets up the command-line entry point: Main ensures the application folders exist, builds a root
 * command with five subcommands, then parses the arguments and returns the invoked command's
 * result as the process exit code. Each subcommand builder receives the same paths object and the
 * same verbose option. ConfigurarRegistro sets up Serilog file logging, plus console output when
 * detail is requested.
 */
using System.CommandLine;
using NorveDor.Core.Utils;
using Serilog;

namespace NorveDor.Cli;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var rutas = new AppPaths();
        rutas.EnsureCreated();

        var raiz = ConstruirComandos(rutas);
        // The process exit code is whatever the invoked command's action returns.
        return await raiz.Parse(args).InvokeAsync().ConfigureAwait(false);
    }

    private static RootCommand ConstruirComandos(AppPaths rutas)
    {
        var raiz = new RootCommand(
            "DravonixSQL Studio — comparador y sincronizador de bases SQL Server.\n" +
            "Dravonix Software Consulting.\n\n" +
            "Códigos de salida: 0 = iguales · 1 = hay diferencias · 2 = error.");

        var opcionVerbose = new Option<bool>("--verbose", "-v")
        {
            Description = "Escribe el detalle de la operación en la consola.",
            Recursive = true
        };
        raiz.Options.Add(opcionVerbose);

        raiz.Subcommands.Add(ComandoEsquema.Construir(rutas, opcionVerbose));
        raiz.Subcommands.Add(ComandoDatos.Construir(rutas, opcionVerbose));
        raiz.Subcommands.Add(ComandoSnapshot.Construir(rutas, opcionVerbose));
        raiz.Subcommands.Add(ComandoMulti.Construir(rutas, opcionVerbose));
        raiz.Subcommands.Add(ComandoLicencia.Construir(rutas, opcionVerbose));
        return raiz;
    }

    /// <summary>
    /// Configura el registro del <i>CLI</i>: fichero rotativo en la carpeta de logs de la
    /// aplicación y, si se ha pedido salida detallada, consola.
    /// </summary>
    internal static void ConfigurarRegistro(AppPaths rutas, bool detalle)
    {
        // The minimum level is Debug with detail and Information otherwise. The file rolls daily
        // with the date inserted before ".log", keeps 14 files, and caps each at 1024³ bytes (1
        // GiB).
        var configuracion = new LoggerConfiguration()
            .MinimumLevel.Is(detalle ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information)
            .WriteTo.File(
                Path.Combine(rutas.CarpetaLogs, "dravonix-sql-cli-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

        if (detalle)
        {
            // The console sink allows Verbose, but the logger-wide minimum above still filters, so
            // the console receives Debug and higher.
            configuracion = configuracion.WriteTo.Console(
                Serilog.Events.LogEventLevel.Verbose,
                "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        }

        // This replaces the global static logger for the whole process.
        Log.Logger = configuracion.CreateLogger();
    }
}

/// <summary>Códigos de salida del proceso.</summary>
internal static class CodigoSalida
{
    /// <summary>
    /// These values match the exit codes listed in the root command's help text.
    /// </summary>
    public const int Iguales = 0;
    public const int HayDiferencias = 1;
    public const int Error = 2;
}

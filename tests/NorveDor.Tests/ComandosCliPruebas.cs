/*
 * Runs the command-line commands and captures their exit code, standard output and error output
 * through Capturar. Comparison commands are called through EjecutarAsync, which starts after the
 * license check. The license subcommand and a gated comparison go through Program.Main. The exit
 * codes asserted are 1 when a schema comparison finds differences, and 2 for errors, bad arguments
 * or a missing license. The connection tests expect the text that SqlClient itself produces for
 * the unreachable server, taken from SinServidor.
 */
using Microsoft.Data.SqlClient;
using NorveDor.Cli;
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// Los comandos de <c>dravonix-sql</c>. Los de comparación empiezan detrás de la comprobación de
/// licencia: se llama a su <c>EjecutarAsync</c>, como hace su acción una vez pasada.
/// </summary>
public class ComandosCliPruebas
{
    [Fact]
    public async Task Schema_sobre_dos_dacpac_sale_con_1_y_escribe_el_reporte_y_el_script_a_un_dacpac_es_error()
    {
        // The source has Clientes with nvarchar(100) plus Pedidos, and the target has only
        // Clientes with nvarchar(50). That gives one object only in the source and one changed
        // object.
        var origen = Dacpacs.Construir("Origen",
            "CREATE TABLE dbo.Clientes (Id int NOT NULL PRIMARY KEY, Nombre nvarchar(100) NULL);",
            "CREATE TABLE dbo.Pedidos (Id int NOT NULL PRIMARY KEY);");
        var destino = Dacpacs.Construir("Destino",
            "CREATE TABLE dbo.Clientes (Id int NOT NULL PRIMARY KEY, Nombre nvarchar(50) NULL);");
        var carpeta = Dacpacs.Temporal();
        var reporte = Path.Combine(carpeta, "esquema.html");

        // No script path is given, and a report path is given. The summary line must count 1
        // object only in the source.
        var (codigo, salida, _) = await Capturar(() =>
            ComandoEsquema.EjecutarAsync(origen, destino, "Equilibrado", null, reporte, false, default));

        Assert.Equal(1, codigo);
        Assert.Matches(@"Solo en origen:\s+1", salida);
        Assert.Contains("dbo.Pedidos", salida);
        Assert.Contains("Pedidos", File.ReadAllText(reporte));

        // The same comparison now asks for a script file. Because the target is a .dacpac, exit
        // code 2 and the error text are expected, and no report is written.
        var (codigoScript, _, errores) = await Capturar(() =>
            ComandoEsquema.EjecutarAsync(origen, destino, "Equilibrado", Path.Combine(carpeta, "x.sql"), null, false, default));

        Assert.Equal(2, codigoScript);
        Assert.Contains("Solo se puede generar un script de sincronización cuando el destino es una base de datos.", errores);
    }

    [Fact]
    public async Task Data_llega_al_error_de_conexion()
    {
        // Both sides are the unreachable server. The expected error text is SqlClient's own
        // message, so the assertion does not depend on its wording.
        var (codigo, _, errores) = await Capturar(() => ComandoDatos.EjecutarAsync(
            Dacpacs.ServidorInalcanzable, Dacpacs.ServidorInalcanzable, null, null, false, default));

        Assert.Equal(2, codigo);
        Assert.Contains(SinServidor.Mensaje.Value, errores);
    }

    /// <summary>DacFx reintenta la conexión unos minutos antes de rendirse: esta prueba es lenta.</summary>
    [Fact]
    public async Task Snapshot_llega_al_error_de_conexion()
    {
        var (codigo, _, errores) = await Capturar(() => ComandoSnapshot.EjecutarAsync(
            new NorveDor.Core.Utils.AppPaths(), Dacpacs.ServidorInalcanzable,
            Path.Combine(Dacpacs.Temporal(), "Ventas.dacpac"), null, null, false, default));

        Assert.Equal(2, codigo);
        // Here the expected text is a fixed string, not SinServidor.Mensaje.
        Assert.Contains("Could not connect to database server.", errores);
    }

    [Fact]
    public async Task Multi_por_patron_llega_al_error_de_conexion()
    {
        // "ERP_%" is a LIKE pattern for database names. The failure is expected while connecting
        // to the server that the databases would be listed from.
        var (codigo, _, errores) = await Capturar(() => ComandoMulti.EjecutarAsync(
            Dacpacs.ServidorInalcanzable, null, null, "ERP_%", null, null, 4, false, "Equilibrado", false, default));

        Assert.Equal(2, codigo);
        Assert.Contains(SinServidor.Mensaje.Value, errores);
    }

    [Fact]
    public async Task License_sin_licencia_sale_con_2()
    {
        var (codigo, salida, _) = await Capturar(() => Program.Main(["license"]));

        Assert.Equal(2, codigo);
        Assert.Contains("Sin licencia", salida);
    }

    [Fact]
    public async Task License_trial_sin_email_sale_con_2_y_lo_dice()
    {
        // A trial request without --email must be rejected during argument checks, with the reason
        // written to error output.
        var (codigo, _, errores) = await Capturar(() => Program.Main(["license", "--trial", "--name", "Empresa SA"]));

        Assert.Equal(2, codigo);
        Assert.Contains("Falta --email con un correo válido.", errores);
    }

    [Fact]
    public async Task Una_comparacion_desde_Main_se_detiene_en_la_licencia()
    {
        // The .dacpac files do not exist. The license check must stop first, so the comparison
        // header never reaches standard output.
        var (codigo, salida, errores) = await Capturar(() =>
            Program.Main(["schema", "--source", "a.dacpac", "--target", "b.dacpac"]));

        Assert.Equal(2, codigo);
        Assert.Contains("Este equipo no tiene licencia de DravonixSQL Studio.", errores);
        Assert.DoesNotContain("Comparación de esquemas", salida);
    }

    /// <summary>Ejecuta un comando y devuelve su código de salida y lo que escribió en la consola.</summary>
    private static async Task<(int Codigo, string Salida, string Errores)> Capturar(Func<Task<int>> comando)
    {
        // Console writers are process-wide, so the originals are kept and restored in finally,
        // even when the command throws. Otherwise later output would go to a discarded
        // StringWriter.
        var (salidaAnterior, erroresAnterior) = (Console.Out, Console.Error);
        var (salida, errores) = (new StringWriter(), new StringWriter());
        Console.SetOut(salida);
        Console.SetError(errores);
        try
        {
            var codigo = await comando();
            return (codigo, salida.ToString(), errores.ToString());
        }
        finally
        {
            Console.SetOut(salidaAnterior);
            Console.SetError(erroresAnterior);
        }
    }
}

/// <summary>El mensaje de SqlClient al conectar con <see cref="Dacpacs.ServidorInalcanzable"/>.</summary>
internal static class SinServidor
{
    /// <summary>
    /// Lazy makes the connection attempt run at most once, and only when a test reads it. If a
    /// connection unexpectedly succeeds, the marker text it returns makes the Contains assertions
    /// fail.
    /// </summary>
    public static readonly Lazy<string> Mensaje = new(() =>
    {
        try
        {
            using var conexion = new SqlConnection(Dacpacs.ServidorInalcanzable);
            conexion.Open();
            return "(se conectó)";
        }
        catch (SqlException ex)
        {
            return ex.Message;
        }
    });
}

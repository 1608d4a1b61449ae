/*
 * Covers saved connections, the object explorer and the query editor through MainWindowViewModel,
 * built with a dialog service from DialogosPrueba. That service answers file pickers with queued
 * paths, in order, and always accepts confirmations. Network steps target the unreachable server
 * with a 2-second connect timeout, and the tests expect the error messages shown on screen rather
 * than exceptions. Saved connections and .sql files are checked by reading them back, either
 * through a second provider or from disk.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.ViewModels;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// Conexiones guardadas, explorador de objetos y editor de consultas detrás de la licencia, desde
/// el proveedor de servicios de la aplicación; los selectores de archivo los contesta la prueba.
/// </summary>
public sealed class ConexionesYConsultasTests
{
    /// <summary>
    /// Only the server part of the shared connection string is kept. SavedConnection takes the
    /// server, authentication and user as separate fields.
    /// </summary>
    private static readonly string ServidorInalcanzable =
        new SqlConnectionStringBuilder(Dacpacs.ServidorInalcanzable).DataSource;

    /// <summary>La aplicación con los selectores de archivo contestados, por orden, con <paramref name="rutasArchivo"/>.</summary>
    private static ServiceProvider Servicios(params string[] rutasArchivo)
    {
        var dialogos = new DialogosPrueba();
        // Every open or save picker dequeues exactly one path. A picker with an empty queue throws
        // from Queue.Dequeue, so each test must queue one path per picker it triggers.
        foreach (string ruta in rutasArchivo) dialogos.Archivos.Enqueue(ruta);
        return ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
    }

    /// <summary>
    /// A connection with no password, used by the explorer and the query editor. It is never saved,
    /// only assigned directly as the selected connection.
    /// </summary>
    private static SavedConnection Inalcanzable() => new()
    {
        Nombre = "Inalcanzable", Servidor = ServidorInalcanzable, Autenticacion = AuthenticationType.SqlServer,
        Usuario = "sa", TiempoEsperaConexion = 2,
    };

    private static async Task<ConnectionsViewModel> AbrirConexionesAsync(MainWindowViewModel principal)
    {
        // Opening the screen is expected to start a refresh. Awaiting its ExecutionTask makes sure
        // the list is loaded before the caller reads Conexiones. A null task here would throw.
        principal.AbrirConexionesCommand.Execute(null);
        var conexiones = Assert.IsType<ConnectionsViewModel>(principal.DocumentoActivo);
        await conexiones.RefrescarCommand.ExecutionTask!;
        return conexiones;
    }

    [Fact]
    public async Task Una_conexion_guardada_esta_en_el_archivo_y_vuelve_a_la_lista_sin_contrasena()
    {
        // The connections file persists across providers and runs. The GUID suffix lets
        // Assert.Single find only the entry saved by this run.
        string nombre = "ERP " + Guid.NewGuid().ToString("N");
        using (var servicios = Servicios())
        {
            var conexiones = await AbrirConexionesAsync(servicios.GetRequiredService<MainWindowViewModel>());
            conexiones.NuevaCommand.Execute(null);
            conexiones.Nombre = nombre;
            conexiones.Servidor = "erp-sql\\produccion";
            conexiones.Autenticacion = AuthenticationType.SqlServer;
            conexiones.Usuario = "lector";
            conexiones.Contrasena = "Secreta-123";
            await conexiones.GuardarCommand.ExecuteAsync(null);

            Assert.Equal($"Conexión «{nombre}» guardada.", conexiones.MensajeExito);
            // The test expects the screen to report that protection is unavailable. In that case
            // the password must not appear in the file, and the entry reloaded below has a null
            // ContrasenaProtegida.
            Assert.True(conexiones.DpapiNoDisponible);
            string archivo = await File.ReadAllTextAsync(servicios.GetRequiredService<IConnectionRepository>().RutaArchivo);
            Assert.Contains(nombre, archivo);
            Assert.DoesNotContain("Secreta-123", archivo);
        }

        using var otra = Servicios();
        var recargada = await AbrirConexionesAsync(otra.GetRequiredService<MainWindowViewModel>());
        var guardada = Assert.Single(recargada.Conexiones, c => c.Nombre == nombre);
        Assert.Null(guardada.ContrasenaProtegida);
        // Selecting a saved entry is expected to fill the edit fields from it, password aside.
        recargada.ConexionSeleccionada = guardada;
        Assert.Equal("erp-sql\\produccion", recargada.Servidor);
        Assert.True(recargada.EsAutenticacionSql);
        Assert.Equal("lector", recargada.Usuario);
    }

    [Fact]
    public async Task Probar_una_conexion_a_un_servidor_inalcanzable_muestra_el_error()
    {
        using var servicios = Servicios();
        var conexiones = await AbrirConexionesAsync(servicios.GetRequiredService<MainWindowViewModel>());
        conexiones.NuevaCommand.Execute(null);
        conexiones.Servidor = ServidorInalcanzable;
        conexiones.Autenticacion = AuthenticationType.SqlServer;
        conexiones.Usuario = "sa";
        conexiones.Contrasena = "x";
        conexiones.TiempoEsperaConexion = 2;

        await conexiones.ProbarConexionCommand.ExecuteAsync(null);

        Assert.StartsWith("No se pudo conectar:", conexiones.MensajeError);
        Assert.Null(conexiones.MensajeExito);

        // Una cadena con una palabra clave desconocida es una prueba fallida, no una excepción.
        var malformada = await servicios.GetRequiredService<IMetadataReader>().TestConnectionAsync("Server=srv;Clave=1");
        Assert.False(malformada.Exito);
        Assert.StartsWith("Cadena de conexión no válida:", malformada.Mensaje);
    }

    [Fact]
    public async Task El_explorador_muestra_el_error_al_conectar_y_las_primeras_filas_abren_una_consulta()
    {
        using var servicios = Servicios();
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        principal.AbrirExploradorCommand.Execute(null);
        var explorador = Assert.IsType<ObjectExplorerViewModel>(principal.DocumentoActivo);
        explorador.ConexionSeleccionada = Inalcanzable();

        await explorador.ConectarCommand.ExecuteAsync(null);
        Assert.StartsWith("No se pudo conectar:", explorador.MensajeError);
        // A failed connect leaves the tree empty, so the node below is built by hand.
        Assert.Empty(explorador.Raices);

        explorador.NodoSeleccionado = new ExplorerNodeViewModel("dbo.Clientes", SqlObjectType.Tabla)
        {
            Esquema = "dbo", Nombre = "Clientes",
        };
        // The command opens a new query tab with a TOP (100) select. The select uses
        // bracket-quoted two-part names and a \n line break.
        await explorador.SeleccionarPrimerasFilasCommand.ExecuteAsync(null);

        var consulta = Assert.IsType<QueryEditorViewModel>(principal.DocumentoActivo);
        Assert.Equal("SELECT TOP (100) *\nFROM [dbo].[Clientes];", consulta.Consulta);
    }

    [Fact]
    public async Task La_consulta_se_guarda_en_un_sql_y_se_vuelve_a_abrir()
    {
        string ruta = Path.Combine(Dacpacs.Temporal(), "ventas.sql");
        // The same path is queued twice: the save picker consumes the first and the open picker
        // the second.
        using var servicios = Servicios(ruta, ruta);
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        principal.NuevaConsultaCommand.Execute(null);
        var consulta = Assert.IsType<QueryEditorViewModel>(principal.DocumentoActivo);
        consulta.Consulta = "SELECT Id, Nombre\nFROM dbo.Clientes;";

        await consulta.GuardarArchivoCommand.ExecuteAsync(null);
        Assert.Equal("SELECT Id, Nombre\nFROM dbo.Clientes;", await File.ReadAllTextAsync(ruta));

        principal.NuevaConsultaCommand.Execute(null);
        var abierta = Assert.IsType<QueryEditorViewModel>(principal.DocumentoActivo);
        await abierta.AbrirArchivoCommand.ExecuteAsync(null);
        Assert.Equal(consulta.Consulta, abierta.Consulta);
        // Opening a file is expected to set the tab title to the file name.
        Assert.Equal("ventas.sql", abierta.Titulo);
    }

    [Fact]
    public async Task Una_consulta_contra_un_servidor_inalcanzable_acaba_en_el_error()
    {
        using var servicios = Servicios();
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        principal.NuevaConsultaCommand.Execute(null);
        var consulta = Assert.IsType<QueryEditorViewModel>(principal.DocumentoActivo);
        consulta.ConexionSeleccionada = Inalcanzable();
        consulta.Consulta = "SELECT 1;";

        // The summary must start with the error marker, and the last message must name batch 1
        // followed by SqlClient's network error text. No result grid is produced.
        await consulta.EjecutarConsultaCommand.ExecuteAsync(null);

        Assert.StartsWith("Error ·", consulta.TextoResumen);
        Assert.StartsWith("Error en el lote 1: A network-related", consulta.Mensajes[^1]);
        Assert.Empty(consulta.Resultados);
    }
}

/*
 * Tests the project start page and the project editor through the main view model, with
 * DialogosPrueba supplying save paths. GuardarNuevoAsync initializes the main view model, creates
 * a new project, lets the test fill the editor, queues the save path and runs Guardar, failing
 * unless the success message names that path. The tests reopen a saved project and compare its
 * fields, run a saved project from the start page, check that a project missing its target
 * database returns to the endpoints tab instead of running, and render the editor view headlessly.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.ViewModels;
using NorveDor.App.Views;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Projects;
using NorveDor.Schema;
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// Inicio de proyectos (A2) y editor de proyectos (A3) detrás de la licencia: la VM principal y sus
/// pantallas desde el proveedor de la aplicación, con los diálogos respondidos por la prueba.
/// </summary>
public sealed class ProyectosTests
{
    /// <summary>Un proyecto nuevo en el editor, guardado con su orden Guardar en <paramref name="ruta"/>.</summary>
    private static async Task<ProjectEditorViewModel> GuardarNuevoAsync(
        MainWindowViewModel principal, DialogosPrueba dialogos, string ruta, Action<ProjectEditorViewModel> llenar)
    {
        await principal.InicializarAsync();
        principal.NuevoProyectoCommand.Execute(null);
        var editor = Assert.IsType<ProjectEditorViewModel>(principal.DocumentoActivo);
        llenar(editor);
        // The save command receives this path as the file chosen in the dialog.
        dialogos.Archivos.Enqueue(ruta);
        await editor.GuardarCommand.ExecuteAsync(null);
        Assert.Equal("Proyecto guardado en " + ruta, editor.MensajeExito);
        return editor;
    }

    [Fact]
    public async Task Un_proyecto_guardado_vuelve_con_sus_extremos_y_opciones_y_quitarlo_de_la_lista_deja_el_archivo()
    {
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        string ruta = Path.Combine(Dacpacs.Temporal(), "ventas.ossproj");
        bool ignorarComentarios = false;

        await GuardarNuevoAsync(principal, dialogos, ruta, editor =>
        {
            editor.NombreProyecto = "Ventas";
            editor.Origen.RutaDacpac = "/datos/ventas-1.4.dacpac";
            editor.Destino.Servidor = "sql-qa";
            editor.Destino.Autenticacion = AuthenticationType.SqlServer;
            editor.Destino.Usuario = "lector";
            editor.Destino.Contrasena = "Clave-1";
            editor.Destino.BaseDatos = "Ventas_QA";
            var opcion = editor.Opciones.Visibles.Single(o => o.Nombre == "Ignorar comentarios");
            // The option is flipped from whatever its default is and the result kept, so the
            // round-trip check does not depend on the default.
            ignorarComentarios = opcion.ValorBooleano = !opcion.ValorBooleano;
            // Only index options are turned on; the check after reopening confirms that ignoring
            // index names stays off.
            editor.Opciones.Visibles.Single(o => o.Nombre == "Ignorar opciones de índice").ValorBooleano = true;
        });

        var inicio = principal.GestorProyectos;
        var fila = Assert.Single(inicio.Proyectos, p => p.RutaArchivo == ruta);
        Assert.Equal("Ventas", fila.Nombre);
        // The start list shows only the file name of the source dacpac, not its folder.
        Assert.Equal("ventas-1.4.dacpac", fila.OrigenDescripcion);
        Assert.Equal("sql-qa", fila.DestinoServidor);

        // ejecutar: false opens the project in the editor instead of running its comparison.
        await principal.AbrirProyectoDesdeRutaAsync(ruta, ejecutar: false);
        var reabierto = Assert.IsType<ProjectEditorViewModel>(principal.DocumentoActivo);
        Assert.Equal("Ventas", reabierto.NombreProyecto);
        // The type was never set, so it comes back as the schema kind.
        Assert.Equal(ProjectKind.Esquema, reabierto.TipoProyecto);
        Assert.Equal("/datos/ventas-1.4.dacpac", reabierto.Origen.RutaDacpac);
        Assert.Equal(("sql-qa", "lector", "Clave-1", "Ventas_QA"),
            (reabierto.Destino.Servidor, reabierto.Destino.Usuario, reabierto.Destino.Contrasena, reabierto.Destino.BaseDatos));
        // Choosing SqlServer authentication is what makes the destination use SQL credentials
        // after reloading.
        Assert.True(reabierto.Destino.UsaAutenticacionSql);
        Assert.Equal(ignorarComentarios, reabierto.Opciones.Visibles.Single(o => o.Nombre == "Ignorar comentarios").ValorBooleano);
        var opciones = reabierto.Proyecto.OpcionesEsquema;
        Assert.Equal((true, false), (opciones.IgnorarOpcionesDeIndice, opciones.IgnorarNombresDeIndices));
        // The saved option reaches the DacFx deployment options through the mapper.
        Assert.True(DacDeployOptionsMapper.ToDacDeployOptions(opciones).IgnoreIndexOptions);

        await inicio.QuitarCommand.ExecuteAsync(fila);
        Assert.DoesNotContain(inicio.Proyectos, p => p.RutaArchivo == ruta);
        // Removing from the list does not delete the project file.
        Assert.True(File.Exists(ruta));
    }

    [Fact]
    public async Task Ejecutar_desde_el_inicio_abre_la_comparacion_de_su_tipo()
    {
        var (a, b) = LibreriasTests.DosDacpacs();
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        string ruta = Path.Combine(Dacpacs.Temporal(), "esquema.ossproj");
        await GuardarNuevoAsync(principal, dialogos, ruta, editor =>
        {
            editor.Origen.RutaDacpac = a;
            editor.Destino.RutaDacpac = b;
        });

        // The command takes the start page row as its parameter.
        await principal.GestorProyectos.EjecutarProyectoCommand.ExecuteAsync(
            principal.GestorProyectos.Proyectos.Single(p => p.RutaArchivo == ruta));

        var comparacion = Assert.IsType<SchemaCompareViewModel>(principal.DocumentoActivo);
        Assert.True(comparacion.HayResultado, comparacion.MensajeError);
        Assert.Contains(comparacion.Renglones, r => r.Diferencia?.NombreCompleto == "dbo.Pedidos");
    }

    [Fact]
    public async Task Un_proyecto_sin_base_de_destino_no_se_ejecuta_y_vuelve_a_la_pestana_de_extremos()
    {
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        var editor = await GuardarNuevoAsync(principal, dialogos, Path.Combine(Dacpacs.Temporal(), "p.ossproj"), e =>
        {
            e.Origen.RutaDacpac = "/datos/a.dacpac";
            // A server is given but no database, which is what keeps the project from running.
            e.Destino.Servidor = "sql-qa";
            // Starting on another tab makes the return to tab 0 observable.
            e.PestanaActiva = 1;
        });

        await editor.EjecutarCommand.ExecuteAsync(null);

        // No comparison screen opened; the editor stays in front.
        Assert.Same(editor, principal.DocumentoActivo);
        Assert.Equal(0, editor.PestanaActiva);
    }

    [AvaloniaFact]
    public void La_vista_del_editor_muestra_el_nombre_y_los_dos_extremos()
    {
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(new DialogosPrueba()));
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        principal.NuevoProyectoCommand.Execute(null);
        var editor = Assert.IsType<ProjectEditorViewModel>(principal.DocumentoActivo);
        editor.Origen.Servidor = "sql-prod";
        editor.Destino.Servidor = "sql-qa";

        var ventana = new Window { Content = new ProjectEditorView { DataContext = editor } };
        // Showing the window applies the templates and builds the visual tree that
        // GetVisualDescendants walks.
        ventana.Show();

        var textos = ventana.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text).ToList();
        Assert.Contains("sql-prod", textos);
        Assert.Contains("sql-qa", textos);
        // A new project that was never named shows its default title.
        Assert.Contains("Sin título 1", textos);
    }
}

/*
 * Tests the data comparison screen created from the application's provider. The first test runs it
 * against an unreachable server and checks that the failure leaves an error message, no tables and
 * the screen idle and still active. The second builds the view model by hand with
 * ComparadorEnMemoria, a comparer over fixed rows, and a DialogosPrueba, then checks the per-table
 * counts, the row filters, search, CSV export and the include flags. The Filas helper turns each
 * visible row into one string for those checks.
 */
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Desktop;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;
using NorveDor.Core.Projects;
using NorveDor.DataCompare;
using NorveDor.DataCompare.Engine;
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// La pantalla de comparación de datos detrás de la licencia, creada como la crea la aplicación
/// (desde su proveedor de servicios, con la VM principal).
/// </summary>
public sealed class PantallaDatosTests
{
    /// <summary>
    /// Both ends point at the same database on the unreachable server; the second test makes no
    /// connection because its comparer is replaced.
    /// </summary>
    private static ComparisonProject Proyecto() => new()
    {
        Nombre = "Ventas",
        Tipo = ProjectKind.Datos,
        Origen = SchemaSource.FromDatabase(Dacpacs.ServidorInalcanzable, "Ventas"),
        Destino = SchemaSource.FromDatabase(Dacpacs.ServidorInalcanzable, "Ventas"),
    };

    [Fact]
    public async Task Comparar_contra_un_servidor_inalcanzable_termina_en_el_mensaje_de_error()
    {
        using var servicios = ServiciosApp.Construir(new PlataformaEscritorio());
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        var datos = ActivatorUtilities.CreateInstance<DataCompareViewModel>(servicios, principal);
        datos.Configurar(Proyecto(), "origen", "destino");
        principal.AbrirDocumento(datos);

        await datos.CompararAsync();

        // The fragment belongs to the SqlClient message for a failed connection attempt.
        Assert.Contains("error occurred while establishing a connection", datos.MensajeError);
        Assert.False(datos.HayResultado);
        Assert.Empty(datos.Tablas);
        // The busy flag is cleared even though the comparison failed.
        Assert.False(datos.EstaOcupado);
        Assert.Same(datos, principal.DocumentoActivo);
    }

    [Fact]
    public async Task Las_filas_del_motor_se_muestran_por_filtro_y_con_las_categorias_marcadas()
    {
        using var servicios = ServiciosApp.Construir(new PlataformaEscritorio());
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        // A non-null PosicionLlavePrimaria marks the column as part of the key; here Id is key
        // position 1.
        SqlColumn Col(string nombre, string tipo, int? pk = null) => new() { Nombre = nombre, TipoDato = tipo, PosicionLlavePrimaria = pk };
        var tabla = new SqlTableInfo { Esquema = "dbo", Nombre = "Clientes", Columnas = [Col("Id", "int", 1), Col("Nombre", "nvarchar")] };
        var proyecto = Proyecto();
        // Matching the table against itself gives the project one compared table, which
        // ComparadorEnMemoria receives as tablas[0].
        proyecto.TablasDatos = [TableMatcher.Build(tabla, tabla)];
        var dialogos = new DialogosPrueba();
        // Built directly rather than through the provider so the in-memory comparer and the test
        // dialogs stand in for the registered ones, while the other services still come from the
        // provider.
        var datos = new DataCompareViewModel(principal, servicios.GetRequiredService<ITableMatcher>(), new ComparadorEnMemoria(),
            servicios.GetRequiredService<IDataScriptGenerator>(), servicios.GetRequiredService<IMetadataReader>(),
            servicios.GetRequiredService<IReportGenerator>(), dialogos);
        datos.Configurar(proyecto, "origen", "destino");

        await datos.CompararAsync();

        Assert.Null(datos.MensajeError);
        var clientes = Assert.Single(datos.Tablas);
        Assert.Same(clientes, datos.TablaSeleccionada);
        // Source keys 1, 2, 3 against target keys 1, 2, 4: key 1 is equal, key 2 differs (Luis
        // against Luisa), 3 is only in the source and 4 only in the target, one of each.
        Assert.Equal((1L, 1L, 1L, 1L), (clientes.Iguales, clientes.SoloEnOrigen, clientes.Diferentes, clientes.SoloEnDestino));
        Assert.Equal(["Id", "Nombre"], datos.Columnas);

        // Todos, en el orden de la llave: la igual (se conservan por defecto), el cambio en dos filas
        // (origen y destino), la nueva y la sobrante; la casilla va una vez por diferencia.
        Assert.Equal([" = 1 Ana", "A ≠ 2 ≠ Luis", "B ≠ 2 ≠ Luisa", "A → 3 O'Neil", "B ← 4 Eva;Ruiz"], Filas(datos));
        Assert.Equal([false, true, false, true, true], datos.Filas.Select(f => f.SePuedeIncluir));
        datos.CambiarFiltroFilasCommand.Execute("Diferentes");
        Assert.Equal(["A ≠ 2 ≠ Luis", "B ≠ 2 ≠ Luisa"], Filas(datos));
        datos.CambiarFiltroFilasCommand.Execute("SoloEnOrigen");
        Assert.Equal(["A → 3 O'Neil"], Filas(datos));
        datos.CambiarFiltroFilasCommand.Execute("SoloEnDestino");
        Assert.Equal(["B ← 4 Eva;Ruiz"], Filas(datos));
        // El CSV entrecomilla el valor con el separador para que no se corran las columnas.
        string csv = Path.Combine(Dacpacs.Temporal(), "clientes.csv");
        dialogos.Archivos.Enqueue(csv);
        await datos.ExportarCsvCommand.ExecuteAsync(null);
        // Export follows the active filter: with SoloEnDestino selected only the row for key 4 is
        // written after the header.
        Assert.Equal(["Lado;Estado;Id;Nombre", "B;SoloEnDestino;4;\"Eva;Ruiz\""], File.ReadAllLines(csv));
        datos.CambiarFiltroFilasCommand.Execute("Todos");
        // The filter is reset first so the search runs over all rows; the lowercase term still
        // matches Luisa, and the Luis row is left out because it does not contain it.
        datos.Busqueda = "luisa";
        Assert.Equal(["B ≠ 2 ≠ Luisa"], Filas(datos));

        // Los INSERT y UPDATE entran de entrada; los DELETE solo si se piden.
        Assert.Equal((true, true, false), (clientes.IncluirSoloEnOrigen, clientes.IncluirDiferentes, clientes.IncluirSoloEnDestino));
        // Marking all also turns on the deletes that were off by default.
        datos.MarcarTodoCommand.Execute(null);
        Assert.True(clientes.IncluirSoloEnDestino);
        datos.DesmarcarTodoCommand.Execute(null);
        Assert.Equal((false, false, false), (clientes.IncluirSoloEnOrigen, clientes.IncluirDiferentes, clientes.IncluirSoloEnDestino));
        // Clearing the table flags leaves no row individually included either.
        Assert.DoesNotContain(datos.Filas, f => f.Incluido);
    }

    /// <summary>
    /// Texto(0) and Texto(1) are the Id and Nombre cells; equal rows have an empty Lado, which
    /// gives the leading space in " = 1 Ana".
    /// </summary>
    private static string[] Filas(DataCompareViewModel datos) =>
        datos.Filas.Select(f => $"{f.Lado} {f.Simbolo} {f.Texto(0)} {f.Texto(1)}").ToArray();

    /// <summary>El motor de comparación sobre filas en memoria, en lugar de las que leería de SQL Server.</summary>
    private sealed class ComparadorEnMemoria : IDataComparer
    {
        /// <summary>
        /// Ignores the connection strings and database names and always compares the first
        /// configured table over rows held in memory.
        /// </summary>
        public async Task<DataCompareResult> CompareAsync(string cadenaOrigen, string baseOrigen, string cadenaDestino,
            string baseDestino, IReadOnlyList<TableCompareConfig> tablas, DataCompareOptions opciones,
            IProgress<OperationProgress>? progreso = null, CancellationToken ct = default)
        {
            // Key column Id and compared column Nombre; each row gives its key values and then its
            // compared values, listed in ascending key order.
            var origen = new InMemoryRowSource(["Id"], ["Nombre"], [new([1], ["Ana"]), new([2], ["Luis"]), new([3], ["O'Neil"])]);
            var destino = new InMemoryRowSource(["Id"], ["Nombre"], [new([1], ["Ana"]), new([2], ["Luisa"]), new([4], ["Eva;Ruiz"])]);
            return new DataCompareResult { Tablas = [await MergeJoinComparer.AggregateAsync(tablas[0], origen, destino, opciones, ct)] };
        }
    }
}

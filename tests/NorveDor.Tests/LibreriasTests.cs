/*
 * Calls the library pieces directly, joined as the programs join them. These are schema comparison
 * between .dacpac files built in the test, in-memory row comparison with script and report
 * generation, read-query building, and connection and project storage. ReglasTests then pins down
 * the helpers: batch splitting, quoting and literals, dependency order and risk analysis. Most
 * assertions compare exact SQL text, so any change to spacing, line breaks, quoting or statement
 * order in the generators shows up here.
 */
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Models;
using NorveDor.Core.Projects;
using NorveDor.Core.Security;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;
using NorveDor.Data.Projects;
using NorveDor.Data.Security;
using NorveDor.DataCompare;
using NorveDor.DataCompare.Engine;
using NorveDor.DataCompare.Sql;
using NorveDor.Reports;
using NorveDor.Schema;
using Xunit;

namespace NorveDor.Tests;

/// <summary>Los trabajos de las librerías, unidos como los unen los programas.</summary>
public class LibreriasTests
{
    /// <summary>
    /// The source has Pedidos, which exists only there, and the target has Obsoleta, which exists
    /// only there. Clientes is in both but differs in the Nombre length, 100 against 50.
    /// </summary>
    internal static (string Origen, string Destino) DosDacpacs() => (
        Dacpacs.Construir("origen",
            "CREATE TABLE dbo.Clientes (Id INT NOT NULL PRIMARY KEY, Nombre NVARCHAR(100) NOT NULL);",
            "CREATE TABLE dbo.Pedidos (Id INT NOT NULL PRIMARY KEY, ClienteId INT NOT NULL);"),
        Dacpacs.Construir("destino",
            "CREATE TABLE dbo.Clientes (Id INT NOT NULL PRIMARY KEY, Nombre NVARCHAR(50) NOT NULL);",
            "CREATE TABLE dbo.Obsoleta (Id INT NOT NULL PRIMARY KEY);"));

    [Fact]
    public async Task Esquema_DosDacpacs_EstadosRiesgoYReporte()
    {
        var (a, b) = DosDacpacs();
        var comparador = new DacFxSchemaComparer();
        var resultado = await comparador.CompareAsync(SchemaSource.FromDacpac(a), SchemaSource.FromDacpac(b),
            SchemaComparisonOptions.Balanced());

        // ToDictionary throws on a repeated name, so this also requires each object to appear only
        // once in Diferencias.
        var porNombre = resultado.Diferencias.ToDictionary(d => d.NombreCompleto);
        Assert.Equal(DifferenceState.SoloEnOrigen, porNombre["dbo.Pedidos"].Estado);
        Assert.Equal(DifferenceState.SoloEnDestino, porNombre["dbo.Obsoleta"].Estado);
        // An object found only in the target would be dropped by a sync, so it is expected to be
        // rated Destructivo.
        Assert.Equal(RiskLevel.Destructivo, porNombre["dbo.Obsoleta"].Riesgo);
        Assert.Equal(DifferenceState.Diferente, porNombre["dbo.Clientes"].Estado);
        Assert.False(resultado.Resumen.SonIguales);

        var html = new HtmlReportGenerator().BuildSchemaReport(resultado);
        Assert.Contains("Obsoleta", html);
        Assert.Contains("origen.dacpac", html);

        // El script de sincronización solo se genera contra una base viva.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => comparador.GenerateScriptAsync(
            SchemaSource.FromDacpac(a), SchemaSource.FromDacpac(b), SchemaComparisonOptions.Balanced()));
        Assert.Contains("destino es una base de datos", error.Message);
    }

    [Fact]
    public async Task Datos_EnMemoria_CuentaFilasYGeneraScriptYReporte()
    {
        // pk gives the column's position in the primary key; null keeps the column out of the key.
        SqlColumn Col(string nombre, string tipo, int? pk = null) => new() { Nombre = nombre, TipoDato = tipo, PosicionLlavePrimaria = pk };
        var tabla = new SqlTableInfo { Esquema = "dbo", Nombre = "Clientes", Columnas = [Col("Id", "int", 1), Col("Nombre", "nvarchar")] };
        var config = TableMatcher.Build(tabla, tabla);
        var opciones = new DataCompareOptions { GenerarDelete = true };

        // Row traces: key 1 is equal on both sides. Key 2 has Luis against Luisa, so it differs.
        // Key 3 exists only in the source and key 4 only in the target, which gives (1,1,1,1).
        var origen = new InMemoryRowSource(["Id"], ["Nombre"], [new([1], ["Ana"]), new([2], ["Luis"]), new([3], ["O'Neil"])]);
        var destino = new InMemoryRowSource(["Id"], ["Nombre"], [new([1], ["Ana"]), new([2], ["Luisa"]), new([4], ["Eva"])]);
        var resultado = await MergeJoinComparer.AggregateAsync(config, origen, destino, opciones);

        Assert.Equal((1, 1, 1, 1), (resultado.FilasIguales, resultado.FilasDistintas, resultado.FilasSoloEnOrigen, resultado.FilasSoloEnDestino));

        var datos = new DataCompareResult { Tablas = [resultado], OrigenDescripcion = "A", DestinoDescripcion = "B" };
        // Only dbo.Clientes is scripted. Key 3 becomes an INSERT with the quote in O'Neil doubled.
        // Key 2 becomes an UPDATE to the source value. Key 4 becomes a DELETE because
        // GenerarDelete is on.
        var script = await new DataScriptGenerator().GenerateAsync(datos, opciones, ["dbo.Clientes"]);
        Assert.Contains("INSERT INTO [dbo].[Clientes] ([Id], [Nombre]) VALUES (3, N'O''Neil');", script);
        Assert.Contains("UPDATE [dbo].[Clientes] SET [Nombre] = N'Luis' WHERE [Id] = 2;", script);
        Assert.Contains("DELETE FROM [dbo].[Clientes] WHERE [Id] = 4;", script);
        Assert.Contains("dbo.Clientes", new HtmlReportGenerator().BuildDataReport(datos, script));

        // En la transacción, cada lote corre solo si ella sigue abierta: tras un error no se confirma el resto.
        Assert.Contains("DELETE FROM [dbo].[Clientes] WHERE [Id] = 4;\nGO\nIF @@TRANCOUNT = 0 SET NOEXEC ON;\nGO\n", script);
        // The script must end by committing and then switching NOEXEC back off.
        Assert.EndsWith("COMMIT TRANSACTION;\nGO\nSET NOEXEC OFF;\n", script);

        // Sin IDENTITY_INSERT la llave identity no se lista: la asigna el destino.
        resultado.Configuracion.TieneIdentity = true;
        var sinIdentityInsert = await new DataScriptGenerator().GenerateAsync(datos, new DataCompareOptions { UsarIdentityInsert = false });
        Assert.Contains("INSERT INTO [dbo].[Clientes] ([Nombre]) VALUES (N'O''Neil');", sinIdentityInsert);
    }

    [Fact]
    public void ConsultaDeLectura_OrdenaPorLlaveConIntercalacionBinaria()
    {
        // The table name contains a closing bracket, so quoting must double it into "[Códigos]]]".
        var plan = new TableReadPlan
        {
            Esquema = "ventas", Tabla = "Códigos]",
            Llave = [new SqlColumn { Nombre = "Codigo", TipoDato = "nvarchar" }],
            Comparadas = [new SqlColumn { Nombre = "Precio", TipoDato = "money" }],
            Filtro = "Activo = 1"
        };
        // The filter text goes in as written, without quoting. The key order carries
        // Latin1_General_BIN2.
        Assert.Equal("SELECT [Codigo], [Precio] FROM [ventas].[Códigos]]] WITH (NOLOCK) WHERE Activo = 1 ORDER BY [Codigo] COLLATE Latin1_General_BIN2",
            DataQueryBuilder.BuildSelect(plan));

        // Los bloques del modo rápido se acotan bajo la misma intercalación; el primero no tiene límite inferior.
        Assert.EndsWith("WHERE [Codigo] COLLATE Latin1_General_BIN2 >= @desde AND [Codigo] COLLATE Latin1_General_BIN2 < @hasta AND (Activo = 1)\nORDER BY [Codigo] COLLATE Latin1_General_BIN2;",
            DataQueryBuilder.BuildRangeSelect(plan, true));
        // With tieneLimiteInferior false, only the @hasta bound remains.
        Assert.EndsWith("WHERE [Codigo] COLLATE Latin1_General_BIN2 < @hasta AND (Activo = 1);",
            DataQueryBuilder.BuildBlockHash(plan, true, tieneLimiteInferior: false));
    }

    [Fact]
    public async Task ConexionesYProyectos_SeGuardanYSeLeen()
    {
        var rutas = new AppPaths();
        var repositorio = new JsonConnectionRepository(rutas, new DpapiPasswordProtector());
        var conexion = new SavedConnection { Nombre = "ERP", Servidor = "srv", Autenticacion = AuthenticationType.SqlServer, Usuario = "sa" };
        await repositorio.SaveAsync(conexion, "secreta");
        var leida = Assert.Single(await repositorio.GetAllAsync(), c => c.Id == conexion.Id);
        Assert.Equal("srv", leida.Servidor);
        // The password passed to SaveAsync must not appear in the connections file.
        Assert.DoesNotContain("secreta", await File.ReadAllTextAsync(rutas.ArchivoConexiones));

        var almacen = new JsonProjectStore(rutas);
        var proyecto = new ComparisonProject { Nombre = "Ventas", Tipo = ProjectKind.Datos, Origen = SchemaSource.FromDatabase("Server=srv1;", "Ventas") };
        var ruta = Path.Combine(Dacpacs.Temporal(), "ventas.ossproj");
        await almacen.SaveAsync(proyecto, ruta);
        var cargado = await almacen.LoadAsync(ruta);
        // Loading must bring back the kind and the database, and must set RutaArchivo to the path
        // the project was loaded from.
        Assert.Equal((ProjectKind.Datos, "Ventas", ruta), (cargado!.Tipo, cargado.Origen.BaseDatos, cargado.RutaArchivo));
        var reciente = Assert.Single(await almacen.GetRecentAsync(), p => p.Id == proyecto.Id);
        // The recent-projects entry shows srv1, the server taken from "Server=srv1;".
        Assert.Equal("srv1", reciente.OrigenServidor);
        await almacen.RemoveRecentAsync(proyecto.Id);
        // Removing the project from the recent list must leave the .ossproj file on disk.
        Assert.DoesNotContain(await almacen.GetRecentAsync(), p => p.Id == proyecto.Id);
        Assert.True(File.Exists(ruta));
    }
}

/// <summary>Las reglas en que descansan los trabajos.</summary>
public class ReglasTests
{
    [Fact]
    public void Lotes_SeparaPorGoConRepeticionesYLineas()
    {
        var lotes = SqlBatchSplitter.Split("SELECT 1\nGO\n\nPRINT 'GO'\n/* comentario\nGO\n*/\nSELECT 2\ngo 3\nSELECT 3");
        Assert.Equal(3, lotes.Count);
        Assert.Equal(("SELECT 1", 1, 1), (lotes[0].Texto, lotes[0].Repeticiones, lotes[0].LineaInicial));
        Assert.Equal((3, 4), (lotes[1].Repeticiones, lotes[1].LineaInicial));
        Assert.Contains("*/", lotes[1].Texto);
        Assert.Equal(("SELECT 3", 10), (lotes[2].Texto, lotes[2].LineaInicial));
    }

    [Fact]
    public void Literales_Y_Identificadores()
    {
        // A closing bracket is doubled inside the brackets. A string becomes an N'' literal with
        // its quotes doubled, and bytes become 0x plus uppercase hex. A decimal uses a dot, and a
        // DateTime is cast to datetime2 with seven fraction digits.
        Assert.Equal("[a]]b]", SqlIdentifier.Quote("a]b"));
        Assert.Equal("[dbo].[T]", SqlIdentifier.QuoteTwoPart("dbo", "T"));
        Assert.Equal("NULL", SqlIdentifier.ToLiteral(DBNull.Value));
        Assert.Equal("N'l''x'", SqlIdentifier.ToLiteral("l'x"));
        Assert.Equal("0x0AFF", SqlIdentifier.ToLiteral(new byte[] { 10, 255 }));
        Assert.Equal("1.5", SqlIdentifier.ToLiteral(1.5m));
        Assert.Equal("CAST('2024-02-03T04:05:06.1234567' AS datetime2)", SqlIdentifier.ToLiteral(new DateTime(2024, 2, 3, 4, 5, 6).AddTicks(1234567)));
        // In the LIKE pattern, _ is any one character, [0-9] is one digit, % is any run, and "."
        // is literal. So "cliAbxyz.db" fails on b, and "cliA7xyzXdb" fails on X.
        var patron = SqlIdentifier.LikeToRegex("cli_[0-9]%.db");
        Assert.Matches(patron, "cliA7xyz.db");
        Assert.DoesNotMatch(patron, "cliAbxyz.db");
        Assert.DoesNotMatch(patron, "cliA7xyzXdb");
    }

    [Fact]
    public void OrdenDeDependencias_ReferidasPrimeroYCiclosAlFinal()
    {
        // Each pair is (dependent, referenced). The chain Lineas→Pedidos→Clientes puts Clientes
        // first. A and B reference each other, so they follow at the end in their input order.
        var orden = DependencySorter.Sort(["dbo.Lineas", "dbo.Pedidos", "dbo.Clientes", "dbo.A", "dbo.B"],
            [("dbo.Lineas", "dbo.Pedidos"), ("dbo.Pedidos", "dbo.Clientes"), ("dbo.A", "dbo.B"), ("dbo.B", "dbo.A")]);
        Assert.Equal(["dbo.Clientes", "dbo.Pedidos", "dbo.Lineas", "dbo.A", "dbo.B"], orden);
    }

    [Fact]
    public void Riesgo_NivelesPorSentenciaSinContarComentarios()
    {
        var hallazgos = RiskAnalyzer.Analyze(
            "-- DROP TABLE dbo.Comentada\nDROP VIEW dbo.V;\nALTER TABLE dbo.T DROP COLUMN C;\nDELETE FROM dbo.T WHERE Id = 1;\nDELETE FROM dbo.T;");
        Assert.Equal([(RiskLevel.Advertencia, 2), (RiskLevel.Destructivo, 3), (RiskLevel.Destructivo, 5)],
            hallazgos.Select(h => (h.Nivel, h.NumeroLinea)));
        Assert.Equal(RiskLevel.Destructivo, RiskAnalyzer.MaxLevel(hallazgos));
        // A script with no findings has the level Ninguno.
        Assert.Equal(RiskLevel.Ninguno, RiskAnalyzer.MaxLevel(RiskAnalyzer.Analyze("SELECT 1")));
    }
}

/*
 * Exercises the snapshot library and multi-tenant comparison screens through the application's own
 * service provider, with a DialogosPrueba whose Archivos queue supplies the paths that file
 * pickers return. AbrirAsync builds a screen the way the main window does, activates it, opens it
 * and then runs the Tools menu command, so each test starts from a screen the menu has brought to
 * the front. ImportarAsync feeds one path to the import command and returns the single library
 * entry for it. The tests cover import and removal inside and outside the snapshots folder,
 * comparing two snapshots, and a multi-tenant run against an unreachable server.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Desktop;
using NorveDor.App.Services;
using NorveDor.App.ViewModels;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Utils;
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// Comparación multi-tenant (A7) y biblioteca de snapshots (A8) detrás de la licencia: las VM que abren
/// los menús de Herramientas, desde el proveedor de la aplicación, con los diálogos respondidos por la prueba.
/// </summary>
public sealed class MultiTenantSnapshotsTests
{
    /// <summary>
    /// Single-table script used as the common content of the dacpacs built here; the snapshot
    /// comparison adds one more table on top of it.
    /// </summary>
    private const string Tabla = "CREATE TABLE dbo.Clientes (Id int NOT NULL PRIMARY KEY);";

    /// <summary>Crea la pantalla como la crea <see cref="MainWindowViewModel.AbrirUnico{T}"/>, espera su
    /// activación y comprueba que el menú la trae al frente.</summary>
    private static async Task<T> AbrirAsync<T>(IServiceProvider servicios, Action<MainWindowViewModel> menu,
        Action<T>? antes = null) where T : DocumentViewModel
    {
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        // The main view model is passed explicitly and the remaining constructor arguments are
        // resolved from the provider.
        var vm = ActivatorUtilities.CreateInstance<T>(servicios, principal);
        // Runs before ActivarAsync, so values it sets, such as the saved connections, are already
        // in place when the screen activates.
        antes?.Invoke(vm);
        await vm.ActivarAsync();
        principal.AbrirDocumento(vm);
        // The screen is already open when the menu command runs, so Assert.Same fails if the
        // command leaves any other instance active.
        menu(principal);
        Assert.Same(vm, principal.DocumentoActivo);
        return vm;
    }

    private static Task<SnapshotsViewModel> AbrirSnapshotsAsync(IServiceProvider servicios) =>
        AbrirAsync<SnapshotsViewModel>(servicios, p => p.AbrirSnapshotsCommand.Execute(null));

    private static async Task<Snapshot> ImportarAsync(SnapshotsViewModel snapshots, DialogosPrueba dialogos, string ruta)
    {
        dialogos.Archivos.Enqueue(ruta);
        await snapshots.ImportarCommand.ExecuteAsync(null);
        // Assert.Single fails if the import added no entry, or more than one, for this path.
        return Assert.Single(snapshots.Snapshots, s => s.RutaArchivo == ruta);
    }

    [Fact]
    public async Task Snapshots_importa_un_dacpac_lo_lista_con_su_tamano_y_lo_quita_con_y_sin_su_archivo()
    {
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var snapshots = await AbrirSnapshotsAsync(servicios);
        // A fresh Guid suffix keeps the file name unused in the snapshots folder, since File.Copy
        // without overwrite throws when the target file already exists.
        var fuera = Dacpacs.Construir("Ventas_" + Guid.NewGuid().ToString("N"), Tabla);
        var dentro = Path.Combine(servicios.GetRequiredService<AppPaths>().CarpetaSnapshots, Path.GetFileName(fuera));
        File.Copy(fuera, dentro);

        var importado = await ImportarAsync(snapshots, dialogos, fuera);
        Assert.Equal($"Snapshot agregado: {Path.GetFileNameWithoutExtension(fuera)}", snapshots.MensajeExito);
        // The entry's size is the byte length of the file on disk, and a table-only dacpac this
        // small is shown in kilobytes.
        Assert.Equal(new FileInfo(fuera).Length, importado.TamanoBytes);
        Assert.EndsWith(" KB", importado.TamanoLegible);

        // Fuera de la carpeta de snapshots de la aplicación el archivo se queda en el disco.
        snapshots.Seleccionado = importado;
        await snapshots.EliminarCommand.ExecuteAsync(null);
        Assert.DoesNotContain(snapshots.Snapshots, s => s.RutaArchivo == fuera);
        Assert.True(File.Exists(fuera));

        // Dentro de ella, se borra con la entrada.
        snapshots.Seleccionado = await ImportarAsync(snapshots, dialogos, dentro);
        await snapshots.EliminarCommand.ExecuteAsync(null);
        Assert.DoesNotContain(snapshots.Snapshots, s => s.RutaArchivo == dentro);
        Assert.False(File.Exists(dentro));
    }

    [Fact]
    public async Task Comparar_dos_snapshots_abre_la_comparacion_de_esquemas_de_ambos()
    {
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var snapshots = await AbrirSnapshotsAsync(servicios);
        snapshots.Seleccionado = await ImportarAsync(snapshots, dialogos, Dacpacs.Construir("Antes", Tabla));
        // Seleccionado is compared as the source and SegundoSeleccionado as the target, as the
        // descriptions asserted below show.
        snapshots.SegundoSeleccionado = await ImportarAsync(snapshots, dialogos,
            Dacpacs.Construir("Despues", Tabla, "CREATE TABLE dbo.Facturas (Id int NOT NULL PRIMARY KEY);"));

        await snapshots.CompararSnapshotsCommand.ExecuteAsync(null);

        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        var esquema = Assert.IsType<SchemaCompareViewModel>(principal.DocumentoActivo);
        Assert.Equal("Antes", esquema.DescripcionOrigen);
        Assert.Equal("Despues", esquema.DescripcionDestino);
        Assert.Null(esquema.MensajeError);
        // Clientes is identical on both sides and yields no row, so Facturas, present only in
        // Despues, is the one non-group row.
        var facturas = Assert.Single(esquema.Renglones, r => !r.EsGrupo);
        Assert.Equal("dbo.Facturas", facturas.Diferencia!.NombreCompleto);
        Assert.Equal(DifferenceState.SoloEnDestino, facturas.Estado);
    }

    /// <summary>DacFx reintenta la conexión unos minutos antes de rendirse: esta prueba es lenta.</summary>
    [Fact]
    public async Task MultiTenant_con_maestra_dacpac_muestra_en_la_matriz_las_bases_inalcanzables_como_error()
    {
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        // The unreachable server string is parsed so the saved connection reuses its data source
        // and connect timeout.
        var servidor = new SqlConnectionStringBuilder(Dacpacs.ServidorInalcanzable);
        var inalcanzable = new SavedConnection
        {
            Nombre = "Inalcanzable", Servidor = servidor.DataSource, TiempoEsperaConexion = servidor.ConnectTimeout, Cifrar = false,
        };
        var multi = await AbrirAsync<MultiTenantViewModel>(servicios, p => p.AbrirComparacionMultiTenantCommand.Execute(null),
            vm => vm.ConexionMaestra = vm.ConexionDestinos = inalcanzable);

        // The master comes from a dacpac, so only the target databases need the server.
        dialogos.Archivos.Enqueue(Dacpacs.Construir("Maestra", Tabla));
        await multi.ElegirDacpacCommand.ExecuteAsync(null);
        foreach (var nombre in new[] { "Cliente_A", "Cliente_B", "Pruebas" })
            multi.Destinos.Add(new TenantSelectionViewModel(nombre));
        // LIKE-style pattern: [_] is a literal underscore and % any tail, so it selects Cliente_A
        // and Cliente_B but not Pruebas, matching regardless of case as the assertion below
        // expects.
        multi.PatronNombre = "cliente[_]%";
        multi.AplicarPatronCommand.Execute(null);
        // With stopping turned off both selected databases are attempted, which is what makes
        // BasesConError reach 2.
        multi.DetenerAlPrimerError = false;

        await multi.CompararCommand.ExecuteAsync(null);

        Assert.True(multi.MaestraEsDacpac);
        Assert.True(multi.HayResultado);
        Assert.Equal(2, multi.BasesConError);
        // Order() makes the check independent of the order in which results come back.
        Assert.Equal(["Cliente_A", "Cliente_B"], multi.Resultados.Select(r => r.BaseDatos).Order());
        Assert.All(multi.Resultados, r =>
        {
            Assert.Equal(TenantState.Error, r.Estado);
            Assert.Contains(SinServidor.Mensaje.Value, r.Error);
        });
    }
}

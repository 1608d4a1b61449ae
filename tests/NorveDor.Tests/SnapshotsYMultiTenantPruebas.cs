/*
 * Tests DacpacSnapshotService and MultiTenantComparer directly, outside the application screens.
 * The first test reads a built dacpac, saves it to the library and removes it while asking for the
 * file to be deleted, which leaves a file outside the library folder in place. The second resolves
 * the target list and compares it against an unreachable server.
 */
using NorveDor.Core.Comparison;
using NorveDor.Core.Utils;
using NorveDor.Data.Metadata;
using NorveDor.Schema;
using Xunit;

namespace NorveDor.Tests;

/// <summary>La biblioteca de snapshots y el comparador multi-tenant de NorveDor.Schema.</summary>
public class SnapshotsYMultiTenantPruebas
{
    [Fact]
    public async Task La_biblioteca_registra_un_dacpac_leido_y_al_quitarlo_no_borra_un_archivo_ajeno()
    {
        var ruta = Dacpacs.Construir("Ventas", "CREATE TABLE dbo.Clientes (Id int NOT NULL PRIMARY KEY);");
        var servicio = new DacpacSnapshotService(new AppPaths());

        var leido = await servicio.ReadMetadataAsync(ruta);
        Assert.NotNull(leido);
        Assert.Equal(("Ventas", "1.0.0"), (leido.BaseDatos, leido.Version));

        await servicio.SaveToLibraryAsync(leido);
        var entrada = Assert.Single(await servicio.GetLibraryAsync(), s => s.Id == leido.Id);
        Assert.Equal((ruta, new FileInfo(ruta).Length), (entrada.RutaArchivo, entrada.TamanoBytes));

        await servicio.RemoveFromLibraryAsync(leido.Id, borrarArchivo: true);
        Assert.DoesNotContain(await servicio.GetLibraryAsync(), s => s.Id == leido.Id);
        // The dacpac lives outside the library folder, so borrarArchivo does not remove it.
        Assert.True(File.Exists(ruta));
    }

    /// <summary>DacFx reintenta la conexión unos minutos antes de rendirse: esta prueba es lenta.</summary>
    [Fact]
    public async Task El_multitenant_resuelve_la_lista_e_informa_la_base_inalcanzable_como_error()
    {
        var maestra = Dacpacs.Construir("Maestra", "CREATE TABLE dbo.Clientes (Id int NOT NULL PRIMARY KEY);");
        var configuracion = new MultiTenantConfig
        {
            Maestra = SchemaSource.FromDacpac(maestra),
            CadenaConexionDestinos = Dacpacs.ServidorInalcanzable,
            BasesDestino = ["Cliente1", " Cliente2 ", "cliente1", "Demo"],
            BasesExcluidas = ["demo"],
            GradoParalelismo = 1,
            DetenerAlPrimerError = true
        };
        var comparador = new MultiTenantComparer(new DacFxSchemaComparer(), new SqlMetadataReader());

        // Names are trimmed, "cliente1" is dropped as a case-insensitive repeat of Cliente1, and
        // "Demo" falls to the exclusion "demo", leaving two targets.
        Assert.Equal(["Cliente1", "Cliente2"], await comparador.ResolveTargetsAsync(configuracion));

        var resultado = await comparador.CompareAllAsync(configuracion);
        Assert.Equal(TenantState.Error, resultado.Bases[0].Estado);
        Assert.Contains(SinServidor.Mensaje.Value, resultado.Bases[0].Error);
        // One worker and stop-at-first-error: the first target fails and the second is cancelled
        // instead of attempted.
        Assert.Equal(TenantState.Cancelada, resultado.Bases[1].Estado);
        Assert.False(resultado.TodasAlDia);
    }
}

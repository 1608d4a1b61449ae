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
using Xunit;

namespace NorveDor.Tests;

/// <summary>
/// Comparación multi-tenant y biblioteca de snapshots detrás de la licencia: las VM que abren los
/// menús de Herramientas, desde el proveedor de la aplicación, con los diálogos respondidos por la prueba.
/// </summary>
public sealed class MultiTenantSnapshotsTests
{
    [Fact]
    public async Task MultiTenant_con_maestra_dacpac_muestra_en_la_matriz_las_bases_inalcanzables_como_error()
    {
        var dialogos = new DialogosPrueba();
        using var servicios = ServiciosApp.Construir(new EscritorioConDialogos(dialogos));
        var principal = servicios.GetRequiredService<MainWindowViewModel>();
        principal.AbrirComparacionMultiTenantCommand.Execute(null);
        var multi = Assert.IsType<MultiTenantViewModel>(principal.DocumentoActivo);

        dialogos.Archivos.Enqueue(Dacpacs.Construir("Maestra", "CREATE TABLE dbo.Clientes (Id int NOT NULL PRIMARY KEY);"));
        await multi.ElegirDacpacCommand.ExecuteAsync(null);
        var servidor = new SqlConnectionStringBuilder(Dacpacs.ServidorInalcanzable);
        multi.ConexionDestinos = new SavedConnection
        {
            Nombre = "Inalcanzable", Servidor = servidor.DataSource, TiempoEsperaConexion = servidor.ConnectTimeout, Cifrar = false,
        };
        foreach (var nombre in new[] { "Cliente_A", "Cliente_B", "Pruebas" })
            multi.Destinos.Add(new TenantSelectionViewModel(nombre));
        multi.PatronNombre = "cliente[_]%";
        multi.AplicarPatronCommand.Execute(null);
        multi.DetenerAlPrimerError = false;

        await multi.CompararCommand.ExecuteAsync(null);

        Assert.True(multi.MaestraEsDacpac);
        Assert.True(multi.HayResultado);
        Assert.Equal(2, multi.BasesConError);
        Assert.Equal(["Cliente_A", "Cliente_B"], multi.Resultados.Select(r => r.BaseDatos).Order());
        Assert.All(multi.Resultados, r =>
        {
            Assert.Equal(TenantState.Error, r.Estado);
            Assert.Contains("error", r.Error, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>El módulo de escritorio de la aplicación con los diálogos de la prueba en lugar de ventanas.</summary>
    private sealed class EscritorioConDialogos(IDialogService dialogos) : IPlatformModule
    {
        private readonly PlataformaEscritorio _escritorio = new();

        public PlatformCapabilities Capacidades => _escritorio.Capacidades;

        public void Registrar(IServiceCollection servicios)
        {
            _escritorio.Registrar(servicios);
            servicios.AddSingleton(dialogos);
        }
    }

    /// <summary>Responde los selectores de archivo con las rutas en cola y acepta las confirmaciones.</summary>
    private sealed class DialogosPrueba : IDialogService
    {
        public Queue<string> Archivos { get; } = new();

        public Task ShowMessageAsync(string titulo, string mensaje) => Task.CompletedTask;
        public Task ShowErrorAsync(string titulo, string mensaje) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string titulo, string mensaje, string textoAceptar) => Task.FromResult(true);
        public Task<string?> OpenFileAsync(string titulo, params FilePickerFileType[] filtros) =>
            Task.FromResult<string?>(Archivos.Dequeue());
        public Task<string?> SaveFileAsync(string titulo, string nombreSugerido, params FilePickerFileType[] filtros) =>
            Task.FromResult<string?>(Archivos.Dequeue());
        public Task<bool> CopyTextAsync(string texto) => Task.FromResult(true);
        public Task<T> ShowDialogAsync<T>(Control contenido) => throw new NotSupportedException();
    }
}

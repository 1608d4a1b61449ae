using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Desktop;
using NorveDor.App.Services;

namespace NorveDor.Tests;

/// <summary>El módulo de escritorio de la aplicación con los diálogos de la prueba en lugar de ventanas.</summary>
internal sealed class EscritorioConDialogos(IDialogService dialogos) : IPlatformModule
{
    /// <summary>
    /// The real desktop module supplies capabilities and every registration except the dialogs.
    /// </summary>
    private readonly PlataformaEscritorio _escritorio = new();

    public PlatformCapabilities Capacidades => _escritorio.Capacidades;

    public void Registrar(IServiceCollection servicios)
    {
        // Order matters: with Microsoft DI the last registration wins. Registering the test
        // dialogs after the desktop ones makes them the resolved IDialogService.
        _escritorio.Registrar(servicios);
        // The service type is inferred from the parameter's static type, IDialogService, not from
        // DialogosPrueba.
        servicios.AddSingleton(dialogos);
    }
}

/// <summary>Responde los selectores de archivo con las rutas en cola y acepta las confirmaciones.</summary>
internal sealed class DialogosPrueba : IDialogService
{
    /// <summary>
    /// First in, first out, one path per open or save call. An empty queue throws
    /// InvalidOperationException. A picker never returns null, so cancelling is never simulated.
    /// </summary>
    public Queue<string> Archivos { get; } = new();

    public Task ShowMessageAsync(string titulo, string mensaje) => Task.CompletedTask;
    public Task ShowErrorAsync(string titulo, string mensaje) => Task.CompletedTask;
    /// <summary>
    /// Every confirmation is accepted, so deletions and similar prompts always go ahead.
    /// </summary>
    public Task<bool> ConfirmAsync(string titulo, string mensaje, string textoAceptar) => Task.FromResult(true);
    public Task<string?> OpenFileAsync(string titulo, params FilePickerFileType[] filtros) =>
        Task.FromResult<string?>(Archivos.Dequeue());
    public Task<string?> SaveFileAsync(string titulo, string nombreSugerido, params FilePickerFileType[] filtros) =>
        Task.FromResult<string?>(Archivos.Dequeue());
    public Task<bool> CopyTextAsync(string texto) => Task.FromResult(true);
    /// <summary>
    /// Custom dialogs are not answered. A test that reaches one fails.
    /// </summary>
    public Task<T> ShowDialogAsync<T>(Control contenido) => throw new NotSupportedException();
}

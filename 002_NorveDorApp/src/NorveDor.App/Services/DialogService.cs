using Avalonia.Controls;
using Avalonia.Platform.Storage;
using NorveDor.App.Views;

namespace NorveDor.App.Services;

/// <summary>
/// Los diálogos que piden los view models: mensajes, confirmaciones, selectores de archivo y
/// portapapeles. La VM pregunta; este servicio abre lo que toque en el <see cref="IDialogHost"/>.
/// </summary>
public interface IDialogService
{
    /// <summary>Muestra un mensaje con un botón Aceptar.</summary>
    Task ShowMessageAsync(string titulo, string mensaje);

    /// <summary>Muestra un error con un botón Aceptar.</summary>
    Task ShowErrorAsync(string titulo, string mensaje);

    /// <summary>Pregunta; devuelve true si se pulsó <paramref name="textoAceptar"/>.</summary>
    Task<bool> ConfirmAsync(string titulo, string mensaje, string textoAceptar);

    /// <summary>Pide un archivo existente; null si se cancela.</summary>
    Task<string?> OpenFileAsync(string titulo, params FilePickerFileType[] filtros);

    /// <summary>Pide dónde guardar un archivo; null si se cancela.</summary>
    Task<string?> SaveFileAsync(string titulo, string nombreSugerido, params FilePickerFileType[] filtros);

    /// <summary>Copia texto al portapapeles; false si no hay portapapeles.</summary>
    Task<bool> CopyTextAsync(string texto);

    /// <summary>Muestra un control <see cref="IDialogContent"/> y devuelve su resultado.</summary>
    Task<T> ShowDialogAsync<T>(Control contenido);
}

/// <inheritdoc cref="IDialogService"/>
public sealed class DialogService(IDialogHost host) : IDialogService
{
    private const string Aceptar = "Aceptar";

    public Task ShowMessageAsync(string titulo, string mensaje) =>
        ShowDialogAsync<object>(new MessageDialog(titulo, mensaje, [Aceptar]));

    public Task ShowErrorAsync(string titulo, string mensaje) =>
        ShowDialogAsync<object>(new MessageDialog(titulo, mensaje, [Aceptar]));

    public async Task<bool> ConfirmAsync(string titulo, string mensaje, string textoAceptar) =>
        await ShowDialogAsync<string>(new MessageDialog(titulo, mensaje, [textoAceptar, "Cancelar"]))
            .ConfigureAwait(true) == textoAceptar;

    public async Task<string?> OpenFileAsync(string titulo, params FilePickerFileType[] filtros)
    {
        var archivos = await host.Raiz.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = false,
            FileTypeFilter = filtros,
        }).ConfigureAwait(true);
        return archivos.Count == 0 ? null : archivos[0].TryGetLocalPath();
    }

    public async Task<string?> SaveFileAsync(string titulo, string nombreSugerido, params FilePickerFileType[] filtros)
    {
        var archivo = await host.Raiz.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titulo,
            SuggestedFileName = nombreSugerido,
            DefaultExtension = Path.GetExtension(nombreSugerido).TrimStart('.'),
            FileTypeChoices = filtros,
            ShowOverwritePrompt = true,
        }).ConfigureAwait(true);
        return archivo?.TryGetLocalPath();
    }

    public async Task<bool> CopyTextAsync(string texto)
    {
        if (host.Raiz?.Clipboard is not { } portapapeles) return false;
        await portapapeles.SetTextAsync(texto).ConfigureAwait(true);
        return true;
    }

    public Task<T> ShowDialogAsync<T>(Control contenido) => host.MostrarAsync<T>(contenido);
}

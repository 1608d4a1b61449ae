using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorveDor.App.Services;

/// <summary>
/// Muestra diálogos superpuestos sobre el contenido usando la capa de superposición
/// de la ventana principal, sin abrir ventanas nuevas.
/// </summary>
public sealed class OverlayDialogHost : IDialogHost
{
    private readonly Func<TopLevel> _raiz;

    /// <summary>Crea el host con un proveedor de la ventana principal (se resuelve al momento de abrir).</summary>
    public OverlayDialogHost(Func<TopLevel> raiz)
    {
        _raiz = raiz;
    }

    /// <summary>
    /// Re-evaluates the provider on every access, so the main window can be set after this host is
    /// built.
    /// </summary>
    public TopLevel Raiz => _raiz();

    /// <summary>
    /// Superpone <paramref name="contenido"/>, escucha su evento
    /// <see cref="IDialogContent.Cerrado"/> y devuelve el resultado con el que se cerró.
    /// </summary>
    public Task<TResultado> MostrarAsync<TResultado>(Control contenido)
    {
        var raiz = Raiz;
        if (raiz is null || contenido is not IDialogContent informacion)
        {
            // No root, or content that is not IDialogContent, gives default at once and shows
            // nothing.
            return Task.FromResult<TResultado>(default);
        }

        var capa = OverlayLayer.GetOverlayLayer(raiz);
        if (capa is null)
        {
            return Task.FromResult<TResultado>(default);
        }

        // Untyped because Cerrado carries an object. The cast to TResultado happens in the
        // continuation.
        var espera = new TaskCompletionSource<object>();

        var recuadro = new Border
        {
            Background = raiz.FindResource("ThemeBackgroundBrush") as IBrush
                ?? new SolidColorBrush(Color.FromRgb(32, 32, 32)),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(16),
            Padding = new Thickness(4),
            MaxWidth = informacion.AnchoPreferido,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = contenido,
        };

        // NaN means no height cap, so the box sizes to its content.
        if (!double.IsNaN(informacion.AltoPreferido))
        {
            recuadro.MaxHeight = informacion.AltoPreferido;
        }

        var cortina = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = recuadro,
        };

        void AlCerrar(object sender, object resultado)
        {
            // Unsubscribes first so a repeated Cerrado does nothing. TrySetResult also ignores
            // later completions.
            informacion.Cerrado -= AlCerrar;
            capa.Children.Remove(cortina);
            espera.TrySetResult(resultado);
        }

        informacion.Cerrado += AlCerrar;
        capa.Children.Add(cortina);

        // Must be called on a thread with a synchronization context (the UI thread), or
        // FromCurrentSynchronizationContext throws. A result of another type becomes default.
        return espera.Task.ContinueWith(
            t => t.Result is TResultado tipado ? tipado : default,
            TaskScheduler.FromCurrentSynchronizationContext());
    }
}

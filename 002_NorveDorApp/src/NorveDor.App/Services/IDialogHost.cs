using Avalonia.Controls;

namespace NorveDor.App.Services;

/// <summary>
/// Dónde se muestran los diálogos: en una ventana propia (escritorio) o superpuestos sobre la
/// vista (plataformas de una sola vista).
/// </summary>
public interface IDialogHost
{
    /// <summary>La raíz visual que da acceso a archivos y portapapeles.</summary>
    TopLevel Raiz { get; }

    /// <summary>Muestra <paramref name="contenido"/> y devuelve el resultado con el que se cerró.</summary>
    Task<TResultado> MostrarAsync<TResultado>(Control contenido);
}

/// <summary>Un control que se muestra como diálogo y avisa al cerrarse con su resultado.</summary>
public interface IDialogContent
{
    /// <summary>Título de la ventana del diálogo.</summary>
    string TituloDialogo { get; }

    /// <summary>Ancho preferido.</summary>
    double AnchoPreferido { get; }

    /// <summary>Alto preferido; <see cref="double.NaN"/> para ajustarse al contenido.</summary>
    double AltoPreferido { get; }

    /// <summary>Se dispara al cerrarse, con el resultado.</summary>
    event EventHandler<object?>? Cerrado;
}

/*
 * Wraps a recent-project entry for display in a list, passing its identity, name, endpoints and
 * file path through and deriving type text, an icon and a missing-file warning from them.
 * Selection and favorite are the only state this class owns, exposed as generated observable
 * properties that raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorveDor.Core.Projects;

namespace NorveDor.App.ViewModels;

/// <summary>Wrapper observable (selección múltiple + favorito) sobre una entrada de proyecto reciente.</summary>
public sealed partial class ProjectRowViewModel : ObservableObject
{
    public ProjectRowViewModel(RecentProject entrada)
    {
        Entrada = entrada;
        // Sets the backing field directly, so building a row raises no change notification for the
        // initial favorite value.
        _favorito = entrada.Favorito;
    }

    public RecentProject Entrada { get; }

    public Guid Id => Entrada.Id;
    public string Nombre => Entrada.Nombre;
    public ProjectKind Tipo => Entrada.Tipo;
    /// <summary>
    /// Any kind other than Esquema or Datos falls to the multi-tenant text.
    /// </summary>
    public string TextoTipo => Tipo switch
    {
        ProjectKind.Esquema => "Tipo de proyecto: Comparación de esquemas",
        ProjectKind.Datos => "Tipo de proyecto: Comparación de datos",
        _ => "Tipo de proyecto: Multi-tenant",
    };

    public string Icono => Tipo switch
    {
        ProjectKind.Esquema => "⚖\uFE0F",
        ProjectKind.Datos => "📋",
        _ => "🏢",
    };

    public string OrigenDescripcion => Entrada.OrigenDescripcion;
    public string DestinoDescripcion => Entrada.DestinoDescripcion;

    public string OrigenServidor => Entrada.OrigenServidor;
    public string DestinoServidor => Entrada.DestinoServidor;
    /// <summary>
    /// A server value that is whitespace only counts as absent.
    /// </summary>
    public bool TieneServidorOrigen => !string.IsNullOrWhiteSpace(OrigenServidor);
    public bool TieneServidorDestino => !string.IsNullOrWhiteSpace(DestinoServidor);

    public string RutaArchivo => Entrada.RutaArchivo;

    public bool ArchivoExiste => Entrada.ArchivoExiste;

    /// <summary>
    /// With no recorded execution the text reads as never run; otherwise the date uses a 24-hour
    /// clock with seconds.
    /// </summary>
    public string TextoUltimaEjecucion => Entrada.FechaUltimaEjecucion is { } f
        ? $"Última ejecución: {f:dd/MM/yyyy HH:mm:ss}"
        : "Nunca se ha ejecutado";

    /// <summary>
    /// Null when the file exists.
    /// </summary>
    public string? Advertencia => ArchivoExiste ? null : "No se encuentra el archivo del proyecto";

    [ObservableProperty]
    private bool _seleccionado;

    [ObservableProperty]
    private bool _favorito;

    public override string ToString() => Nombre;
}

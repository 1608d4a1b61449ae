using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Base de los documentos mostrados como pestañas en el área central. Añade título,
/// descripción, color de pestaña e icono, y los ganchos de activación y cierre que
/// el shell aprovecha (confirmación de cambios sin guardar, refresco al activarse).
/// </summary>
public abstract partial class DocumentViewModel : ViewModelBase
{
    /// <summary>
    /// Assign through the generated Titulo property, not the field, or the tab is not notified.
    /// </summary>
    [ObservableProperty]
    private string _titulo = "Documento";

    /// <summary>
    /// Starts null until a derived document sets it.
    /// </summary>
    [ObservableProperty]
    private string _descripcion;

    [ObservableProperty]
    private string _colorPestana = "#607D8B";

    [ObservableProperty]
    private string _icono = "📁";

    /// <summary>Si el documento se puede cerrar con el botón de su pestaña.</summary>
    public virtual bool SePuedeCerrar => true;

    /// <summary>Se invoca al activar la pestaña; los documentos con datos frescos lo usan para refrescar.</summary>
    public virtual Task ActivarAsync() => Task.CompletedTask;

    /// <summary>Devuelve si puede cerrarse; un documento con cambios puede pedir confirmación aquí.</summary>
    public virtual Task<bool> PuedeCerrarAsync() => Task.FromResult(true);
}

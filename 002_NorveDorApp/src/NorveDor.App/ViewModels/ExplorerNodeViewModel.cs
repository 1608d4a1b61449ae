using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorveDor.Core.Models;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Nodo del explorador de objetos: una conexión, una base de datos, una carpeta (tablas,
/// vistas…) o un objeto concreto. Carga sus hijos la primera vez que se expande.
/// </summary>
public sealed partial class ExplorerNodeViewModel : ObservableObject
{
    /// <summary>
    /// Receives the node itself and appends to its Hijos. Null means a leaf: expanding it never
    /// loads anything.
    /// </summary>
    private readonly Func<ExplorerNodeViewModel, CancellationToken, Task>? _cargarHijos;
    /// <summary>
    /// Set once, before the load starts, so a later collapse and re-expand never loads again,
    /// whatever the first load's outcome.
    /// </summary>
    private bool _cargado;

    public ObservableCollection<ExplorerNodeViewModel> Hijos { get; } = new();

    [ObservableProperty]
    private bool _estaExpandido;

    [ObservableProperty]
    private bool _estaCargando;

    public ExplorerNodeViewModel(string texto, SqlObjectType tipo,
        Func<ExplorerNodeViewModel, CancellationToken, Task>? cargarHijos = null, bool tieneHijos = false)
    {
        Texto = texto;
        Tipo = tipo;
        _cargarHijos = cargarHijos;

        // Un nodo "expandible" lleva un marcador hasta que se carga: así aparece la flecha.
        if (tieneHijos)
            Hijos.Add(new ExplorerNodeViewModel("Cargando…", SqlObjectType.Carpeta));
    }

    public string Texto { get; }

    public SqlObjectType Tipo { get; }

    /// <summary>Esquema del objeto (si lo es).</summary>
    public string? Esquema { get; init; }

    public string? Nombre { get; init; }

    public string? BaseDatos { get; init; }

    /// <summary>Cadena de conexión que hay que usar para trabajar con este nodo.</summary>
    public string? CadenaConexion { get; init; }

    public string Icono => Tipo switch
    {
        SqlObjectType.Servidor => "🖧",
        SqlObjectType.BaseDatos => "🗄️",
        SqlObjectType.Carpeta => "📁",
        SqlObjectType.Tabla => "📋",
        SqlObjectType.Vista => "🔎",
        SqlObjectType.Procedimiento => "⚙️",
        SqlObjectType.FuncionTabla or SqlObjectType.FuncionEscalar => "🔢",
        SqlObjectType.Disparador => "⚡",
        SqlObjectType.Esquema => "🏷️",
        SqlObjectType.TipoDefinidoUsuario => "📐",
        SqlObjectType.Secuencia => "🔢",
        SqlObjectType.Sinonimo => "🔗",
        _ => "📁"
    };

    /// <summary>Tablas, vistas y módulos tienen definición (DDL) que se puede ver.</summary>
    public bool SePuedeVerScript => Tipo is SqlObjectType.Tabla
        or SqlObjectType.Vista or SqlObjectType.Procedimiento
        or SqlObjectType.FuncionTabla or SqlObjectType.FuncionEscalar
        or SqlObjectType.Disparador;

    private async Task CargarAsync()
    {
        EstaCargando = true;

        try
        {
            // Removes the "Cargando…" placeholder. Loaders only append to Hijos, so it must be
            // gone before they run.
            Hijos.Clear();
            // Resumes on the captured context, so the nodes added after the await go to the bound
            // collection from the same thread that created it.
            await _cargarHijos!(this, CancellationToken.None).ConfigureAwait(true);

            // Nada encontrado: que no se quede con el marcador de "cargando".
            if (Hijos.Count == 0)
                Hijos.Add(new ExplorerNodeViewModel("(vacío)", SqlObjectType.Carpeta));
        }
        catch (Exception ex)
        {
            // Drops whatever a loader managed to add before throwing, so only the error node
            // remains.
            Hijos.Clear();
            Hijos.Add(new ExplorerNodeViewModel("Error: " + ex.Message, SqlObjectType.Carpeta));
            Serilog.Log.Error(ex, "Error al expandir el nodo {Texto}", Texto);
        }
        finally
        {
            EstaCargando = false;
        }
    }

    partial void OnEstaExpandidoChanged(bool value)
    {
        // El primer despliegue dispara la carga de los hijos.
        if (value && !_cargado && _cargarHijos != null)
        {
            _cargado = true;
            // Not awaited. CargarAsync catches every exception itself, so the discarded task never
            // faults.
            _ = CargarAsync();
        }
    }

    public override string ToString() => Texto;
}

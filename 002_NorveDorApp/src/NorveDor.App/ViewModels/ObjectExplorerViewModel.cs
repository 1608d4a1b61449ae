/*
 * Builds a lazily loaded object explorer tree: server, then databases, then object folders, then
 * objects or schemas. ActivarAsync reads the saved connections once, and ConectarAsync tests the
 * chosen one and puts a single server node in Raices. Each level's loader creates child nodes that
 * carry CadenaConexion and BaseDatos down, and hands them the loader for the next level. Object
 * and schema nodes get no loader, so they are leaves. VerScriptAsync and
 * SeleccionarPrimerasFilasAsync read Esquema and Nombre from the selected node and write SQL into
 * Script.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Core.Utils;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Explorador de objetos: conexiones → bases → tablas, vistas, procedimientos…, siguiendo
/// el ejemplo de SQL Server Management Studio. Trabaja cargando cada nivel bajo demanda.
/// </summary>
public sealed partial class ObjectExplorerViewModel : DocumentViewModel
{
    private readonly IConnectionRepository _conexiones;
    private readonly IConnectionStringBuilder _constructor;
    private readonly IMetadataReader _metadatos;
    /// <summary>
    /// Used to open new query editors through NuevaConsultaCommand and to reach the resulting
    /// DocumentoActivo.
    /// </summary>
    private readonly MainWindowViewModel _principal;
    /// <summary>
    /// Set on the first ActivarAsync so saved connections are read only once; later refreshes go
    /// through the RecargarConexiones command.
    /// </summary>
    private bool _cargado;

    /// <summary>
    /// Holds at most one server node, because ConectarAsync clears it before adding the new server.
    /// </summary>
    public ObservableCollection<ExplorerNodeViewModel> Raices { get; } = new();

    /// <summary>Conexiones guardadas, disponibles para conectarse.</summary>
    public ObservableCollection<SavedConnection> Conexiones { get; } = new();

    [ObservableProperty]
    private SavedConnection? _conexionSeleccionada;

    [ObservableProperty]
    private ExplorerNodeViewModel? _nodoSeleccionado;

    [ObservableProperty]
    private string _script = string.Empty;

    /// <summary>
    /// Read only when CargarBasesAsync runs, and a node loads its children once, so changing it
    /// affects only servers connected afterwards.
    /// </summary>
    [ObservableProperty]
    private bool _incluirSistema;

    public ObjectExplorerViewModel(MainWindowViewModel principal, IConnectionRepository conexiones,
        IConnectionStringBuilder constructor, IMetadataReader metadatos)
    {
        _principal = principal;
        _conexiones = conexiones;
        _constructor = constructor;
        _metadatos = metadatos;

        Titulo = "Explorador";
        Descripcion = "Explorador de objetos";
        ColorPestana = "#546E7A";
        Icono = "🗂️";
    }

    public override async Task ActivarAsync()
    {
        if (_cargado)
            return;

        // Set before the await, so an activation that re-enters during the load returns early
        // instead of loading twice.
        _cargado = true;
        await RecargarConexionesAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RecargarConexionesAsync()
    {
        var guardadas = await _conexiones.GetAllAsync().ConfigureAwait(true);

        Conexiones.Clear();
        foreach (var con in guardadas)
            Conexiones.Add(con);

        // Keeps an existing selection; otherwise picks the first saved connection, or leaves null
        // when none are saved.
        ConexionSeleccionada ??= Conexiones.FirstOrDefault();
    }

    /// <summary>Se conecta a la conexión seleccionada y pone su servidor en el explorador.</summary>
    [RelayCommand]
    private async Task ConectarAsync()
    {
        if (ConexionSeleccionada == null)
        {
            MensajeError = "Elige una conexión guardada. Puedes crearla en la pestaña Conexiones.";
            return;
        }

        await EjecutarAsync("Conectando", async (_, ct) =>
        {
            // Built once here and copied down to every descendant node, so every level uses the
            // same connection settings.
            var cadena = _constructor.Build(ConexionSeleccionada, string.Empty);
            var prueba = await _metadatos.TestConnectionAsync(cadena, ct).ConfigureAwait(true);

            // A failed test returns before Raices is touched, so any tree already shown stays in
            // place.
            if (!prueba.Exito)
            {
                MensajeError = prueba.Mensaje;
                return;
            }

            var servidor = new ExplorerNodeViewModel(
                ConexionSeleccionada.Servidor, SqlObjectType.Servidor,
                CargarBasesAsync, tieneHijos: true)
            {
                CadenaConexion = cadena
            };

            Raices.Clear();
            Raices.Add(servidor);
            // Setting this fires the node's expansion handler, which starts CargarBasesAsync
            // without awaiting it, so the success message can appear before the databases are
            // listed.
            servidor.EstaExpandido = true; // despliega directamente las bases

            MensajeExito = "Conectado. " + prueba.VersionServidor;
        }).ConfigureAwait(true);
    }

    /// <summary>Nivel 2: las bases de datos del servidor.</summary>
    private async Task CargarBasesAsync(ExplorerNodeViewModel nodo, CancellationToken ct)
    {
        // By now the node has removed its placeholder child; an exception here becomes an "Error:"
        // child, and an empty result becomes "(vacío)".
        var bases = await _metadatos.GetDatabasesAsync(nodo.CadenaConexion!, IncluirSistema, ct)
            .ConfigureAwait(true);

        foreach (var baseDatos in bases)
        {
            nodo.Hijos.Add(new ExplorerNodeViewModel(baseDatos, SqlObjectType.BaseDatos,
                CargarCarpetasAsync, tieneHijos: true)
            {
                CadenaConexion = nodo.CadenaConexion,
                BaseDatos = baseDatos
            });
        }
    }

    /// <summary>Nivel 3: las carpetas de objetos de cada base de datos.</summary>
    private Task CargarCarpetasAsync(ExplorerNodeViewModel nodo, CancellationToken ct)
    {
        // No server call is made at this level, which is why the method returns a completed task.
        // The eight object folders are followed by a ninth folder for schemas.
        var carpetas = new[]
        {
            SqlObjectType.Tabla, SqlObjectType.Vista, SqlObjectType.Procedimiento,
            SqlObjectType.FuncionTabla, SqlObjectType.FuncionEscalar, SqlObjectType.Disparador,
            SqlObjectType.Secuencia, SqlObjectType.Sinonimo
        };

        foreach (var tipo in carpetas)
        {
            // Each iteration's lambda captures its own tipo, so every folder loads only objects of
            // its own type.
            nodo.Hijos.Add(new ExplorerNodeViewModel(tipo.DisplayNamePlural(), SqlObjectType.Carpeta,
                (n, c) => CargarObjetosAsync(n, tipo, c), tieneHijos: true)
            {
                CadenaConexion = nodo.CadenaConexion,
                BaseDatos = nodo.BaseDatos
            });
        }

        // Esquemas es una carpeta propia, igual que las de objetos.
        nodo.Hijos.Add(new ExplorerNodeViewModel("Esquemas", SqlObjectType.Carpeta,
            CargarEsquemasAsync, tieneHijos: true)
        {
            CadenaConexion = nodo.CadenaConexion,
            BaseDatos = nodo.BaseDatos
        });

        return Task.CompletedTask;
    }

    private async Task CargarObjetosAsync(ExplorerNodeViewModel nodo, SqlObjectType tipo, CancellationToken ct)
    {
        var objetos = await _metadatos.GetObjectsAsync(nodo.CadenaConexion!, nodo.BaseDatos!, tipo, ct)
            .ConfigureAwait(true);

        foreach (var objeto in objetos)
        {
            // No loader and no tieneHijos, so these are leaves. The display text is
            // NombreCompleto, while Esquema and Nombre are kept separately for scripting.
            nodo.Hijos.Add(new ExplorerNodeViewModel(objeto.NombreCompleto, objeto.Tipo)
            {
                CadenaConexion = nodo.CadenaConexion,
                BaseDatos = nodo.BaseDatos,
                Esquema = objeto.Esquema,
                Nombre = objeto.Nombre
            });
        }
    }

    private async Task CargarEsquemasAsync(ExplorerNodeViewModel nodo, CancellationToken ct)
    {
        var esquemas = await _metadatos.GetSchemasAsync(nodo.CadenaConexion!, nodo.BaseDatos!, ct)
            .ConfigureAwait(true);

        foreach (var esquema in esquemas)
        {
            // Only Esquema is set and Nombre stays null, so both script commands ignore schema
            // nodes.
            nodo.Hijos.Add(new ExplorerNodeViewModel(esquema, SqlObjectType.Esquema)
            {
                CadenaConexion = nodo.CadenaConexion,
                BaseDatos = nodo.BaseDatos,
                Esquema = esquema
            });
        }
    }

    [RelayCommand]
    private async Task VerScriptAsync()
    {
        var nodo = NodoSeleccionado;
        // Folders, databases and servers have no Esquema or Nombre, so they are rejected here
        // along with types that have no definition.
        if (nodo == null || !nodo.SePuedeVerScript || nodo.Esquema == null || nodo.Nombre == null)
            return;

        await EjecutarAsync("Leyendo la definición", async (_, ct) =>
        {
            // Because ?: binds looser than ??, the fallback text applies only to the module
            // branch, when GetModuleDefinitionAsync returns null.
            Script = nodo.Tipo == SqlObjectType.Tabla
                ? await _metadatos.GetTableScriptAsync(
                    nodo.CadenaConexion!, nodo.BaseDatos!, nodo.Esquema, nodo.Nombre, ct).ConfigureAwait(true)
                : await _metadatos.GetModuleDefinitionAsync(
                    nodo.CadenaConexion!, nodo.BaseDatos!, nodo.Esquema, nodo.Nombre, ct).ConfigureAwait(true)
                  ?? "-- El módulo está cifrado o no tiene definición accesible.";
        }).ConfigureAwait(true);
    }

    /// <summary>Abre una consulta nueva contra la base del nodo seleccionado.</summary>
    [RelayCommand]
    private void NuevaConsulta()
    {
        // Nothing happens unless the selected node carries a connection string.
        if (NodoSeleccionado?.CadenaConexion == null)
            return;

        _principal.NuevaConsultaCommand.Execute(null);
    }

    /// <summary>SELECT TOP (100) * de la tabla o vista seleccionada.</summary>
    [RelayCommand]
    private async Task SeleccionarPrimerasFilasAsync()
    {
        var nodo = NodoSeleccionado;
        // Only a table or view whose schema and name are both known passes this pattern.
        if (nodo is not { Esquema: not null, Nombre: not null, Tipo: SqlObjectType.Tabla or SqlObjectType.Vista })
            return;

        // Script is filled first, so the SELECT is shown in this tab even if no editor receives
        // it.
        Script = "SELECT TOP (100) *\nFROM "
                 + SqlIdentifier.QuoteTwoPart(nodo.Esquema, nodo.Nombre) + ";";

        // La consulta se abre también en un editor nuevo, lista para ejecutar.
        _principal.NuevaConsultaCommand.Execute(null);
        // Assumes the new editor has become DocumentoActivo after Execute; if it is not a
        // QueryEditorViewModel, the SQL stays only in Script.
        if (_principal.DocumentoActivo is QueryEditorViewModel consulta)
            consulta.Consulta = Script;

        await Task.CompletedTask.ConfigureAwait(true);
    }
}

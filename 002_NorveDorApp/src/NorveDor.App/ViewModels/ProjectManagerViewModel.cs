/*
 * Lists the saved comparison projects held by an IProjectStore and runs actions on them through
 * commands. The store's recent entries are read into a private master list on the first
 * activation. Each change to the filter text or the favourites switch rebuilds the visible rows
 * from that list and keeps the selection by Id. Commands that act on a row use the row they are
 * given, or the current selection if they get none. Commands that need the project file check that
 * it exists first, and opening or running a project is handed to the main window view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Projects;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Vista de todos los proyectos guardados: abrir, ejecutar directamente, duplicar, importar,
/// exportar, favorito o quitar de la lista.
/// </summary>
public sealed partial class ProjectManagerViewModel : DocumentViewModel
{
    private readonly MainWindowViewModel _principal;
    private readonly IProjectStore _proyectos;
    private readonly IDialogService _dialogos;
    /// <summary>
    /// Master copy of the store's recent entries. Proyectos is only a filtered view of this list,
    /// so filtering never reads the store again.
    /// </summary>
    private readonly List<RecentProject> _todos = new();
    /// <summary>
    /// Set before the first load, so later activations of the tab do not reload. Later refreshes
    /// come only from explicit RecargarAsync calls.
    /// </summary>
    private bool _cargado;

    public ObservableCollection<ProjectRowViewModel> Proyectos { get; } = new();

    [ObservableProperty]
    private string _filtro = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private ProjectRowViewModel? _proyectoSeleccionado;

    [ObservableProperty]
    private bool _soloFavoritos;

    public ProjectManagerViewModel(MainWindowViewModel principal, IProjectStore proyectos, IDialogService dialogos)
    {
        _principal = principal;
        _proyectos = proyectos;
        _dialogos = dialogos;
        Titulo = "Proyectos";
        Descripcion = "Proyectos de comparación guardados";
        ColorPestana = "#546E7A";
        Icono = "📁";
    }

    public override bool SePuedeCerrar => false;

    public bool HaySeleccion => ProyectoSeleccionado is not null;

    public override async Task ActivarAsync()
    {
        if (_cargado)
            return;
        _cargado = true;
        await RecargarAsync();
    }

    /// <summary>
    /// Both filter inputs rebuild the visible rows at once from _todos.
    /// </summary>
    partial void OnFiltroChanged(string value) => AplicarFiltro();
    partial void OnSoloFavoritosChanged(bool value) => AplicarFiltro();

    [RelayCommand]
    private async Task RecargarAsync()
        => await EjecutarAsync("Leyendo proyectos", async (_, ct) =>
        {
            var recientes = await _proyectos.GetRecentAsync(ct);
            _todos.Clear();
            _todos.AddRange(recientes);
            // Rebuilds the rows after replacing the master list, so the view never shows entries
            // that are no longer in the store.
            AplicarFiltro();
        });

    private void AplicarFiltro()
    {
        // The selected Id is saved before Clear because clearing drops the selected row object.
        // Afterwards the same project is selected again by Id, otherwise the first visible row, or
        // null if nothing matches.
        var seleccionado = ProyectoSeleccionado?.Id;
        Proyectos.Clear();

        // An empty or blank filter matches every project. For example, " acme " is trimmed to
        // "acme" and matches a name or Extremos containing "ACME", ignoring case.
        var texto = Filtro.Trim();
        foreach (var proyecto in _todos.Where(p =>
            (!SoloFavoritos || p.Favorito)
            && (string.IsNullOrEmpty(texto)
                || p.Nombre.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                || p.Extremos.Contains(texto, StringComparison.CurrentCultureIgnoreCase))))
        {
            Proyectos.Add(new ProjectRowViewModel(proyecto));
        }

        ProyectoSeleccionado = Proyectos.FirstOrDefault(p => p.Id == seleccionado) ?? Proyectos.FirstOrDefault();
    }

    [RelayCommand]
    private void NuevoProyecto() => _principal.NuevoProyectoCommand.Execute(null);

    [RelayCommand]
    private async Task EditarAsync(ProjectRowViewModel? fila)
    {
        // The command parameter, for example from a row's own button, takes precedence over the
        // list selection.
        var proyecto = fila ?? ProyectoSeleccionado;
        if (!await ComprobarArchivoAsync(proyecto))
            return;
        // RutaArchivo is non-null here because ComprobarArchivoAsync returns true only after
        // checking it.
        await _principal.AbrirProyectoDesdeRutaAsync(proyecto!.RutaArchivo!, ejecutar: false);
    }

    [RelayCommand]
    private async Task EjecutarProyectoAsync(ProjectRowViewModel? fila)
    {
        var proyecto = fila ?? ProyectoSeleccionado;
        if (!await ComprobarArchivoAsync(proyecto))
            return;
        await _principal.AbrirProyectoDesdeRutaAsync(proyecto!.RutaArchivo!, ejecutar: true);
    }

    [RelayCommand]
    private async Task DuplicarAsync(ProjectRowViewModel? fila)
    {
        var origen = fila ?? ProyectoSeleccionado;
        if (!await ComprobarArchivoAsync(origen))
            return;

        // The suggested name comes from the source file, so "demo.ossproj" becomes "demo -
        // copia.ossproj".
        var ruta = await _dialogos.SaveFileAsync(
            "Guardar la copia del proyecto",
            Path.GetFileNameWithoutExtension(origen!.RutaArchivo!) + " - copia.ossproj",
            FiltrosArchivo.Proyecto);
        // A cancelled dialog ends the command without changes.
        if (ruta is null)
            return;

        await EjecutarAsync("Duplicando el proyecto", async (_, ct) =>
        {
            // Loads the full project from disk and not from the row. It then resets the fields
            // that identify it: a new Id, creation now, no last run, not a favourite, and no
            // RutaArchivo until SaveAsync writes it to the new path.
            var proyecto = await _proyectos.LoadAsync(origen.RutaArchivo!, ct);
            var copia = proyecto.Clone();
            copia.Id = Guid.NewGuid();
            copia.Nombre = proyecto.Nombre + " - copia";
            copia.FechaCreacion = DateTimeOffset.Now;
            copia.FechaUltimaEjecucion = null;
            copia.Favorito = false;
            copia.RutaArchivo = null;

            await _proyectos.SaveAsync(copia, ruta, ct);
            MensajeExito = "Copia guardada en " + ruta;
        });
        await RecargarAsync();
    }

    [RelayCommand]
    private async Task ImportarAsync()
    {
        var ruta = await _dialogos.OpenFileAsync(
            "Importar un proyecto",
            FiltrosArchivo.Proyecto, FiltrosArchivo.Todos);
        if (ruta is null)
            return;

        await EjecutarAsync("Importando el proyecto", async (_, ct) =>
        {
            var proyecto = await _proyectos.LoadAsync(ruta, ct);
            // A matching Id means this project is already in the list.
            if (_todos.Any(p => p.Id == proyecto.Id))
            {
                // Ya estaba en la lista: se importa como un proyecto nuevo para no pisarlo.
                proyecto.Id = Guid.NewGuid();
                proyecto.Nombre += " (importado)";
                // Saves back to the picked file under the new Id and name, so the listed entry
                // with the old Id stays as it was.
                await _proyectos.SaveAsync(proyecto, ruta, ct);
            }
            else
            {
                // An unknown Id is only registered as a recent entry, and the file is left as it
                // is.
                await _proyectos.RegisterRecentAsync(proyecto, ct);
            }

            MensajeExito = "Proyecto importado: " + proyecto.Nombre;
        });
        await RecargarAsync();
    }

    [RelayCommand]
    private async Task ExportarAsync(ProjectRowViewModel? fila)
    {
        var origen = fila ?? ProyectoSeleccionado;
        if (!await ComprobarArchivoAsync(origen))
            return;

        var ruta = await _dialogos.SaveFileAsync("Exportar el proyecto", Path.GetFileName(origen!.RutaArchivo!), FiltrosArchivo.Proyecto);
        if (ruta is null)
            return;

        await EjecutarAsync("Exportando el proyecto", async (_, _) =>
        {
            // The copy runs on a pool thread, and overwrite is allowed because the save dialog
            // chose the target. There is no reload because the store does not change.
            await Task.Run(() => File.Copy(origen.RutaArchivo!, ruta, overwrite: true));
            MensajeExito = "Proyecto exportado a " + ruta;
        });
    }

    [RelayCommand]
    private async Task QuitarAsync(ProjectRowViewModel? fila)
    {
        var proyecto = fila ?? ProyectoSeleccionado;
        if (proyecto is null)
            return;

        if (!await _dialogos.ConfirmAsync(
                "Quitar de la lista",
                "¿Quitar '" + proyecto.Nombre + "' de la lista de proyectos?\n\nEl archivo .ossproj no se borra del disco.",
                "Quitar"))
            return;

        // Removes only the recent entry. The .ossproj file stays on disk, as the confirmation
        // says.
        await _proyectos.RemoveRecentAsync(proyecto.Id);
        await RecargarAsync();
    }

    [RelayCommand]
    private async Task AlternarFavoritoAsync(ProjectRowViewModel? fila)
    {
        var proyecto = fila ?? ProyectoSeleccionado;
        if (proyecto is null)
            return;

        // The new value is worked out from the row before the work starts, so it flips whatever
        // the row showed when the command ran.
        var nuevo = !proyecto.Favorito;
        await EjecutarAsync("Guardando el favorito", async (_, ct) =>
        {
            // With the file present, the flag is written into the project file. Without it, only
            // the store's recent entry can hold the flag.
            if (proyecto.ArchivoExiste)
            {
                // Si el archivo existe, el favorito se guarda en él.
                var archivo = await _proyectos.LoadAsync(proyecto.RutaArchivo!, ct);
                archivo.Favorito = nuevo;
                await _proyectos.SaveAsync(archivo, proyecto.RutaArchivo!, ct);
            }
            else
            {
                proyecto.Entrada.Favorito = nuevo;
                await _proyectos.UpdateRecentAsync(proyecto.Entrada, ct);
            }

            // Updates the row right away. The reload that follows rebuilds every row from the
            // store anyway.
            proyecto.Favorito = nuevo;
        });
        await RecargarAsync();
    }

    private async Task<bool> ComprobarArchivoAsync(ProjectRowViewModel? proyecto)
    {
        // A missing row or a row without a path only sets an inline error, with no dialog.
        if (proyecto?.RutaArchivo is null)
        {
            MensajeError = "Elige un proyecto de la lista.";
            return false;
        }

        // The path is known but the file is gone, so a dialog points to the Quitar command and the
        // list is left unchanged.
        if (!proyecto.ArchivoExiste)
        {
            await _dialogos.ShowErrorAsync(
                "Proyecto no encontrado",
                "El archivo '" + proyecto.RutaArchivo + "' ya no existe.\n\nPuedes quitarlo de la lista con el botón Quitar.");
            return false;
        }

        return true;
    }
}

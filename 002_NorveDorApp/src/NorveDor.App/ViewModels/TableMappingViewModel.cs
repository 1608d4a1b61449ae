using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using NorveDor.Core.DataComparison;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Envuelve la configuración de una tabla para edición en pantalla: tabla origen,
/// tabla destino, filas aproximadas, columnas llave y si se incluye. Modifica la
/// lista que se envía al motor de comparación.
/// </summary>
public sealed partial class TableMappingViewModel : ObservableObject
{
    /// <summary>
    /// Shared instance: edits mutate it in place, and AModelo returns this same object, not a copy.
    /// </summary>
    private readonly TableCompareConfig _configuracion;

    [ObservableProperty]
    private bool _incluida;

    [ObservableProperty]
    private string _llave;

    [ObservableProperty]
    private string _columnasExcluidas;

    [ObservableProperty]
    private string _filtroOrigen;

    [ObservableProperty]
    private string _filtroDestino;

    public TableMappingViewModel(TableCompareConfig configuracion)
    {
        // Fields are set directly so the On…Changed handlers do not fire and rewrite the config
        // from its own values.
        _configuracion = configuracion;
        _incluida = configuracion.Incluida;
        // Lists are shown joined for editing, e.g. ["Id","Fecha"] becomes "Id, Fecha".
        _llave = string.Join(", ", configuracion.ColumnasLlave);
        _filtroOrigen = configuracion.FiltroOrigen;
        _filtroDestino = configuracion.FiltroDestino;
        _columnasExcluidas = string.Join(", ", configuracion.ColumnasExcluidas);
    }

    /// <summary>Nombre de la tabla en el esquema origen.</summary>
    public string TablaOrigen => _configuracion.NombreOrigen;

    /// <summary>Nombre de la tabla en el esquema destino.</summary>
    public string TablaDestino => _configuracion.NombreDestino;

    /// <summary>Filas aproximadas de la tabla.</summary>
    public long FilasAproximadas => _configuracion.FilasAproximadas;

    public int TotalColumnas => _configuracion.Columnas.Count;

    /// <summary>
    /// Reads the config's list, not the edited text.
    /// </summary>
    public bool TieneLlave => _configuracion.ColumnasLlave.Count > 0;

    /// <summary>Mensaje si la tabla no se podrá comparar sin una llave definida en pantalla.</summary>
    public string Advertencia => TieneLlave ? null : "Sin llave primaria: define una llave para poder compararla.";

    /// <summary>Configuración tal como queda tras las ediciones (se lleva al motor al comparar).</summary>
    public TableCompareConfig AModelo() => _configuracion;

    /// <summary>
    /// texto must not be null. Empty pieces are dropped and pieces are trimmed, e.g. " Id, ,Fecha "
    /// gives ["Id","Fecha"].
    /// </summary>
    private static IEnumerable<string> Separar(string texto) =>
        texto.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    partial void OnIncluidaChanged(bool value) => _configuracion.Incluida = value;

    /// <summary>
    /// Each edit assigns a new list, so lists obtained earlier are left unchanged.
    /// </summary>
    partial void OnLlaveChanged(string value) => _configuracion.ColumnasLlave = Separar(value).ToList();

    partial void OnColumnasExcluidasChanged(string value) => _configuracion.ColumnasExcluidas = Separar(value).ToList();

    partial void OnFiltroOrigenChanged(string value) => _configuracion.FiltroOrigen = value;

    partial void OnFiltroDestinoChanged(string value) => _configuracion.FiltroDestino = value;

    public override string ToString() => _configuracion.ToString();
}

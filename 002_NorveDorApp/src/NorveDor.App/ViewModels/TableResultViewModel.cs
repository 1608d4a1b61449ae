using CommunityToolkit.Mvvm.ComponentModel;
using NorveDor.Core.DataComparison;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Una tabla de la comparación de datos en la grilla superior: sus cuentas por estado y qué
/// categorías (INSERT, UPDATE, DELETE) entran en el script.
/// </summary>
public sealed partial class TableResultViewModel : ObservableObject
{
    /// <summary>
    /// Called on every change to an inclusion checkbox, so the owner can react to the new
    /// selection.
    /// </summary>
    private readonly Action _alCambiar;

    public TableResultViewModel(TableCompareResult resultado, Action alCambiar)
    {
        Resultado = resultado;
        _alCambiar = alCambiar;

        // Como en las opciones de datos: los INSERT y UPDATE entran por defecto, los DELETE no.
        _incluirSoloEnOrigen = SoloEnOrigen > 0;
        _incluirDiferentes = Diferentes > 0;
    }

    public TableCompareResult Resultado { get; }

    public string Tabla => Resultado.Configuracion.ToString();
    public string EsquemaOrigen => Resultado.Configuracion.EsquemaOrigen;
    public string TablaOrigen => Resultado.Configuracion.TablaOrigen;
    public string TablaDestino => Resultado.Configuracion.NombreDestino;

    /// <summary>
    /// These read through to Resultado and raise no change notification of their own.
    /// </summary>
    public long Iguales => Resultado.FilasIguales;
    public long SoloEnOrigen => Resultado.FilasSoloEnOrigen;
    public long Diferentes => Resultado.FilasDistintas;
    public long SoloEnDestino => Resultado.FilasSoloEnDestino;
    public long TotalDiferencias => Resultado.TotalDiferencias;

    /// <summary>
    /// This uses the current culture with two decimals, e.g. 1.234 s gives "1.23 s" or "1,23 s".
    /// </summary>
    public string Duracion => $"{Resultado.Duracion.TotalSeconds:N2} s";
    public string? Error => Resultado.Error;

    /// <summary>La lista de diferencias se cortó en el tope de filas en memoria.</summary>
    public bool FilasRecortadas => Resultado.ListaRecortada;

    /// <summary>Incluir los INSERT de las filas que solo están en el origen.</summary>
    [ObservableProperty] private bool _incluirSoloEnOrigen;

    /// <summary>Incluir los UPDATE de las filas distintas.</summary>
    [ObservableProperty] private bool _incluirDiferentes;

    /// <summary>Incluir los DELETE de las filas que solo están en el destino.</summary>
    [ObservableProperty] private bool _incluirSoloEnDestino;

    /// <summary>
    /// The generated setter skips equal values, so these run only on a real change and after the
    /// field is already updated.
    /// </summary>
    partial void OnIncluirSoloEnOrigenChanged(bool value) => _alCambiar();
    partial void OnIncluirDiferentesChanged(bool value) => _alCambiar();
    partial void OnIncluirSoloEnDestinoChanged(bool value) => _alCambiar();
}

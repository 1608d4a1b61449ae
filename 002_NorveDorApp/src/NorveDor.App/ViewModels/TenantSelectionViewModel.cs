using CommunityToolkit.Mvvm.ComponentModel;

namespace NorveDor.App.ViewModels;

/// <summary>Una base destino de la comparación multi-tenant, con su casilla de selección.</summary>
public sealed partial class TenantSelectionViewModel(string nombre) : ObservableObject
{
    /// <summary>El nombre de la base de datos.</summary>
    public string Nombre { get; } = nombre;

    [ObservableProperty]
    private bool _seleccionada;
}

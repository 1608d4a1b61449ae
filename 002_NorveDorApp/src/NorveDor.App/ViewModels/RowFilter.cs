namespace NorveDor.App.ViewModels;

/// <summary>Qué filas de la tabla elegida se muestran en la grilla de abajo.</summary>
public enum RowFilter
{
    Todos,
    Diferentes,
    /// <summary>
    /// SoloEnOrigen rows are the INSERT candidates; SoloEnDestino rows are the DELETE ones.
    /// </summary>
    SoloEnOrigen,
    SoloEnDestino,
}

namespace NorveDor.DataCompare.Sql;

/// <summary>Extremo de la comparación: cuál de origen o destino.</summary>
public enum CompareSide
{
    /// <summary>
    /// Holds value 0, so an unset CompareSide reads as Origen.
    /// </summary>
    Origen,
    Destino
}

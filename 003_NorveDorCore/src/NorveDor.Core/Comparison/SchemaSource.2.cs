namespace NorveDor.Core.Comparison;

/// <summary>
/// Tipo de fuente de esquema a comparar.
/// Puede ser una base de datos en vivo o un archivo .dacpac.
/// </summary>
public enum SchemaSourceKind
{
    BaseDatos,
    Dacpac
}

/*
 * Identifies one database object by schema, name and type, with an optional object id and
 * modification time; its text form is "schema.name".
 */
namespace NorveDor.Core.Models;

public sealed class SqlObject
{
    public required string Esquema { get; init; }

    public required string Nombre { get; init; }

    public required SqlObjectType Tipo { get; init; }

    public int? ObjectId { get; init; }

    public DateTime? FechaModificacion { get; init; }

    public string NombreCompleto => $"{Esquema}.{Nombre}";

    public override string ToString()
    {
        return NombreCompleto;
    }
}

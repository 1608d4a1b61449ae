using NorveDor.Core.Comparison;
using NorveDor.Data.Connections;

namespace NorveDor.Cli;

/// <summary>
/// Interpreta lo que se escribe en <c>--source</c>, <c>--target</c> o <c>--master</c>:
/// la ruta de un <c>.dacpac</c> o una cadena de conexión con la base de datos.
/// </summary>
internal static class OrigenCli
{
    public static SchemaSource Interpretar(string texto)
    {
        if (texto.Trim().EndsWith(".dacpac", StringComparison.OrdinalIgnoreCase))
        {
            return SchemaSource.FromDacpac(Path.GetFullPath(texto.Trim()));
        }

        string? baseDatos = SqlConnectionStringBuilderService.GetDatabase(texto);
        if (baseDatos is null)
        {
            throw new ArgumentException(
                "Indica la ruta de un archivo .dacpac o una cadena de conexión que incluya la base de datos " +
                "(Initial Catalog o Database).");
        }

        return SchemaSource.FromDatabase(texto, baseDatos);
    }
}

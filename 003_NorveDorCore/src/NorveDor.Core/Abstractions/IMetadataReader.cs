using NorveDor.Core.Models;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Consulta metadatos del catálogo de sistema de SQL Server (sys.*).
/// </summary>
public interface IMetadataReader
{
    /// <summary>Prueba la conexión y devuelve información básica del servidor.</summary>
    Task<ConnectionTestResult> TestConnectionAsync(string cadenaConexion, CancellationToken ct = default);

    /// <summary>
    /// System databases are left out unless incluirSistema is true.
    /// </summary>
    Task<IReadOnlyList<string>> GetDatabasesAsync(string cadenaConexion,
        bool incluirSistema = false, CancellationToken ct = default);

    /// <summary>
    /// Returns only the database names on the server that match patron.
    /// </summary>
    Task<IReadOnlyList<string>> GetDatabasesByPatternAsync(string cadenaConexion,
        string patron, CancellationToken ct = default);

    /// <summary>
    /// The database is passed apart from the connection string, so one connection string serves
    /// every database on the server. The same split is used by every method below.
    /// </summary>
    Task<IReadOnlyList<string>> GetSchemasAsync(string cadenaConexion,
        string baseDatos, CancellationToken ct = default);

    /// <summary>
    /// Lista objetos de un tipo dentro de una base de datos.
    /// </summary>
    Task<IReadOnlyList<SqlObject>> GetObjectsAsync(string cadenaConexion, string baseDatos,
        SqlObjectType tipo, CancellationToken ct = default);

    /// <summary>Columnas de un objeto (tabla, vista o función de tabla).</summary>
    Task<IReadOnlyList<SqlColumn>> GetColumnsAsync(string cadenaConexion, string baseDatos,
        string esquema, string objeto, CancellationToken ct = default);

    /// <summary>
    /// Lista todas las tablas de una base con sus columnas en un solo llamado.
    /// </summary>
    Task<IReadOnlyList<SqlTableInfo>> GetTablesWithColumnsAsync(string cadenaConexion,
        string baseDatos, CancellationToken ct = default);

    /// <summary>
    /// Recupera el código fuente T-SQL de un objeto programable.
    /// </summary>
    Task<string?> GetModuleDefinitionAsync(string cadenaConexion, string baseDatos,
        string esquema, string objeto, CancellationToken ct = default);

    /// <summary>Recupera el script de creación de una tabla.</summary>
    Task<string?> GetTableScriptAsync(string cadenaConexion, string baseDatos,
        string esquema, string tabla, CancellationToken ct = default);

    /// <summary>Lista las tablas de una base ordenadas por dependencia.</summary>
    Task<IReadOnlyList<string>> GetTablesInDependencyOrderAsync(string cadenaConexion,
        string baseDatos, CancellationToken ct = default);
}

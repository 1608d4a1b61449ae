/*
 * Reads SQL Server catalog metadata: reachable databases, schemas, user objects, column details,
 * approximate table row counts, module source, a CREATE TABLE script rebuilt from column rows, and
 * a foreign-key ordering of tables. Each public method opens its own SqlConnection, runs one or
 * two read-only queries through CrearComando, and maps the rows into model objects. When a
 * database name is given, the connection string is first redirected to it by EnBase. The column
 * queries all emit the same eleven detail columns in a fixed order, so LeerColumna can read them
 * by position. GetTableScriptAsync is built on GetColumnsAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;

namespace NorveDor.Data.Metadata;

/// <summary>
/// Implementación de <see cref="IMetadataReader"/> sobre SQL Server usando
/// <c>Microsoft.Data.SqlClient</c> contra el catálogo interno
/// (<c>sys.objects</c>, <c>sys.columns</c>, <c>sys.schemas</c>, <c>sys.sql_modules</c>).
/// </summary>
/// <remarks>
/// Solo lee metadatos: todas las consultas son <c>SELECT</c>. Los valores que llegan del
/// exterior (nombres de esquema y objeto) se pasan siempre como parámetros SQL, nunca se
/// concatenan.
/// </remarks>
public sealed class SqlMetadataReader : IMetadataReader
{
    // --- Conexión y catálogo ------------------------------------------------------------

    /// <inheritdoc />
    public async Task<ConnectionTestResult> TestConnectionAsync(
        string cadenaConexion,
        CancellationToken ct = default)
    {
        // The stopwatch starts before the connection is opened, so the elapsed time reported
        // includes connecting and the version query, in both the success and the failure results.
        var cronometro = Stopwatch.StartNew();

        try
        {
            // Opening the connection is the actual test. A bad server, bad credentials or a
            // timeout surface as SqlException and become a failed result instead of propagating.
            // Exceptions outside the two catch filters, such as a cancellation, still reach the
            // caller.
            await using var conexion = new SqlConnection(cadenaConexion);
            await conexion.OpenAsync(ct).ConfigureAwait(false);

            // Una sola ida y vuelta para recoger versión y edición.
            await using var comando = conexion.CreateCommand();
            comando.CommandText =
                "SELECT CONVERT(nvarchar(256), SERVERPROPERTY('ProductVersion')) + N' · ' + " +
                "CONVERT(nvarchar(256), SERVERPROPERTY('Edition'));";
            // Uses a shorter timeout than the 120 seconds in CrearComando, because this is a quick
            // interactive check rather than a catalog read.
            comando.CommandTimeout = 30;

            // The 'as string' cast turns a null or DBNull scalar into null, so the server
            // identification in the result may be null even when the connection succeeds.
            var identificacion = await comando.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;

            cronometro.Stop();
            // DataSource is read while the connection is still open and gives the server as it was
            // resolved from the connection string.
            return new ConnectionTestResult(
                true,
                $"Conexión correcta con {conexion.DataSource}.",
                identificacion,
                cronometro.Elapsed);
        }
        catch (SqlException ex)
        {
            cronometro.Stop();
            return new ConnectionTestResult(false, $"No se pudo conectar: {ex.Message}", null, cronometro.Elapsed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Malformed connection strings usually fail in the SqlConnection constructor or in
            // OpenAsync with these exception types. They get their own message so a syntax problem
            // is not reported as a network failure.
            cronometro.Stop();
            return new ConnectionTestResult(false, $"Cadena de conexión no válida: {ex.Message}", null, cronometro.Elapsed);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetDatabasesAsync(
        string cadenaConexion,
        bool incluirSistema = false,
        CancellationToken ct = default)
    {
        // Database ids 1 to 4 are the SQL Server system databases. The bit-style parameter lets a
        // single query text serve both modes, and HAS_DBACCESS drops databases the login cannot
        // enter.
        const string sql = """
            SELECT name
            FROM sys.databases
            WHERE state_desc = 'ONLINE'
              AND HAS_DBACCESS(name) = 1
              AND (@incluirSistema = 1 OR database_id > 4)
            ORDER BY name;
            """;

        // The flag is sent as the integer 1 or 0 to match the '@incluirSistema = 1' comparison in
        // the query. No database is set on this connection string.
        return await LeerListaTextoAsync(
                cadenaConexion,
                sql,
                new Dictionary<string, object?> { ["@incluirSistema"] = incluirSistema ? 1 : 0 },
                ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetDatabasesByPatternAsync(
        string cadenaConexion,
        string patron,
        CancellationToken ct = default)
    {
        // The pattern is matched with LIKE, so '%' and '_' in patron act as wildcards. For example
        // 'Ventas%' matches Ventas2023 and VentasArchivo. System databases are always excluded
        // here, with no flag.
        const string sql = """
            SELECT name
            FROM sys.databases
            WHERE state_desc = 'ONLINE'
              AND HAS_DBACCESS(name) = 1
              AND database_id > 4
              AND name LIKE @patron
            ORDER BY name;
            """;

        return await LeerListaTextoAsync(
                cadenaConexion,
                sql,
                new Dictionary<string, object?> { ["@patron"] = patron },
                ct)
            .ConfigureAwait(false);
    }

    // --- Esquemas y objetos -------------------------------------------------------------

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetSchemasAsync(
        string cadenaConexion,
        string baseDatos,
        CancellationToken ct = default)
    {
        // The filter drops the sys and INFORMATION_SCHEMA schemas and any schema_id of 16000 or
        // above. The inner join keeps only schemas whose owner principal appears in
        // sys.database_principals.
        const string sql = """
            SELECT s.name
            FROM sys.schemas AS s
            INNER JOIN sys.database_principals AS p ON p.principal_id = s.principal_id
            WHERE s.name NOT IN ('sys', 'INFORMATION_SCHEMA')
              AND s.schema_id < 16000
            ORDER BY s.name;
            """;

        // Schema names are per database, so the connection string is redirected to baseDatos
        // first. Without that, the query would read the login's default database.
        return await LeerListaTextoAsync(EnBase(cadenaConexion, baseDatos), sql, null, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqlObject>> GetObjectsAsync(
        string cadenaConexion,
        string baseDatos,
        SqlObjectType tipo,
        CancellationToken ct = default)
    {
        // Each enum value maps to one or more sys.objects type codes. For example Procedimiento
        // gives P and PC. An unmapped value gives an empty array, and the method returns an empty
        // list without opening a connection.
        var tipos = TiposSysPara(tipo);
        if (tipos.Length == 0)
            return Array.Empty<SqlObject>();

        // Los tipos se pasan como parámetros, pese a ser valores cerrados, para que el
        // patrón de la base sea uniforme.
        var parametros = new Dictionary<string, object?>();
        // Builds one placeholder per type code. For the three codes of FuncionTabla this yields
        // @t0, @t1 and @t2, joined into 'o.type IN (@t0, @t1, @t2)'. The interpolated SQL
        // therefore contains only generated placeholder names, never the codes themselves.
        var marcadores = new List<string>(tipos.Length);
        for (var i = 0; i < tipos.Length; i++)
        {
            var nombre = $"@t{i}";
            marcadores.Add(nombre);
            parametros[nombre] = tipos[i];
        }

        var sql = $"""
            SELECT SCHEMA_NAME(o.schema_id) AS esquema,
                   o.name                   AS nombre,
                   o.type                   AS tipo,
                   o.object_id              AS objectId,
                   o.modify_date            AS modificado
            FROM sys.objects AS o
            WHERE o.is_ms_shipped = 0
              AND o.type IN ({string.Join(", ", marcadores)})
            ORDER BY SCHEMA_NAME(o.schema_id), o.name;
            """;

        var resultado = new List<SqlObject>();
        await using var conexion = new SqlConnection(EnBase(cadenaConexion, baseDatos));
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        // The reader's columns are read by ordinal, so the order of the SELECT list (esquema,
        // nombre, tipo, objectId, modificado) must stay aligned with the indexes 0 to 4 used
        // below.
        await using var comando = CrearComando(conexion, sql, parametros);
        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            // The type code read from the row is mapped back to the enum through FromSysType.
            // modify_date is treated as nullable and becomes null when the column is NULL.
            resultado.Add(new SqlObject
            {
                Esquema = lector.GetString(0),
                Nombre = lector.GetString(1),
                Tipo = SqlObjectTypeExtensions.FromSysType(lector.GetString(2)),
                ObjectId = lector.GetInt32(3),
                FechaModificacion = lector.IsDBNull(4) ? null : lector.GetDateTime(4)
            });
        }

        return resultado;
    }

    // --- Columnas -----------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqlColumn>> GetColumnsAsync(
        string cadenaConexion,
        string baseDatos,
        string esquema,
        string objeto,
        CancellationToken ct = default)
    {
        // The two LEFT JOINs keep every column while attaching key_ordinal only to columns of the
        // primary key index. Columns outside the key, or in a table without a primary key, get
        // NULL. Object and schema are matched by name, and an unknown name returns no rows.
        const string sql = """
            SELECT c.name,
                   t.name                AS tipo,
                   c.column_id,
                   c.is_nullable,
                   c.is_identity,
                   c.is_computed,
                   c.max_length,
                   c.precision,
                   c.scale,
                   c.collation_name,
                   ic.key_ordinal
            FROM sys.columns AS c
            INNER JOIN sys.objects AS o ON o.object_id = c.object_id
            INNER JOIN sys.types   AS t ON t.user_type_id = c.user_type_id
            LEFT JOIN sys.indexes  AS i
                   ON i.object_id = c.object_id AND i.is_primary_key = 1
            LEFT JOIN sys.index_columns AS ic
                   ON ic.object_id = c.object_id
                  AND ic.index_id  = i.index_id
                  AND ic.column_id = c.column_id
            WHERE SCHEMA_NAME(o.schema_id) = @esquema
              AND o.name = @objeto
            ORDER BY c.column_id;
            """;

        // Both names travel as parameters. GetTableScriptAsync relies on an empty result from this
        // query to detect a missing table.
        var parametros = new Dictionary<string, object?> { ["@esquema"] = esquema, ["@objeto"] = objeto };

        var resultado = new List<SqlColumn>();
        await using var conexion = new SqlConnection(EnBase(cadenaConexion, baseDatos));
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = CrearComando(conexion, sql, parametros);
        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        // The SELECT list starts at ordinal 0 with the column name, hence offset 0.
        // GetTablesWithColumnsAsync prepends two columns and uses offset 2 instead.
        while (await lector.ReadAsync(ct).ConfigureAwait(false))
            resultado.Add(LeerColumna(lector, desplazamiento: 0));

        return resultado;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqlTableInfo>> GetTablesWithColumnsAsync(
        string cadenaConexion,
        string baseDatos,
        CancellationToken ct = default)
    {
        // Both queries in this method run on one connection to the chosen database, one after the
        // other.
        var cadena = EnBase(cadenaConexion, baseDatos);

        // Recuento de filas aproximado por tabla: sys.dm_db_partition_stats no recorre los
        // datos y devuelve al instante incluso en tablas de muchos millones de filas. La
        // clave es "esquema.tabla" y se cruza en memoria con las columnas.
        const string sqlFilas = """
            SELECT SCHEMA_NAME(o.schema_id) AS esquema,
                   o.name                   AS tabla,
                   SUM(ps.row_count)        AS filas
            FROM sys.objects AS o
            INNER JOIN sys.dm_db_partition_stats AS ps ON ps.object_id = o.object_id
            WHERE o.type = 'U' AND o.is_ms_shipped = 0 AND ps.index_id IN (0, 1)
            GROUP BY SCHEMA_NAME(o.schema_id), o.name;
            """;

        // index_id 0 is a heap and 1 is a clustered index, so each table's data partitions are
        // counted once and nonclustered indexes do not multiply the total. SUM adds the
        // partitions, and a NULL sum is stored as 0.
        var conteos = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        await using var conexion = new SqlConnection(cadena);
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        // The first reader is disposed at the end of this block before the second command executes
        // on the same connection. A connection without MARS cannot run a new command while a
        // reader is still open on it.
        await using (var comandoFilas = CrearComando(conexion, sqlFilas, null))
        await using (var lectorFilas = await comandoFilas.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await lectorFilas.ReadAsync(ct).ConfigureAwait(false))
            {
                var clave = $"{lectorFilas.GetString(0)}.{lectorFilas.GetString(1)}";
                conteos[clave] = lectorFilas.IsDBNull(2) ? 0L : lectorFilas.GetInt64(2);
            }
        }

        // Una sola consulta trae todas las columnas de todas las tablas: 200 tablas cuestan
        // una ida y vuelta, no 200. La lista de orden conserva el orden de las filas, de
        // modo que cada tabla sale con sus columnas ya ordenadas.
        const string sql = """
            SELECT SCHEMA_NAME(o.schema_id) AS esquema,
                   o.name                   AS tabla,
                   c.name,
                   t.name                   AS tipo,
                   c.column_id,
                   c.is_nullable,
                   c.is_identity,
                   c.is_computed,
                   c.max_length,
                   c.precision,
                   c.scale,
                   c.collation_name,
                   ic.key_ordinal
            FROM sys.objects AS o
            INNER JOIN sys.columns AS c ON c.object_id = o.object_id
            INNER JOIN sys.types   AS t ON t.user_type_id = c.user_type_id
            LEFT JOIN sys.indexes  AS i
                   ON i.object_id = o.object_id AND i.is_primary_key = 1
            LEFT JOIN sys.index_columns AS ic
                   ON ic.object_id = c.object_id
                  AND ic.index_id  = i.index_id
                  AND ic.column_id = c.column_id
            WHERE o.type = 'U' AND o.is_ms_shipped = 0
            ORDER BY SCHEMA_NAME(o.schema_id), o.name, c.column_id;
            """;

        // Clave "esquema.tabla": en una base multi-esquema varias tablas pueden compartir
        // nombre.
        var tablas = new Dictionary<string, List<SqlColumn>>(StringComparer.OrdinalIgnoreCase);
        // 'orden' records each table the first time it appears in the stream, while the dictionary
        // gives O(1) lookup of its column list when the next row arrives.
        var orden = new List<(string Esquema, string Nombre)>();

        await using var comando = CrearComando(conexion, sql, null);
        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            var esquema = lector.GetString(0);
            var nombreTabla = lector.GetString(1);
            var clave = $"{esquema}.{nombreTabla}";

            // Because the rows are sorted by schema, table and column_id, all rows of a table
            // arrive together. For example, the rows (dbo,A,Id), (dbo,A,Nombre), (dbo,B,Id)
            // produce orden [(dbo,A),(dbo,B)] and give dbo.A two columns in order.
            if (!tablas.TryGetValue(clave, out var columnas))
            {
                columnas = new List<SqlColumn>();
                tablas[clave] = columnas;
                orden.Add((esquema, nombreTabla));
            }

            // Offset 2 skips the esquema and tabla columns so LeerColumna sees the same layout as
            // in GetColumnsAsync.
            columnas.Add(LeerColumna(lector, desplazamiento: 2));
        }

        var resultado = new List<SqlTableInfo>();
        // A table present in the column query but absent from the row-count query reports 0
        // approximate rows instead of failing the lookup.
        resultado.AddRange(orden.Select(t =>
        {
            var clave = $"{t.Esquema}.{t.Nombre}";
            return new SqlTableInfo
            {
                Esquema = t.Esquema,
                Nombre = t.Nombre,
                Columnas = tablas[clave],
                FilasAproximadas = conteos.TryGetValue(clave, out var f) ? f : 0L
            };
        }));
        return new ReadOnlyCollection<SqlTableInfo>(resultado);
    }

    // --- Código fuente ------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<string?> GetModuleDefinitionAsync(
        string cadenaConexion,
        string baseDatos,
        string esquema,
        string objeto,
        CancellationToken ct = default)
    {
        // Only modules (views, procedures, functions, triggers) have rows in sys.sql_modules.
        // Asking for a table or an unknown name yields no row.
        const string sql = """
            SELECT m.definition
            FROM sys.sql_modules AS m
            INNER JOIN sys.objects AS o ON o.object_id = m.object_id
            WHERE SCHEMA_NAME(o.schema_id) = @esquema AND o.name = @objeto;
            """;

        var parametros = new Dictionary<string, object?> { ["@esquema"] = esquema, ["@objeto"] = objeto };

        await using var conexion = new SqlConnection(EnBase(cadenaConexion, baseDatos));
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = CrearComando(conexion, sql, parametros);
        // ExecuteScalarAsync returns null when there is no row, and a NULL definition arrives as
        // DBNull. The 'as string' cast turns both into null.
        return await comando.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    /// <inheritdoc />
    public async Task<string?> GetTableScriptAsync(
        string cadenaConexion,
        string baseDatos,
        string esquema,
        string tabla,
        CancellationToken ct = default)
    {
        // The script is derived purely from the column metadata already mapped by GetColumnsAsync,
        // using the same connection arguments.
        var columnas = await GetColumnsAsync(cadenaConexion, baseDatos, esquema, tabla, ct)
            .ConfigureAwait(false);

        // No columns means the object was not found. Instead of null, a SQL comment naming the
        // quoted table is returned.
        if (columnas.Count == 0)
            return $"-- No se encontró la tabla {SqlIdentifier.QuoteTwoPart(esquema, tabla)}.";

        var sb = new StringBuilder();
        sb.AppendLine($"CREATE TABLE {SqlIdentifier.QuoteTwoPart(esquema, tabla)}");
        sb.AppendLine("(");

        for (var i = 0; i < columnas.Count; i++)
        {
            var col = columnas[i];
            // Each line is the indented, quoted column name followed by TipoCompleto from the
            // column model, then the optional IDENTITY and COLLATE clauses, then NULL or NOT NULL.
            sb.Append("    ").Append(SqlIdentifier.Quote(col.Nombre)).Append(' ').Append(col.TipoCompleto);

            if (col.EsIdentity)
                sb.Append(" IDENTITY(1,1)");
            if (!string.IsNullOrEmpty(col.Collation))
                sb.Append(" COLLATE ").Append(col.Collation);
            sb.Append(col.AdmiteNulos ? " NULL" : " NOT NULL");

            // Every column except the last gets a trailing comma. The primary key line below
            // starts with its own ', CONSTRAINT', so the list stays valid whether or not a key
            // follows.
            if (i < columnas.Count - 1)
                sb.Append(',');
            sb.AppendLine();
        }

        // Key columns are ordered by key_ordinal, not by column position. For example, a key
        // declared on (B, A) keeps B first even if A is the earlier column.
        var pk = columnas.Where(c => c.PosicionLlavePrimaria.HasValue)
                         .OrderBy(c => c.PosicionLlavePrimaria!.Value)
                         .ToList();
        if (pk.Count > 0)
        {
            // The constraint name is built from the table name with a 'PK_' prefix and quoted.
            sb.AppendLine($"    , CONSTRAINT {SqlIdentifier.Quote("PK_" + tabla)} PRIMARY KEY CLUSTERED");
            sb.AppendLine($"        ({string.Join(", ", pk.Select(c => SqlIdentifier.Quote(c.Nombre)))})");
        }

        sb.AppendLine(");");
        sb.AppendLine("GO");
        sb.AppendLine();
        sb.AppendLine("-- Script generado por DravonixSQL Studio a partir de los metadatos.");
        sb.AppendLine("-- Para un script exacto usa la extracción de snapshot (.dacpac).");
        return sb.ToString();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetTablesInDependencyOrderAsync(
        string cadenaConexion,
        string baseDatos,
        CancellationToken ct = default)
    {
        // EnBase leaves the connection string unchanged when baseDatos is null or blank, and
        // otherwise passes it through WithDatabase.
        var cadena = EnBase(cadenaConexion, baseDatos);

        // Una sola consulta de relaciones clave externa: tabla dependiente -> referida.
        const string sqlRelaciones = """
            SELECT SCHEMA_NAME(hijo.schema_id)  + '.' + hijo.name  AS dependiente,
                   SCHEMA_NAME(padre.schema_id) + '.' + padre.name AS referida
            FROM sys.foreign_keys AS fk
            INNER JOIN sys.objects AS hijo  ON hijo.object_id  = fk.parent_object_id
            INNER JOIN sys.objects AS padre ON padre.object_id = fk.referenced_object_id
            WHERE hijo.object_id <> padre.object_id;
            """;

        // Table names are built as schema + '.' + name, the same text the relationship query
        // produces, so each dependency pair uses the exact strings found in this list.
        var tablas = await LeerListaTextoAsync(
            cadena,
            "SELECT SCHEMA_NAME(schema_id) + '.' + name\n" +
            "FROM sys.objects\n" +
            "WHERE type = 'U' AND is_ms_shipped = 0\n" +
            "ORDER BY SCHEMA_NAME(schema_id), name;",
            null,
            ct).ConfigureAwait(false);

        // This runs on a second connection, opened after LeerListaTextoAsync has closed its own.
        // The WHERE clause skips self-referencing foreign keys, so a table pointing at itself
        // contributes no pair.
        var dependencias = new List<(string, string)>();
        await using (var conexion = new SqlConnection(cadena))
        {
            await conexion.OpenAsync(ct).ConfigureAwait(false);
            await using var comando = CrearComando(conexion, sqlRelaciones, null);
            await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await lector.ReadAsync(ct).ConfigureAwait(false))
                dependencias.Add((lector.GetString(0), lector.GetString(1)));
        }

        // Orden topológico de las tablas según sus relaciones de clave externa.
        return DependencySorter.Sort(tablas, dependencias);
    }

    // --- Utilidades internas -------------------------------------------------------------

    private static string EnBase(string cadenaConexion, string? baseDatos) =>
        string.IsNullOrWhiteSpace(baseDatos)
            ? cadenaConexion
            : SqlConnectionStringBuilderService.WithDatabase(cadenaConexion, baseDatos);

    /// <summary>
    /// Creates a text command on the given connection without taking ownership of it. Callers
    /// dispose both the command and the connection with 'await using'.
    /// </summary>
    private static SqlCommand CrearComando(
        SqlConnection conexion,
        string sql,
        IReadOnlyDictionary<string, object?>? parametros)
    {
        var comando = conexion.CreateCommand();
        comando.CommandText = sql;
        comando.CommandType = CommandType.Text;
        // Catalog queries such as the all-columns read can be slow on large databases, so they get
        // 120 seconds, compared with 30 in TestConnectionAsync.
        comando.CommandTimeout = 120;

        if (parametros is not null)
        {
            // A parameter whose Value is null is treated by ADO.NET as not supplied, so null
            // values are sent as DBNull.Value. AddWithValue infers the SQL type from the CLR
            // value, for example string to nvarchar and int to int.
            foreach (var (nombre, valor) in parametros)
                comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        }

        return comando;
    }

    /// <summary>
    /// Used for every single-column text query. Opens and closes its own connection, and collects
    /// the first column of each row in the order returned.
    /// </summary>
    private static async Task<IReadOnlyList<string>> LeerListaTextoAsync(
        string cadenaConexion,
        string sql,
        IReadOnlyDictionary<string, object?>? parametros,
        CancellationToken ct)
    {
        var resultado = new List<string>();

        await using var conexion = new SqlConnection(cadenaConexion);
        await conexion.OpenAsync(ct).ConfigureAwait(false);

        await using var comando = CrearComando(conexion, sql, parametros);
        await using var lector = await comando.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await lector.ReadAsync(ct).ConfigureAwait(false))
        {
            // NULL rows are skipped rather than added as null. For example, a concatenation with a
            // NULL SCHEMA_NAME result leaves no entry in the list.
            if (!lector.IsDBNull(0))
                resultado.Add(lector.GetString(0));
        }

        return resultado;
    }

    /// <summary>Lee una fila con el orden estándar de columnas de detalle.</summary>
    private static SqlColumn LeerColumna(SqlDataReader lector, int desplazamiento = 0)
    {
        // Reads the eleven detail columns at desplazamiento + 0 to + 10. max_length is a smallint
        // and precision, scale and key_ordinal are tinyint, hence GetInt16 and GetByte. Row
        // version columns are recognised by their type name, either timestamp or rowversion.
        var tipo = lector.GetString(desplazamiento + 1);
        return new SqlColumn
        {
            Nombre = lector.GetString(desplazamiento + 0),
            TipoDato = tipo,
            Posicion = lector.GetInt32(desplazamiento + 2),
            AdmiteNulos = lector.GetBoolean(desplazamiento + 3),
            EsIdentity = lector.GetBoolean(desplazamiento + 4),
            EsCalculada = lector.GetBoolean(desplazamiento + 5),
            EsRowVersion = tipo.Equals("timestamp", StringComparison.OrdinalIgnoreCase)
                        || tipo.Equals("rowversion", StringComparison.OrdinalIgnoreCase),
            // max_length y precision llegan como short/byte.
            LongitudMaxima = lector.GetInt16(desplazamiento + 6),
            Precision = lector.GetByte(desplazamiento + 7),
            Escala = lector.GetByte(desplazamiento + 8),
            Collation = lector.IsDBNull(desplazamiento + 9) ? null : lector.GetString(desplazamiento + 9),
            PosicionLlavePrimaria = lector.IsDBNull(desplazamiento + 10)
                ? null
                : lector.GetByte(desplazamiento + 10)
        };
    }

    /// <summary>Tipos de <c>sys.objects</c> que agrupa cada <see cref="SqlObjectType"/>.</summary>
    private static string[] TiposSysPara(SqlObjectType tipo) => tipo switch
    {
        SqlObjectType.Tabla => new[] { "U" },
        SqlObjectType.Vista => new[] { "V" },
        SqlObjectType.Procedimiento => new[] { "P", "PC" },
        SqlObjectType.FuncionEscalar => new[] { "FN", "FS" },
        SqlObjectType.FuncionTabla => new[] { "IF", "TF", "FT" },
        SqlObjectType.Disparador => new[] { "TR", "TA" },
        SqlObjectType.Sinonimo => new[] { "SN" },
        SqlObjectType.Secuencia => new[] { "SO" },
        _ => Array.Empty<string>()
    };
}

/*
 * Translates SqlObjectType values to and from text. DisplayName and DisplayNamePlural give Spanish
 * labels for the interface. FromSysType and FromDacFxType map type codes from SQL Server's
 * sys.objects catalog, or DacFx model type names, onto the enum. Both return Desconocido for
 * anything they do not recognize.
 */
namespace NorveDor.Core.Models;

public static class SqlObjectTypeExtensions
{
    /// <summary>
    /// Each listed enum value gets its own label; any other value, Desconocido included, shows as
    /// "Desconocido".
    /// </summary>
    public static string DisplayName(this SqlObjectType tipo) => tipo switch
    {
        SqlObjectType.Servidor => "Servidor",
        SqlObjectType.BaseDatos => "Base de datos",
        SqlObjectType.Carpeta => "Carpeta",
        SqlObjectType.Esquema => "Esquema",
        SqlObjectType.Tabla => "Tabla",
        SqlObjectType.Vista => "Vista",
        SqlObjectType.Procedimiento => "Procedimiento almacenado",
        SqlObjectType.FuncionEscalar => "Función escalar",
        SqlObjectType.FuncionTabla => "Función de tabla",
        SqlObjectType.Disparador => "Disparador",
        SqlObjectType.TipoDefinidoUsuario => "Tipo definido por el usuario",
        SqlObjectType.Indice => "Índice",
        SqlObjectType.Columna => "Columna",
        SqlObjectType.Restriccion => "Restricción",
        SqlObjectType.LlaveForanea => "Llave foránea",
        SqlObjectType.Secuencia => "Secuencia",
        SqlObjectType.Sinonimo => "Sinónimo",
        SqlObjectType.Usuario => "Usuario",
        SqlObjectType.Rol => "Rol",
        SqlObjectType.Ensamblado => "Ensamblado",
        _ => "Desconocido"
    };

    /// <summary>
    /// Only object kinds that appear as groups have a plural form. The rest, such as Servidor,
    /// BaseDatos, Usuario or Rol, fall through to DisplayName and keep the singular label.
    /// </summary>
    public static string DisplayNamePlural(this SqlObjectType tipo) => tipo switch
    {
        SqlObjectType.Esquema => "Esquemas",
        SqlObjectType.Tabla => "Tablas",
        SqlObjectType.Vista => "Vistas",
        SqlObjectType.Procedimiento => "Procedimientos",
        SqlObjectType.FuncionEscalar => "Funciones escalares",
        SqlObjectType.FuncionTabla => "Funciones de tabla",
        SqlObjectType.Disparador => "Disparadores",
        SqlObjectType.TipoDefinidoUsuario => "Tipos",
        SqlObjectType.Indice => "Índices",
        SqlObjectType.Columna => "Columnas",
        SqlObjectType.Restriccion => "Restricciones",
        SqlObjectType.LlaveForanea => "Llaves foráneas",
        SqlObjectType.Secuencia => "Secuencias",
        SqlObjectType.Sinonimo => "Sinónimos",
        _ => tipo.DisplayName()
    };

    /// <summary>
    /// Traduce el valor <c>type</c> de <c>sys.objects</c> ("U", "V", "P", "FN", ...).
    /// </summary>
    public static SqlObjectType FromSysType(string? tipoSys)
    {
        // Null becomes an empty string, and the code is trimmed and upper-cased before matching,
        // so " fn " maps to FuncionEscalar. Empty or unlisted codes end in Desconocido. Primary
        // key, unique, check and default constraints all collapse into Restriccion, while foreign
        // keys keep their own value.
        return (tipoSys ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "U" => SqlObjectType.Tabla,
            "V" => SqlObjectType.Vista,
            "PC" or "P" => SqlObjectType.Procedimiento,
            "FN" or "FS" => SqlObjectType.FuncionEscalar,
            "IF" or "TF" or "FT" => SqlObjectType.FuncionTabla,
            "TR" or "TA" => SqlObjectType.Disparador,
            "SN" => SqlObjectType.Sinonimo,
            "SO" => SqlObjectType.Secuencia,
            "PK" or "UQ" or "C" or "D" => SqlObjectType.Restriccion,
            "F" => SqlObjectType.LlaveForanea,
            _ => SqlObjectType.Desconocido
        };
    }

    /// <summary>
    /// Traduce los nombres de tipo de DacFx.
    /// </summary>
    public static SqlObjectType FromDacFxType(string? tipoDacFx)
    {
        // Unlike FromSysType, the name is only trimmed, not upper-cased, so matching is
        // case-sensitive: "SqlTable" maps to Tabla, but "sqltable" yields Desconocido.
        var nombre = (tipoDacFx ?? string.Empty).Trim();
        if (nombre.Length == 0)
        {
            return SqlObjectType.Desconocido;
        }

        // The Sql-prefixed names and the short names map to the same value. Computed and simple
        // columns both become Columna, and inline and multi-statement table-valued functions both
        // become FuncionTabla.
        return nombre switch
        {
            "SqlTable" or "Table" => SqlObjectType.Tabla,
            "SqlView" or "View" => SqlObjectType.Vista,
            "SqlProcedure" or "Procedure" => SqlObjectType.Procedimiento,
            "SqlScalarFunction" or "ScalarFunction" => SqlObjectType.FuncionEscalar,
            "SqlInlineTableValuedFunction" or "SqlMultiStatementTableValuedFunction" or "TableValuedFunction"
                => SqlObjectType.FuncionTabla,
            "Trigger" or "SqlDmlTrigger" or "SqlDdlTrigger" => SqlObjectType.Disparador,
            "SqlSchema" or "Schema" => SqlObjectType.Esquema,
            "SqlIndex" or "Index" => SqlObjectType.Indice,
            "SqlComputedColumn" or "Column" or "SqlSimpleColumn" => SqlObjectType.Columna,
            "SqlForeignKeyConstraint" or "ForeignKey" => SqlObjectType.LlaveForanea,
            "SqlUniqueConstraint" or "SqlPrimaryKeyConstraint" or "SqlCheckConstraint" or "SqlDefaultConstraint"
                => SqlObjectType.Restriccion,
            "SqlTableType" or "SqlUserDefinedType" => SqlObjectType.TipoDefinidoUsuario,
            "SqlSequence" => SqlObjectType.Secuencia,
            "SqlSynonym" => SqlObjectType.Sinonimo,
            "SqlUser" => SqlObjectType.Usuario,
            "SqlRole" => SqlObjectType.Rol,
            "SqlAssembly" => SqlObjectType.Ensamblado,
            _ => SqlObjectType.Desconocido
        };
    }
}

namespace NorveDor.Core.Models;

/// <summary>
/// Tipo de objeto del catálogo de SQL Server.
/// </summary>
public enum SqlObjectType
{
    /// <summary>
    /// Desconocido is first, so default(SqlObjectType) is Desconocido rather than a real object
    /// type.
    /// </summary>
    Desconocido,
    Servidor,
    BaseDatos,
    Carpeta,
    Esquema,
    Tabla,
    Vista,
    Procedimiento,
    FuncionEscalar,
    FuncionTabla,
    Disparador,
    TipoDefinidoUsuario,
    Indice,
    Columna,
    Restriccion,
    LlaveForanea,
    Secuencia,
    Sinonimo,
    Usuario,
    Rol,
    Ensamblado
}

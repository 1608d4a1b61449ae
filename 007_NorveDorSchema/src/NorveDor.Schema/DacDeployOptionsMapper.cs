/*
 * Builds DacFx deployment options from the application's schema comparison options in one pass.
 * Most flags copy straight across, though some single options drive two DacFx flags, and
 * constraint validation is the inverse of its option. The excluded object types are then collected
 * in a set that starts from whatever the new DacDeployOptions already holds. The set gains Users
 * and DatabaseRoles when users and roles are ignored, and then gains the DacFx types that TiposDac
 * maps from each excluded application type.
 */
using Microsoft.SqlServer.Dac;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;

namespace NorveDor.Schema;

/// <summary>
/// Traduce las opciones de comparación de la aplicación a las opciones de despliegue de DacFx.
/// </summary>
public static class DacDeployOptionsMapper
{
    /// <summary>Crea las <see cref="DacDeployOptions"/> que corresponden a <paramref name="opciones"/>.</summary>
    public static DacDeployOptions ToDacDeployOptions(SchemaComparisonOptions opciones)
    {
        // A null argument fails here with ArgumentNullException, before any option is read.
        ArgumentNullException.ThrowIfNull(opciones);

        // IgnorarUsuariosYRoles, IgnorarEspecificacionDeArchivos and IgnorarObjetosDeReplicacion
        // each set two DacFx flags. ScriptNewConstraintValidation is negated: when the option asks
        // for new constraints to be scripted as unverified, validation is turned off.
        var dac = new DacDeployOptions
        {
            // Expresiones
            IgnoreWhitespace = opciones.IgnorarEspaciosEnBlanco,
            IgnoreComments = opciones.IgnorarComentarios,
            IgnoreKeywordCasing = opciones.IgnorarMayusculasMinusculas,
            IgnoreColumnCollation = opciones.IgnorarCollation,
            IgnoreColumnOrder = opciones.IgnorarOrdenColumnas,
            IgnorePermissions = opciones.IgnorarPermisos,
            IgnoreRoleMembership = opciones.IgnorarUsuariosYRoles,
            IgnoreLoginSids = opciones.IgnorarUsuariosYRoles,
            IgnoreFileAndLogFilePath = opciones.IgnorarEspecificacionDeArchivos,
            IgnoreFileSize = opciones.IgnorarEspecificacionDeArchivos,
            IgnoreFilegroupPlacement = opciones.IgnorarGrupoDeArchivos,
            IgnoreIndexOptions = opciones.IgnorarOpcionesDeIndice,
            IgnoreIdentitySeed = opciones.IgnorarIdentidad,
            IgnoreAnsiNulls = opciones.IgnorarAnsiNulls,
            IgnoreExtendedProperties = opciones.IgnorarPropiedadesExtendidas,
            IgnoreIncrement = opciones.IgnorarIncrementoDeIdentidad,
            IgnoreCryptographicProviderFilePath = opciones.IgnorarConfiguracionDeCifrado,
            IgnoreNotForReplication = opciones.IgnorarObjetosDeReplicacion,
            DoNotAlterReplicatedObjects = opciones.IgnorarObjetosDeReplicacion,

            // Sincronización y despliegue
            DropObjectsNotInSource = opciones.EliminarObjetosQueNoEstanEnOrigen,
            DropIndexesNotInSource = opciones.EliminarIndicesQueNoEstanEnOrigen,
            DropConstraintsNotInSource = opciones.EliminarRestriccionesQueNoEstanEnOrigen,
            DropStatisticsNotInSource = opciones.EliminarEstadisticasQueNoEstanEnOrigen,
            BlockOnPossibleDataLoss = opciones.BloquearAntePerdidaDeDatos,
            IncludeTransactionalScripts = opciones.GenerarScriptsTransaccionales,
            VerifyDeployment = opciones.VerificarDespliegue,
            AllowIncompatiblePlatform = opciones.PermitirCambiosIncompatibles,
            ScriptNewConstraintValidation = !opciones.ScriptNuevasRestriccionesComoNoVerificadas
        };

        // IgnorarNombresDeRestricciones e IgnorarNombresDeIndices no tienen opción en DacFx;
        // TiempoEsperaComando va en la cadena de conexión.

        // Los tipos excluidos se suman a los que DacFx ya excluye por defecto.
        var excluidos = new HashSet<ObjectType>(dac.ExcludeObjectTypes ?? []);
        // Ignoring users and roles excludes these object types as well as setting the role
        // membership and login SID flags. This holds even when TiposExcluidos lists neither type.
        if (opciones.IgnorarUsuariosYRoles)
        {
            excluidos.Add(ObjectType.Users);
            excluidos.Add(ObjectType.DatabaseRoles);
        }

        // Each application type can add several DacFx types. For example, TipoDefinidoUsuario adds
        // both UserDefinedDataTypes and UserDefinedTableTypes, while a type with no mapping adds
        // nothing. Because the target is a set, Usuario combined with IgnorarUsuariosYRoles still
        // leaves Users only once.
        foreach (var tipo in opciones.TiposExcluidos)
        {
            foreach (var dacTipo in TiposDac(tipo))
            {
                excluidos.Add(dacTipo);
            }
        }

        // Assigning the array replaces the earlier value. The order of its entries follows the
        // set's enumeration, not the order in which they were added.
        dac.ExcludeObjectTypes = excluidos.ToArray();
        return dac;
    }

    /// <summary>Tipos de objeto de DacFx que corresponden a un tipo de la aplicación.</summary>
    private static ObjectType[] TiposDac(SqlObjectType tipo) => tipo switch
    {
        SqlObjectType.Tabla => [ObjectType.Tables],
        SqlObjectType.Vista => [ObjectType.Views],
        SqlObjectType.Procedimiento => [ObjectType.StoredProcedures],
        SqlObjectType.FuncionEscalar => [ObjectType.ScalarValuedFunctions],
        SqlObjectType.FuncionTabla => [ObjectType.TableValuedFunctions],
        SqlObjectType.Disparador => [ObjectType.DatabaseTriggers],
        SqlObjectType.TipoDefinidoUsuario => [ObjectType.UserDefinedDataTypes, ObjectType.UserDefinedTableTypes],
        SqlObjectType.Secuencia => [ObjectType.Sequences],
        SqlObjectType.Sinonimo => [ObjectType.Synonyms],
        SqlObjectType.Usuario => [ObjectType.Users],
        SqlObjectType.Rol => [ObjectType.DatabaseRoles],
        SqlObjectType.Ensamblado => [ObjectType.Assemblies],
        _ => []
    };
}

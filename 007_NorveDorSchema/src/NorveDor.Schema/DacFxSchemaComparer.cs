/*
 * Compares two database schemas, each a dacpac file or a live database, through DacFx schema
 * comparison. It then either turns the result into the program's own difference model, generates a
 * synchronization script, or publishes the changes. Each public operation builds a fresh
 * SchemaComparison with CrearComparacion and runs the blocking DacFx work inside Task.Run.
 * Comparison results are filtered by excluded schemas and name patterns, converted recursively
 * with child risk raised to the parent, and extended with the objects that are equal on both
 * sides. Script generation and deployment first reconcile DacFx's include flags with the user's
 * selected keys, built by the same ClaveDe used during comparison, so keys shown after a
 * comparison can select differences in a later run.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Compare;
using Microsoft.SqlServer.Dac.Model;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;
using NorveDor.Core.Security;
using NorveDor.Core.Utils;
using NorveDor.Data.Connections;
using ModelSchemaDifference = NorveDor.Core.Comparison.SchemaDifference;
using DacSchemaDifference = Microsoft.SqlServer.Dac.Compare.SchemaDifference;

namespace NorveDor.Schema;

/// <summary>
/// Compara esquemas usando los servicios nativos de DacFx (<see cref="SchemaComparison"/>).
/// </summary>
public sealed class DacFxSchemaComparer : ISchemaComparer
{
    /// <inheritdoc />
    public async Task<SchemaComparisonResultModel> CompareAsync(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        // Arguments are checked before any progress is reported or DacFx is touched, so invalid
        // input fails without starting a comparison.
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(destino);
        ArgumentNullException.ThrowIfNull(opciones);
        origen.Validate(nameof(origen));
        destino.Validate(nameof(destino));

        var cronometro = System.Diagnostics.Stopwatch.StartNew();
        progreso.Report("Comparando esquemas", $"{origen.Descripcion} → {destino.Descripcion}");

        // The token is passed to Task.Run as well as to Compare, so a token already cancelled
        // keeps the work from starting at all.
        var (diferencias, mensajes) = await Task.Run(() =>
        {
            var comparacion = CrearComparacion(origen, destino, opciones);
            var resultado = comparacion.Compare(ct);

            // Error messages are gathered before the validity check so that a valid result can
            // still carry them into Mensajes.
            var errores = resultado.GetErrors().Select(e => e.Message).ToList();
            // An invalid comparison is returned as an empty list plus messages instead of an
            // exception; the fallback text guarantees the caller never gets an invalid result with
            // no explanation.
            if (!resultado.IsValid)
            {
                if (errores.Count == 0)
                {
                    errores.Add("DacFx no pudo completar la comparación y no devolvió un detalle.");
                }
                return (new List<ModelSchemaDifference>(), errores);
            }

            var lista = new List<ModelSchemaDifference>();
            foreach (var diferencia in resultado.Differences)
            {
                // Cancellation is checked only between top-level differences; the recursive
                // conversion of children runs without further checks.
                ct.ThrowIfCancellationRequested();
                // Convertir returns null for differences removed by the schema or name filters,
                // and those are dropped here.
                var convertida = Convertir(resultado, diferencia, opciones);
                if (convertida is not null)
                {
                    lista.Add(convertida);
                }
            }

            // Consideramos objetos idénticos los que están en ambos lados y no tienen diferencias.
            lista.AddRange(ObjetosIguales(resultado, lista, opciones, ct));
            // Equal objects are appended after the real differences, so the same list holds both
            // and the differences come first.
            return (lista, errores);
        }, ct).ConfigureAwait(false);

        cronometro.Stop();
        // The reported count includes the objects marked Igual, because ObjetosIguales added them
        // to the same list.
        progreso.Report("Comparación terminada", $"{diferencias.Count} diferencias");

        return new SchemaComparisonResultModel
        {
            Origen = origen,
            Destino = destino,
            Diferencias = diferencias,
            Duracion = cronometro.Elapsed,
            Mensajes = mensajes
        };
    }

    /// <inheritdoc />
    public async Task<string> GenerateScriptAsync(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones,
        IReadOnlySet<string>? clavesIncluidas = null,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(destino);
        ArgumentNullException.ThrowIfNull(opciones);
        origen.Validate(nameof(origen));
        destino.Validate(nameof(destino));

        // Only a database target is accepted, because the script is generated against
        // destino.BaseDatos.
        if (destino.Tipo != SchemaSourceKind.BaseDatos)
        {
            throw new InvalidOperationException(
                "Solo se puede generar un script de sincronización cuando el destino es una base de datos.");
        }

        progreso.Report("Generando script de sincronización", destino.Descripcion);

        return await Task.Run(() =>
        {
            var comparacion = CrearComparacion(origen, destino, opciones);
            var resultado = comparacion.Compare(ct);

            if (!resultado.IsValid)
            {
                // Each error line is prefixed with "-- " so the exception text reads as SQL
                // comments.
                var errores = string.Join(Environment.NewLine,
                    resultado.GetErrors().Select(e => "-- " + e.Message));
                throw new InvalidOperationException("DacFx no pudo comparar los esquemas." + Environment.NewLine + errores);
            }

            // The user's selection must be applied after Compare and before GenerateScript,
            // because the script covers the differences DacFx has marked as included.
            AplicarSeleccion(resultado, clavesIncluidas, opciones, ct);

            var generacion = resultado.GenerateScript(destino.BaseDatos, ct);
            if (!generacion.Success)
            {
                throw new InvalidOperationException(
                    "No se pudo generar el script: " + generacion.Message, generacion.Exception);
            }

            // A null script from DacFx is returned as an empty string.
            return generacion.Script ?? string.Empty;
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SchemaDeployResult> ApplyAsync(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones,
        IReadOnlySet<string>? clavesIncluidas = null,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(destino);
        ArgumentNullException.ThrowIfNull(opciones);
        origen.Validate(nameof(origen));
        destino.Validate(nameof(destino));

        if (destino.Tipo != SchemaSourceKind.BaseDatos)
        {
            throw new InvalidOperationException(
                "Solo se pueden aplicar cambios cuando el destino es una base de datos.");
        }

        var cronometro = System.Diagnostics.Stopwatch.StartNew();
        progreso.Report("Aplicando los cambios al destino", destino.Descripcion);

        return await Task.Run(() =>
        {
            // Declared outside the try so the catch block can return whatever messages were
            // gathered.
            var mensajes = new List<string>();
            try
            {
                var comparacion = CrearComparacion(origen, destino, opciones);
                var resultado = comparacion.Compare(ct);

                // Unlike GenerateScriptAsync, a failed comparison here becomes an unsuccessful
                // result rather than an exception.
                if (!resultado.IsValid)
                {
                    var errores = resultado.GetErrors().Select(e => e.Message).ToList();
                    return new SchemaDeployResult(false, errores,
                        "DacFx no pudo comparar los esquemas antes de aplicar.", cronometro.Elapsed);
                }

                AplicarSeleccion(resultado, clavesIncluidas, opciones, ct);

                var publicacion = resultado.PublishChangesToDatabase(ct);
                // Publish errors are copied into the messages whether or not publishing succeeded.
                mensajes.AddRange(publicacion.Errors.Select(e => e.Message));

                cronometro.Stop();
                return new SchemaDeployResult(publicacion.Success, mensajes,
                    publicacion.Success ? null : "El despliegue no terminó correctamente.", cronometro.Elapsed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                cronometro.Stop();
                return new SchemaDeployResult(false, mensajes, ex.Message, cronometro.Elapsed);
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Identifica los objetos que existen en ambos lados y no tienen diferencias contemplando
    /// el filtrado del usuario.
    /// </summary>
    private static List<ModelSchemaDifference> ObjetosIguales(
        SchemaComparisonResult resultado,
        List<ModelSchemaDifference> diferencias,
        SchemaComparisonOptions opciones,
        CancellationToken ct)
    {
        var iguales = new List<ModelSchemaDifference>();
        // Without both models there is nothing to cross, so no objects are reported as equal.
        if (resultado.SourceModel is null || resultado.TargetModel is null)
        {
            return iguales;
        }

        // These are the keys of the top-level differences that survived filtering, compared
        // case-insensitively like every other key set here.
        var conDiferencias = diferencias.Select(d => d.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only these nine object types can be reported as equal; objects of any other type that
        // match on both sides are never listed.
        var tiposNombrados = new[]
        {
            Table.TypeClass, View.TypeClass, Procedure.TypeClass, ScalarFunction.TypeClass,
            TableValuedFunction.TypeClass, DmlTrigger.TypeClass, Microsoft.SqlServer.Dac.Model.Schema.TypeClass, Sequence.TypeClass,
            Synonym.TypeClass
        };

        // Claves que existen en el destino con el mismo tipo y nombre.
        var enDestino = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first pass collects target keys in the same format ClaveDe builds, for example
        // "Table|dbo.Clientes", so they can be matched against source keys.
        foreach (var tipo in tiposNombrados)
        {
            foreach (var objeto in resultado.TargetModel.GetObjects(DacQueryScopes.UserDefined, tipo))
            {
                enDestino.Add($"{tipo.Name}|{string.Join(".", objeto.Name.Parts)}");
            }
        }

        foreach (var tipo in tiposNombrados)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var objeto in resultado.SourceModel.GetObjects(DacQueryScopes.UserDefined, tipo))
            {
                var partes = objeto.Name.Parts;
                var clave = $"{tipo.Name}|{string.Join(".", partes)}";

                // An object is skipped if it already appears as a difference or does not exist in
                // the target. A filtered object that does differ is absent from conDiferencias
                // because Convertir dropped it, and the filter check below stops it from being
                // reported as equal.
                if (conDiferencias.Contains(clave) || !enDestino.Contains(clave))
                {
                    continue;
                }

                // With two or more parts the schema is the first part and the name the last, so
                // ["dbo","T","x"] yields name "x", unlike NombreDe, which would yield "T.x"; with
                // one part the schema is empty; with no parts the whole key is the name.
                var esquema = partes.Count >= 2 ? partes[0] : string.Empty;
                var nombre = partes.Count >= 2 ? partes[^1] : partes.FirstOrDefault() ?? clave;
                if (EstaFiltrado(esquema, nombre, opciones))
                {
                    continue;
                }

                // Equal objects are neither included nor excludable, since there is nothing to
                // deploy for them.
                iguales.Add(new ModelSchemaDifference
                {
                    Clave = clave,
                    Tipo = SqlObjectTypeExtensions.FromDacFxType(tipo.Name),
                    TipoDacFx = tipo.Name,
                    Esquema = esquema,
                    Nombre = nombre,
                    Estado = DifferenceState.Igual,
                    Incluido = false,
                    SePuedeExcluir = false
                });
            }
        }

        return iguales;
    }

    /// <summary>Crea una <see cref="SchemaComparison"/> con los extremos y las opciones indicados.</summary>
    internal static SchemaComparison CrearComparacion(
        SchemaSource origen,
        SchemaSource destino,
        SchemaComparisonOptions opciones) =>
        new(CrearExtremo(origen), CrearExtremo(destino))
        {
            Options = DacDeployOptionsMapper.ToDacDeployOptions(opciones)
        };

    /// <summary>
    /// Every kind other than Dacpac is opened as a database endpoint, with the connection string
    /// rewritten to point at the source's BaseDatos.
    /// </summary>
    private static SchemaCompareEndpoint CrearExtremo(SchemaSource extremo)
    {
        return extremo.Tipo switch
        {
            SchemaSourceKind.Dacpac => new SchemaCompareDacpacEndpoint(extremo.RutaDacpac!),
            _ => new SchemaCompareDatabaseEndpoint(CadenaConBase(extremo.CadenaConexion!, extremo.BaseDatos!))
        };
    }

    private static string CadenaConBase(string cadena, string baseDatos)
        => SqlConnectionStringBuilderService.WithDatabase(cadena, baseDatos);

    /// <summary>
    /// Incluye o excluye cada diferencia según la selección del usuario. Sin selección se deja fuera
    /// lo que filtran las opciones, como en la comparación.
    /// </summary>
    private static void AplicarSeleccion(
        SchemaComparisonResult resultado,
        IReadOnlySet<string>? clavesIncluidas,
        SchemaComparisonOptions opciones,
        CancellationToken ct)
    {
        // Both GenerateScriptAsync and ApplyAsync call this on a fresh comparison result, so
        // DacFx's default include flags are the starting point each time.
        foreach (var diferencia in resultado.Differences)
        {
            ct.ThrowIfCancellationRequested();
            // Differences DacFx marks as not excludable keep whatever state DacFx gave them.
            if (!diferencia.IsExcludable)
            {
                continue;
            }

            var clave = ClaveDe(diferencia);
            var (esquema, nombre) = NombreDe(diferencia);
            // With a selection, inclusion is exactly membership in the set: an included difference
            // whose key is absent gets excluded, and an empty set excludes every excludable
            // difference. With no selection (null), DacFx's current flag is kept unless the schema
            // or name filters reject the object.
            var debeIncluirse = clavesIncluidas?.Contains(clave)
                ?? (diferencia.Included && !EstaFiltrado(esquema, nombre, opciones));
            // Include and Exclude are called only when the flag actually has to change.
            if (debeIncluirse && !diferencia.Included)
            {
                resultado.Include(diferencia);
            }
            else if (!debeIncluirse && diferencia.Included)
            {
                resultado.Exclude(diferencia);
            }
        }
    }

    /// <summary>Convierte una diferencia recursivamente, descartando las filtradas o carentes de interés.</summary>
    private static ModelSchemaDifference? Convertir(
        SchemaComparisonResult resultado,
        DacSchemaDifference diferencia,
        SchemaComparisonOptions opciones,
        int profundidad = 0)
    {
        // El tipo del objeto sale del TSqlObject cuando existe (origen o destino); si la diferencia
        // no trae objeto, se cae al Name de la diferencia.
        var tipoDacFx = (diferencia.SourceObject ?? diferencia.TargetObject)?.ObjectType.Name
            ?? diferencia.Name ?? "Desconocido";
        // A filtered parent returns null before its children are visited, so its whole subtree
        // disappears.
        var (esquema, nombre) = NombreDe(diferencia);

        if (EstaFiltrado(esquema, nombre, opciones))
        {
            return null;
        }

        // Delete means the object exists only in the target and Add means only in the source;
        // every other action counts as a changed object.
        var estado = diferencia.UpdateAction switch
        {
            SchemaUpdateAction.Delete => DifferenceState.SoloEnDestino,
            SchemaUpdateAction.Add => DifferenceState.SoloEnOrigen,
            _ => DifferenceState.Diferente
        };

        // Los scripts del lado origen/destino solo se piden una vez por objeto raíz:
        // para los subelementos (columnas, parámetros) los scripts completos no aportarían
        // nada nuevo y cada llamada a DacFx es costosa.
        var scriptOrigen = string.Empty;
        var scriptDestino = string.Empty;
        if (profundidad == 0)
        {
            // ScriptSeguro keeps a script that DacFx cannot produce from aborting the whole
            // conversion.
            scriptOrigen = ScriptSeguro(() => resultado.GetDiffEntrySourceScript(diferencia));
            scriptDestino = ScriptSeguro(() => resultado.GetDiffEntryTargetScript(diferencia));
        }

        var modelo = new ModelSchemaDifference
        {
            Clave = ClaveDe(diferencia),
            Tipo = SqlObjectTypeExtensions.FromDacFxType(tipoDacFx),
            TipoDacFx = tipoDacFx,
            Esquema = esquema,
            Nombre = nombre,
            Estado = estado,
            ScriptOrigen = scriptOrigen,
            ScriptDestino = scriptDestino,
            Incluido = diferencia.Included,
            SePuedeExcluir = diferencia.IsExcludable
        };

        // Risk is first evaluated on the node's own state. For children, ScriptDestino is empty,
        // so only the state-based rules in EvaluarRiesgo can give them a level.
        EvaluarRiesgo(modelo);

        foreach (var hijo in diferencia.Children)
        {
            // Children are converted with depth + 1 and the same filters, so a filtered column is
            // dropped while its table stays.
            var convertido = Convertir(resultado, hijo, opciones, profundidad + 1);
            if (convertido is not null)
            {
                modelo.Hijos.Add(convertido);
            }
        }

        // Propaga hacia arriba el riesgo más alto de los hijos (eliminar una tabla, por ejemplo).
        if (modelo.Hijos.Count > 0)
        {
            // For example, a changed table with a column that exists only in the target gets
            // Destructivo from that column. The reason comes from the first child at that level.
            var mayor = modelo.Hijos.Max(h => h.Riesgo);
            // The comparison is strict, so on a tie the parent keeps its own reason.
            if (mayor > modelo.Riesgo)
            {
                modelo.Riesgo = mayor;
                modelo.MotivoRiesgo = modelo.Hijos.First(h => h.Riesgo == mayor).MotivoRiesgo;
            }
        }

        return modelo;
    }

    /// <summary>Clave estable de una diferencia para cruzar la selección y los filtros.</summary>
    internal static string ClaveDe(DacSchemaDifference diferencia)
    {
        // The source object is preferred and the target object is used when the source is missing,
        // so an added, deleted or changed object yields the same "Type|schema.name" key, for
        // example "Table|dbo.Clientes".
        var objeto = diferencia.SourceObject ?? diferencia.TargetObject;
        if (objeto is null)
        {
            // Differences with no model object fall back to "DifferenceType|Name", which
            // ObjetosIguales never produces.
            return $"{diferencia.DifferenceType}|{diferencia.Name}";
        }

        var partes = objeto.Name.Parts;
        return $"{objeto.ObjectType.Name}|{string.Join(".", partes)}";
    }

    /// <summary>Obtiene el esquema y el nombre de una diferencia.</summary>
    private static (string Esquema, string Nombre) NombreDe(DacSchemaDifference diferencia)
    {
        var objeto = diferencia.SourceObject ?? diferencia.TargetObject;
        if (objeto is null)
        {
            return (string.Empty, diferencia.Name ?? "(sin nombre)");
        }

        var partes = objeto.Name.Parts;
        // Three or more parts keep the first as the schema and join the rest as the name, so
        // ["dbo","Clientes","Id"] gives ("dbo", "Clientes.Id").
        return partes.Count switch
        {
            0 => (string.Empty, diferencia.Name ?? "(sin nombre)"),
            1 => (string.Empty, partes[0]),
            2 => (partes[0], partes[1]),
            _ => (partes[0], string.Join(".", partes.Skip(1)))
        };
    }

    /// <summary>Indica si un objeto queda fuera de la comparación por las opciones de filtrado.</summary>
    private static bool EstaFiltrado(string esquema, string nombre, SchemaComparisonOptions opciones)
    {
        // The schema match ignores case. An empty schema is excluded only if the list itself
        // contains an empty string.
        if (opciones.EsquemasExcluidos.Count > 0 &&
            opciones.EsquemasExcluidos.Contains(esquema, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // Patterns are matched against the name only, never the schema. For a column the name is
        // the joined "Clientes.Id", so a pattern has to cover the table part too.
        foreach (var patron in opciones.PatronesExcluidos)
        {
            // Blank patterns are ignored rather than treated as matching everything.
            if (string.IsNullOrWhiteSpace(patron))
            {
                continue;
            }

            // Each LIKE pattern is converted to a regular expression on every call and matched
            // without regard to case.
            var expresion = SqlIdentifier.LikeToRegex(patron);
            if (Regex.IsMatch(nombre, expresion, RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Marca el riesgo de una diferencia. El análisis SQL se hace sobre el script
    /// del destino (<see cref="ModelSchemaDifference.ScriptDestino"/>) con
    /// <see cref="RiskAnalyzer"/>.
    /// </summary>
    private static void EvaluarRiesgo(ModelSchemaDifference modelo)
    {
        // An object only in the target would be dropped. Tables and columns are rated Destructivo
        // because their data goes too, and every other type is rated Advertencia.
        if (modelo.Estado == DifferenceState.SoloEnDestino)
        {
            // Se eliminaría el objeto entero: destructivo (e incluye sus datos si es una tabla o una columna).
            modelo.Riesgo = modelo.Tipo is SqlObjectType.Tabla or SqlObjectType.Columna
                ? RiskLevel.Destructivo
                : RiskLevel.Advertencia;
            // The reason uses the lowercased display name of the type and the full name, and ends
            // with " y sus datos." only for the destructive case.
            modelo.MotivoRiesgo = $"Se eliminaría {modelo.Tipo.DisplayName().ToLowerInvariant()} '{modelo.NombreCompleto}'" +
                                  (modelo.Riesgo == RiskLevel.Destructivo ? " y sus datos." : ".");
            return;
        }

        // Una columna distinta puede truncar datos.
        if (modelo.Estado == DifferenceState.Diferente && modelo.Tipo == SqlObjectType.Columna)
        {
            modelo.Riesgo = RiskLevel.Advertencia;
            modelo.MotivoRiesgo = "Cambia la definición de la columna; revisa si puede truncar datos.";
            return;
        }

        // En el resto de casos el script de creación es un reflejo de la definición del objeto,
        // que el analizador de riesgo estándar sí sabe inspeccionar.
        var hallazgos = RiskAnalyzer.Analyze(modelo.ScriptDestino);
        var nivel = RiskAnalyzer.MaxLevel(hallazgos);
        // When the analyzer finds nothing above Ninguno, the model keeps its initial risk values.
        // Otherwise the first finding at the highest level supplies the reason.
        if (nivel > RiskLevel.Ninguno)
        {
            modelo.Riesgo = nivel;
            modelo.MotivoRiesgo = hallazgos.First(h => h.Nivel == nivel).Descripcion;
        }
    }

    /// <summary>Obtiene un script ignorando los objetos que DacFx ya no resuelve.</summary>
    private static string ScriptSeguro(Func<string> obtener)
    {
        // Any failure other than cancellation is turned into a SQL comment holding the exception
        // message, so the text can still be shown where a script is expected.
        try
        {
            return obtener() ?? string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "-- No se pudo obtener el script del objeto: " + ex.Message;
        }
    }
}

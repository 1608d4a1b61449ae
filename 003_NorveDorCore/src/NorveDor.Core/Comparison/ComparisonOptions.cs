/*
 * Holds every setting for a schema comparison as mutable properties with defaults. The settings
 * fall into four groups: which differences to ignore, what deployment may drop or must block, a
 * command timeout, and exclusion filters. Three static factories build presets. Balanced is just
 * the property defaults, while Conservative and Mirror start from those defaults and set only the
 * preset name, the deletion switches, the data-loss block and incompatible changes. FromPreset
 * turns a preset name back into options. Clone copies each property so that edits to the copy
 * never reach the original.
 */
using NorveDor.Core.Models;

namespace NorveDor.Core.Comparison;

/// <summary>
/// Opciones de la comparación, agrupadas por página de configuración.
/// </summary>
public sealed class SchemaComparisonOptions
{
    // --- Expresiones ---

    public bool IgnorarEspaciosEnBlanco { get; set; } = true;
    public bool IgnorarComentarios { get; set; } = true;
    public bool IgnorarMayusculasMinusculas { get; set; } = true;
    public bool IgnorarCollation { get; set; } = true;
    public bool IgnorarOrdenColumnas { get; set; } = true;
    public bool IgnorarPermisos { get; set; } = true;
    public bool IgnorarUsuariosYRoles { get; set; } = true;
    /// <summary>
    /// These three default to false, so differing constraint names, index names and index options
    /// count as differences unless they are switched on.
    /// </summary>
    public bool IgnorarNombresDeRestricciones { get; set; }
    public bool IgnorarNombresDeIndices { get; set; }
    public bool IgnorarOpcionesDeIndice { get; set; }
    public bool IgnorarEspecificacionDeArchivos { get; set; } = true;
    public bool IgnorarGrupoDeArchivos { get; set; } = true;
    /// <summary>
    /// Identity itself is compared by default (false), while identity increments are ignored by
    /// default (true).
    /// </summary>
    public bool IgnorarIdentidad { get; set; }
    public bool IgnorarAnsiNulls { get; set; }
    public bool IgnorarPropiedadesExtendidas { get; set; }
    public bool IgnorarIncrementoDeIdentidad { get; set; } = true;
    public bool IgnorarConfiguracionDeCifrado { get; set; } = true;
    public bool IgnorarObjetosDeReplicacion { get; set; } = true;

    // --- Sincronización y despliegue ---

    public bool EliminarObjetosQueNoEstanEnOrigen { get; set; }
    /// <summary>
    /// The deletion switches all default to false, and Mirror is the only preset that turns them
    /// on.
    /// </summary>
    public bool EliminarIndicesQueNoEstanEnOrigen { get; set; }
    public bool EliminarRestriccionesQueNoEstanEnOrigen { get; set; }
    /// <summary>
    /// Conservative does not set this one, so it keeps the false default there too.
    /// </summary>
    public bool EliminarEstadisticasQueNoEstanEnOrigen { get; set; }
    /// <summary>
    /// Mirror is the only preset that sets this to false. Balanced and Conservative both keep it
    /// true.
    /// </summary>
    public bool BloquearAntePerdidaDeDatos { get; set; } = true;
    /// <summary>
    /// No preset changes this or VerificarDespliegue, so both stay true in every preset.
    /// </summary>
    public bool GenerarScriptsTransaccionales { get; set; } = true;
    public bool VerificarDespliegue { get; set; } = true;

    /// <summary>Si se incluyen las operaciones que podrían romper el despliegue.</summary>
    public bool PermitirCambiosIncompatibles { get; set; }

    /// <summary>
    /// Si las restricciones nuevas se añaden <b>sin</b> validar los datos existentes
    /// (WITH NOCHECK).
    /// </summary>
    public bool ScriptNuevasRestriccionesComoNoVerificadas { get; set; }

    // --- Ejecución ---

    public int TiempoEsperaComando { get; set; } = 300;

    // --- Filtros ---

    public List<SqlObjectType> TiposExcluidos { get; set; } = new();
    /// <summary>
    /// The filter lists start empty rather than null. Clone calls ToList on each one, so assigning
    /// null through these setters makes Clone throw.
    /// </summary>
    public List<string> EsquemasExcluidos { get; set; } = new();
    public List<string> PatronesExcluidos { get; set; } = new();

    /// <summary>
    /// Preajuste aplicado.
    /// </summary>
    public string Preajuste { get; set; } = "Equilibrado";

    // ------------------------------------------------------------------
    // Preajustes
    // ------------------------------------------------------------------

    /// <summary>Conservador: no destruye nada y avisa de lo arriesgado.</summary>
    public static SchemaComparisonOptions Conservative() => new()
    {
        Preajuste = "Conservador",
        EliminarObjetosQueNoEstanEnOrigen = false,
        EliminarIndicesQueNoEstanEnOrigen = false,
        EliminarRestriccionesQueNoEstanEnOrigen = false,
        BloquearAntePerdidaDeDatos = true,
        PermitirCambiosIncompatibles = false
    };

    /// <summary>Equilibrado: los valores por defecto.</summary>
    public static SchemaComparisonOptions Balanced() => new();

    /// <summary>Espejo: deja el destino idéntico al origen, con todo lo que ello conlleva.</summary>
    public static SchemaComparisonOptions Mirror() => new()
    {
        Preajuste = "Espejo",
        EliminarObjetosQueNoEstanEnOrigen = true,
        EliminarIndicesQueNoEstanEnOrigen = true,
        EliminarRestriccionesQueNoEstanEnOrigen = true,
        EliminarEstadisticasQueNoEstanEnOrigen = true,
        BloquearAntePerdidaDeDatos = false,
        PermitirCambiosIncompatibles = true
    };

    /// <summary>
    /// The match is exact and case-sensitive against the names in Preajustes. Any other string,
    /// including "Equilibrado", a lowercase "espejo" or null, falls to the discard arm and yields
    /// Balanced, whose Preajuste is the default "Equilibrado".
    /// </summary>
    public static SchemaComparisonOptions FromPreset(string nombre) => nombre switch
    {
        "Conservador" => Conservative(),
        "Espejo" => Mirror(),
        _ => Balanced()
    };

    /// <summary>Preajustes disponibles, en el orden en que se muestran.</summary>
    public static IReadOnlyList<string> Preajustes { get; } =
        ["Conservador", "Equilibrado", "Espejo"];

    /// <summary>
    /// Every property is listed by hand, so a property added to the class must also be added here,
    /// or clones silently get its default. The three filter lists are copied with ToList, so adding
    /// an excluded schema to a clone leaves the original's list unchanged.
    /// </summary>
    public SchemaComparisonOptions Clone() => new()
    {
        IgnorarEspaciosEnBlanco = IgnorarEspaciosEnBlanco,
        IgnorarComentarios = IgnorarComentarios,
        IgnorarMayusculasMinusculas = IgnorarMayusculasMinusculas,
        IgnorarCollation = IgnorarCollation,
        IgnorarOrdenColumnas = IgnorarOrdenColumnas,
        IgnorarPermisos = IgnorarPermisos,
        IgnorarUsuariosYRoles = IgnorarUsuariosYRoles,
        IgnorarNombresDeRestricciones = IgnorarNombresDeRestricciones,
        IgnorarNombresDeIndices = IgnorarNombresDeIndices,
        IgnorarOpcionesDeIndice = IgnorarOpcionesDeIndice,
        IgnorarEspecificacionDeArchivos = IgnorarEspecificacionDeArchivos,
        IgnorarGrupoDeArchivos = IgnorarGrupoDeArchivos,
        IgnorarIdentidad = IgnorarIdentidad,
        IgnorarAnsiNulls = IgnorarAnsiNulls,
        IgnorarPropiedadesExtendidas = IgnorarPropiedadesExtendidas,
        IgnorarIncrementoDeIdentidad = IgnorarIncrementoDeIdentidad,
        IgnorarConfiguracionDeCifrado = IgnorarConfiguracionDeCifrado,
        IgnorarObjetosDeReplicacion = IgnorarObjetosDeReplicacion,
        EliminarObjetosQueNoEstanEnOrigen = EliminarObjetosQueNoEstanEnOrigen,
        EliminarIndicesQueNoEstanEnOrigen = EliminarIndicesQueNoEstanEnOrigen,
        EliminarRestriccionesQueNoEstanEnOrigen = EliminarRestriccionesQueNoEstanEnOrigen,
        EliminarEstadisticasQueNoEstanEnOrigen = EliminarEstadisticasQueNoEstanEnOrigen,
        BloquearAntePerdidaDeDatos = BloquearAntePerdidaDeDatos,
        GenerarScriptsTransaccionales = GenerarScriptsTransaccionales,
        VerificarDespliegue = VerificarDespliegue,
        PermitirCambiosIncompatibles = PermitirCambiosIncompatibles,
        ScriptNuevasRestriccionesComoNoVerificadas = ScriptNuevasRestriccionesComoNoVerificadas,
        TiempoEsperaComando = TiempoEsperaComando,
        TiposExcluidos = TiposExcluidos.ToList(),
        EsquemasExcluidos = EsquemasExcluidos.ToList(),
        PatronesExcluidos = PatronesExcluidos.ToList(),
        Preajuste = Preajuste
    };
}

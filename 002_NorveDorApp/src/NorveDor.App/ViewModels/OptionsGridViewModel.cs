/*
 * Builds a flat, filterable list of option rows for the schema comparison and data comparison
 * flows, where each row reads and writes one property of an options object through a pair of
 * closures. ParaEsquema and ParaDatos are lazy iterators that produce those rows over the instance
 * they receive, so edits land directly on that instance. Cargar takes the full set of rows and
 * rebuilds the visible subset. Changing Filtro rebuilds that subset again, and Refrescar asks
 * every loaded row to re-read its value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Grilla plana de opciones, en el estilo de las opciones de VSCode: una fila por opción con su nombre, su
/// valor editable y una descripción, con un campo de filtro arriba. Se usa igual para la comparación de
/// esquemas, la de datos y la configuración de exportación — todas comparten el mismo aspecto. Solo lee y
/// escribe las opciones presentables; las pasadas por debajo están en <see cref="OptionsCatalog"/>.
/// </summary>
public sealed partial class OptionsGridViewModel : ObservableObject
{
    /// <summary>
    /// Holds every loaded row in catalog order. Filtering never removes anything from it, so
    /// clearing the filter can always restore the full set.
    /// </summary>
    private readonly List<OptionItemViewModel> _todas = new();

    /// <summary>
    /// Holds a subset of the same row instances that are in _todas, not copies. An edit made while
    /// a filter is active therefore affects the row that stays loaded after the filter is cleared.
    /// </summary>
    public ObservableCollection<OptionItemViewModel> Visibles { get; } = new();

    /// <summary>
    /// The attribute generates the public Filtro property and the OnFiltroChanged hook below.
    /// Assigning a different value raises the change notification and then runs the hook.
    /// </summary>
    [ObservableProperty]
    private string _filtro = string.Empty;

    /// <summary>Carga las opciones presentables; impuras y técnicas deben quedar ya fuera.</summary>
    public void Cargar(IEnumerable<OptionItemViewModel> opciones)
    {
        // Clearing first makes each call replace the previous set rather than append to it.
        // AddRange enumerates the source to the end, so a ParaEsquema or ParaDatos iterator
        // creates its rows here, once per load.
        _todas.Clear();
        _todas.AddRange(opciones);
        // Re-runs the current filter text against the new set, so a filter typed before the load
        // still applies.
        AplicarFiltro();
    }

    /// <summary>Recompone el estado visible de cada opción; para usarlo fuera de una escritura por grilla.</summary>
    public void Refrescar()
    {
        // Walks _todas rather than Visibles, so rows hidden by the filter are also brought up to
        // date and show current values once they reappear.
        foreach (var opcion in _todas) opcion.Refrescar();
    }

    /// <summary>
    /// Runs on every change of Filtro, so each keystroke rebuilds Visibles from the whole set.
    /// </summary>
    partial void OnFiltroChanged(string value) => AplicarFiltro();

    private void AplicarFiltro()
    {
        // Visibles is rebuilt from empty on every pass, which raises a reset notification followed
        // by one add per matching row.
        Visibles.Clear();
        // Trimming makes a filter that holds only spaces count as empty. For example, "   "
        // becomes "", and every row is shown.
        var texto = Filtro.Trim();
        // A row matches if the text appears, ignoring case under the current culture, in its name,
        // its group or its description. For example, "ident" matches "Ignorar semilla de
        // identidad" by name and "Usar IDENTITY_INSERT" by name. ToList takes the matches as a
        // snapshot before Visibles is filled.
        foreach (var opcion in string.IsNullOrEmpty(texto)
            ? _todas
            : _todas.Where(o => o.Nombre.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                             || o.Grupo.Contains(texto, StringComparison.CurrentCultureIgnoreCase)
                             || o.Descripcion.Contains(texto, StringComparison.CurrentCultureIgnoreCase)).ToList())
        {
            // Matching rows are added in their order in _todas, so the catalog order is kept under
            // any filter.
            Visibles.Add(opcion);
        }
    }

    // ------------------------------------------------------------------------------------------------
    // Catálogos — uno por flujo. Cada opción es una propiedad de <see cref="NorveDor.Core.Comparison.SchemaComparisonOptions"/>
    // o <see cref="NorveDor.Core.DataComparison.DataCompareOptions"/>, con su nombre, grupo y descripción
    // en español; las pasadas por debajo no se exponen (<see cref="OptionsCatalog"/>).
    // ------------------------------------------------------------------------------------------------

    /// <summary>Las opciones presentables de la comparación de esquemas, sobre el objeto vivo del flujo.</summary>
    public static IEnumerable<OptionItemViewModel> ParaEsquema(SchemaComparisonOptions o)
    {
        // Opciones de carga
        yield return Numero("Opciones de carga", "Tiempo de espera de comando", "Segundos máximos por comando. 0 = sin límite.",
            () => o.TiempoEsperaComando, v => o.TiempoEsperaComando = v);

        // Opciones de comparación
        yield return Si("Opciones de comparación", "Ignorar espacios en blanco", "No marcar como diferentes dos definiciones que solo cambian en espacios o saltos de línea.",
            () => o.IgnorarEspaciosEnBlanco, v => o.IgnorarEspaciosEnBlanco = v);
        // Every getter and setter lambda captures the same o. Reading a row reads the current
        // property value, and writing a row changes that object immediately; no separate copy is
        // applied later.
        yield return Si("Opciones de comparación", "Ignorar comentarios", "No marcar como diferentes dos definiciones que solo cambian en sus comentarios.",
            () => o.IgnorarComentarios, v => o.IgnorarComentarios = v);
        yield return Si("Opciones de comparación", "Ignorar mayúsculas y minúsculas", "Tratar SELECT y select como iguales.",
            () => o.IgnorarMayusculasMinusculas, v => o.IgnorarMayusculasMinusculas = v);
        yield return Si("Opciones de comparación", "Ignorar intercalación", "No comparar la intercalación de las columnas de texto.",
            () => o.IgnorarCollation, v => o.IgnorarCollation = v);
        yield return Si("Opciones de comparación", "Ignorar orden de columnas", "No marcar como diferentes dos tablas con las mismas columnas en distinto orden.",
            () => o.IgnorarOrdenColumnas, v => o.IgnorarOrdenColumnas = v);
        yield return Si("Opciones de comparación", "Ignorar ANSI NULLS", "No comparar la opción SET ANSI_NULLS de los módulos.",
            () => o.IgnorarAnsiNulls, v => o.IgnorarAnsiNulls = v);
        yield return Si("Opciones de comparación", "Ignorar propiedades extendidas", "No comparar las descripciones ni las demás propiedades extendidas.",
            () => o.IgnorarPropiedadesExtendidas, v => o.IgnorarPropiedadesExtendidas = v);
        yield return Si("Opciones de comparación", "Ignorar objetos de replicación", "No comparar las marcas NOT FOR REPLICATION ni los objetos de replicación.",
            () => o.IgnorarObjetosDeReplicacion, v => o.IgnorarObjetosDeReplicacion = v);

        // The group is only the string passed with each row. Rows share a group, and match the
        // same group filter, only when that text is spelled identically.
        yield return Si("Opciones de tabla e índice", "Ignorar nombres de restricciones", "Comparar las restricciones por su definición y no por su nombre.",
            () => o.IgnorarNombresDeRestricciones, v => o.IgnorarNombresDeRestricciones = v);
        yield return Si("Opciones de tabla e índice", "Ignorar opciones de índice", "No comparar FILLFACTOR, PAD_INDEX ni las demás opciones de almacenamiento.",
            () => o.IgnorarOpcionesDeIndice, v => o.IgnorarOpcionesDeIndice = v);
        yield return Si("Opciones de tabla e índice", "Ignorar semilla de identidad", "No comparar el valor inicial de las columnas IDENTITY.",
            () => o.IgnorarIdentidad, v => o.IgnorarIdentidad = v);
        yield return Si("Opciones de tabla e índice", "Ignorar incremento de identidad", "No comparar el incremento de las columnas IDENTITY.",
            () => o.IgnorarIncrementoDeIdentidad, v => o.IgnorarIncrementoDeIdentidad = v);
        yield return Si("Opciones de tabla e índice", "Ignorar grupo de archivos", "No comparar en qué grupo de archivos vive cada objeto.",
            () => o.IgnorarGrupoDeArchivos, v => o.IgnorarGrupoDeArchivos = v);
        yield return Si("Opciones de tabla e índice", "Ignorar rutas y tamaños de archivo", "No comparar la ubicación ni el tamaño de los archivos de la base.",
            () => o.IgnorarEspecificacionDeArchivos, v => o.IgnorarEspecificacionDeArchivos = v);

        yield return Si("Opciones de seguridad", "Ignorar permisos", "No comparar GRANT, DENY ni REVOKE.",
            () => o.IgnorarPermisos, v => o.IgnorarPermisos = v);
        yield return Si("Opciones de seguridad", "Ignorar usuarios y roles", "No comparar los usuarios, los roles ni sus membresías.",
            () => o.IgnorarUsuariosYRoles, v => o.IgnorarUsuariosYRoles = v);
        yield return Si("Opciones de seguridad", "Ignorar configuración de cifrado", "No comparar la ruta del proveedor criptográfico.",
            () => o.IgnorarConfiguracionDeCifrado, v => o.IgnorarConfiguracionDeCifrado = v);

        // These four switches decide whether the generated script drops objects that exist only in
        // the target. The grid shows the warning in the description but applies no extra
        // confirmation when the value is set.
        yield return Si("Qué eliminar del destino", "Eliminar objetos que no están en el origen", "PELIGROSO: genera DROP de todo lo que sobre en el destino.",
            () => o.EliminarObjetosQueNoEstanEnOrigen, v => o.EliminarObjetosQueNoEstanEnOrigen = v);
        yield return Si("Qué eliminar del destino", "Eliminar índices que no están en el origen", "Genera DROP INDEX de los índices que sobran en el destino.",
            () => o.EliminarIndicesQueNoEstanEnOrigen, v => o.EliminarIndicesQueNoEstanEnOrigen = v);
        yield return Si("Qué eliminar del destino", "Eliminar restricciones que no están en el origen", "Genera DROP CONSTRAINT de las restricciones que sobran en el destino.",
            () => o.EliminarRestriccionesQueNoEstanEnOrigen, v => o.EliminarRestriccionesQueNoEstanEnOrigen = v);
        yield return Si("Qué eliminar del destino", "Eliminar estadísticas que no están en el origen", "Genera DROP STATISTICS de las estadísticas que sobran en el destino.",
            () => o.EliminarEstadisticasQueNoEstanEnOrigen, v => o.EliminarEstadisticasQueNoEstanEnOrigen = v);

        // The advice to keep this switch on exists only in the description text. The row writes
        // whatever value the editor sends.
        yield return Si("Opciones del script", "Bloquear ante posible pérdida de datos", "Detiene el despliegue si un cambio puede truncar o borrar datos. Déjalo activado.",
            () => o.BloquearAntePerdidaDeDatos, v => o.BloquearAntePerdidaDeDatos = v);
        yield return Si("Opciones del script", "Script transaccional", "Envuelve los cambios en una transacción para poder revertirlos ante un error.",
            () => o.GenerarScriptsTransaccionales, v => o.GenerarScriptsTransaccionales = v);
        yield return Si("Opciones del script", "Verificar el despliegue", "Comprueba el plan antes de ejecutarlo y aborta si detecta un problema.",
            () => o.VerificarDespliegue, v => o.VerificarDespliegue = v);
        yield return Si("Opciones del script", "Permitir cambios incompatibles", "Permite desplegar entre versiones o ediciones distintas de SQL Server.",
            () => o.PermitirCambiosIncompatibles, v => o.PermitirCambiosIncompatibles = v);
        yield return Si("Opciones del script", "Nuevas restricciones sin validar", "Agrega las restricciones con NOCHECK, sin validar los datos que ya existen.",
            () => o.ScriptNuevasRestriccionesComoNoVerificadas, v => o.ScriptNuevasRestriccionesComoNoVerificadas = v);
    }

    /// <summary>Las opciones presentables de la comparación de datos, sobre el objeto vivo del flujo.</summary>
    public static IEnumerable<OptionItemViewModel> ParaDatos(DataCompareOptions o)
    {
        // Opciones de carga
        yield return Numero("Opciones de carga", "Tiempo de espera de comando", "Segundos máximos por comando. 0 = sin límite.",
            () => o.TiempoEsperaComando, v => o.TiempoEsperaComando = v);
        // Because Numero turns a value that is not an int into 0, an unreadable entry in this row
        // or in the timeout row becomes 0, which these descriptions define as no limit.
        yield return Numero("Opciones de carga", "Máximo de filas en memoria por tabla", "Tope de filas distintas que se guardan por tabla. 0 = sin límite.",
            () => o.MaximoFilasEnMemoriaPorTabla, v => o.MaximoFilasEnMemoriaPorTabla = v);
        yield return Si("Opciones de carga", "Guardar las filas iguales para mostrarlas", "Las filas idénticas dan contexto al revisar el resultado, pero no hacen falta para generar el script. Desactívalo para ahorrar memoria en tablas grandes.",
            () => o.ConservarFilasIguales, v => o.ConservarFilasIguales = v);

        // Opciones de comparación
        yield return Si("Opciones de comparación", "Ignorar mayúsculas en texto", "Tratar 'Juan' y 'JUAN' como iguales.",
            () => o.IgnorarMayusculasEnTexto, v => o.IgnorarMayusculasEnTexto = v);
        yield return Si("Opciones de comparación", "Ignorar espacios finales", "Tratar 'dato' y 'dato   ' como iguales.",
            () => o.IgnorarEspaciosFinales, v => o.IgnorarEspaciosFinales = v);
        yield return Si("Opciones de comparación", "Tratar vacío como nulo", "Tratar la cadena vacía y NULL como el mismo valor.",
            () => o.TratarVacioComoNulo, v => o.TratarVacioComoNulo = v);
        yield return Si("Opciones de comparación", "Excluir columnas rowversion", "No comparar las columnas timestamp / rowversion, que cambian en cada escritura.",
            () => o.ExcluirRowVersion, v => o.ExcluirRowVersion = v);
        yield return Si("Opciones de comparación", "Excluir columnas calculadas", "No comparar las columnas calculadas, que se derivan de otras.",
            () => o.ExcluirColumnasCalculadas, v => o.ExcluirColumnasCalculadas = v);

        // Rendimiento
        yield return Si("Rendimiento", "Modo rápido por bloques", "Compara primero resúmenes por bloque en el servidor y solo baja el detalle de los que difieren.",
            () => o.ModoRapidoPorBloques, v => o.ModoRapidoPorBloques = v);
        // Block size and the threshold on the next row are edited independently of the fast-mode
        // switch above. The grid checks no relation between the three values.
        yield return Numero("Rendimiento", "Filas por bloque", "Tamaño del bloque en el modo rápido.",
            () => o.TamanoBloque, v => o.TamanoBloque = v);
        yield return Numero("Rendimiento", "Umbral del modo rápido", "Número de filas a partir del cual se activa el modo rápido.",
            () => o.UmbralModoRapido, v => o.UmbralModoRapido = v);

        // Opciones del script
        yield return Si("Opciones del script", "Generar INSERT", "Incluir en el script las filas que solo están en el origen.",
            () => o.GenerarInsert, v => o.GenerarInsert = v);
        yield return Si("Opciones del script", "Generar UPDATE", "Incluir en el script las filas que existen en ambos lados pero difieren.",
            () => o.GenerarUpdate, v => o.GenerarUpdate = v);
        // This row enables deletes in the data script, and its description warns the user. Like
        // the other switches, it writes the editor value straight into o.
        yield return Si("Opciones del script", "Generar DELETE", "PELIGROSO: incluir en el script el borrado de las filas que solo están en el destino.",
            () => o.GenerarDelete, v => o.GenerarDelete = v);
        yield return Si("Opciones del script", "Usar transacción", "Envuelve el script en una transacción con reversión ante error.",
            () => o.UsarTransaccion, v => o.UsarTransaccion = v);
        yield return Si("Opciones del script", "Deshabilitar restricciones", "Deshabilita las llaves foráneas mientras se aplica el script y las vuelve a habilitar al final.",
            () => o.DeshabilitarRestricciones, v => o.DeshabilitarRestricciones = v);
        yield return Si("Opciones del script", "Usar IDENTITY_INSERT", "Emite SET IDENTITY_INSERT en las tablas con columna identity.",
            () => o.UsarIdentityInsert, v => o.UsarIdentityInsert = v);
        // This number is passed through unchanged and is only as valid as the value the editor
        // supplies.
        yield return Numero("Opciones del script", "Filas por lote", "Cada cuántas sentencias se emite un GO.",
            () => o.TamanoLoteScript, v => o.TamanoLoteScript = v);
    }

    /// <summary>
    /// Adapts a typed bool getter and setter to the row's untyped editor. The read lambda hands
    /// back the bool, and the write lambda sends true only when the incoming value is a boxed true.
    /// A boxed false, null or any value of another type writes false.
    /// </summary>
    private static OptionItemViewModel Si(string grupo, string nombre, string descripcion, Func<bool> leer, Action<bool> escribir)
        => new(grupo, nombre, descripcion, OptionEditor.Booleana, () => leer(),
               v => escribir(v is true), null);

    /// <summary>
    /// Adapts a typed int getter and setter to the numeric editor. For example, a boxed 30 writes
    /// 30, while null, a boxed long or the string "30" each fail the int pattern and write 0.
    /// </summary>
    private static OptionItemViewModel Numero(string grupo, string nombre, string descripcion, Func<int> leer, Action<int> escribir)
        => new(grupo, nombre, descripcion, OptionEditor.Numerica, () => leer(),
               v => escribir(v is int i ? i : 0), null);
}

using System.Text;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Progress;
using NorveDor.Core.Utils;

namespace NorveDor.DataCompare;

/// <summary>
/// Genera el script T-SQL que lleva los datos del destino a quedar igual que el origen a partir de una <see cref="DataCompareResult"/>.
/// Los valores se serializan como literales SQL identificados por columna, de modo que no dependen del orden de la consulta.
/// Las restricciones se deshabilitan solo mientras corre el script y se rehabilitan (y se validan) al terminar.
/// </summary>
public sealed class DataScriptGenerator : IDataScriptGenerator
{
    public Task<string> GenerateAsync(
        DataCompareResult resultado,
        DataCompareOptions opciones,
        IReadOnlyList<string>? ordenTablas = null,
        IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(resultado);
        ArgumentNullException.ThrowIfNull(opciones);

        var sb = new StringBuilder();
        EscribirEncabezado(sb, resultado, opciones);
        var tablas = Ordenar(resultado.Tablas, ordenTablas);

        if (opciones.UsarTransaccion)
        {
            // With XACT_ABORT ON, any runtime error rolls back the whole transaction. The guard
            // batches written by CerrarLote detect that rollback through @@TRANCOUNT.
            sb.AppendLine("SET XACT_ABORT ON;");
            sb.AppendLine("BEGIN TRANSACTION;");
            CerrarLote(sb, opciones);
            sb.AppendLine();
        }

        // Si el usuario quiere tocar el destino, las llaves foráneas estorban para DELETE/INSERT: se deshabilitan durante el script.
        if (opciones.DeshabilitarRestricciones)
        {
            sb.AppendLine("-- Se deshabilitan las llaves foráneas porque el usuario lo pidió.");
            sb.AppendLine("EXEC sp_MSforeachtable @command1 = 'ALTER TABLE ? NOCHECK CONSTRAINT ALL';");
            CerrarLote(sb, opciones);
            sb.AppendLine();
        }

        var total = tablas.Count;
        var actual = 0;

        // Primero los DELETE, en orden inverso al de las dependencias: los hijos antes que sus padres.
        foreach (var tabla in Enumerable.Reverse(tablas))
        {
            ct.ThrowIfCancellationRequested();
            if (!opciones.GenerarDelete) continue;
            EscribirDeletes(sb, tabla, opciones);
        }

        foreach (var tabla in tablas)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported only during the insert/update pass. actual counts the tables
            // already finished.
            progreso.Report("Generando script de datos", tabla.Configuracion.NombreDestino, actual, total);

            if (opciones.GenerarInsert)
                EscribirInserts(sb, tabla, opciones);
            if (opciones.GenerarUpdate)
                EscribirUpdates(sb, tabla, opciones);

            actual++;
        }

        if (opciones.DeshabilitarRestricciones)
        {
            sb.AppendLine("-- Se vuelven a habilitar y validar las llaves foráneas.");
            // WITH CHECK validates the existing rows, so this statement fails if the synchronized
            // data breaks a foreign key.
            sb.AppendLine("EXEC sp_MSforeachtable @command1 = 'ALTER TABLE ? WITH CHECK CHECK CONSTRAINT ALL';");
            CerrarLote(sb, opciones);
            sb.AppendLine();
        }

        if (opciones.UsarTransaccion)
        {
            sb.AppendLine("COMMIT TRANSACTION;");
            sb.AppendLine("GO");
            // Si un lote falló, los siguientes se compilaron sin ejecutarse: la sesión vuelve a ejecutar.
            sb.AppendLine("SET NOEXEC OFF;");
        }

        progreso.Report("Script de datos generado", $"{total} tablas");
        return Task.FromResult(sb.ToString());
    }

    private static void EscribirEncabezado(StringBuilder sb, DataCompareResult resultado, DataCompareOptions opciones)
    {
        sb.AppendLine("/*");
        sb.AppendLine("    Script de sincronización de datos generado por DravonixSQL Studio");
        sb.AppendLine("    Consultora Ejemplo");
        sb.AppendLine();
        sb.AppendLine($"    Origen:  {resultado.OrigenDescripcion}");
        sb.AppendLine($"    Destino: {resultado.DestinoDescripcion}");
        sb.AppendLine($"    Fecha:   {resultado.FechaComparacion:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine($"    Tablas con diferencias: {resultado.TablasConDiferencias}");
        sb.AppendLine($"    Filas con diferencias:  {resultado.TotalDiferencias}");
        sb.AppendLine();
        sb.AppendLine($"    INSERT: {(opciones.GenerarInsert ? "sí" : "no")} · UPDATE: {(opciones.GenerarUpdate ? "sí" : "no")} · DELETE: {(opciones.GenerarDelete ? "sí" : "no")}");
        sb.AppendLine();
        sb.AppendLine("    REVISA ESTE SCRIPT ANTES DE EJECUTARLO CONTRA EL DESTINO.");
        sb.AppendLine("*/");
        sb.AppendLine();

        // Tables whose difference list was truncated are listed in the header, because their
        // statements do not cover every row.
        var recortadas = resultado.Tablas.Where(t => t.ListaRecortada).ToList();
        if (recortadas.Count > 0)
        {
            sb.AppendLine("/*  ATENCIÓN: estas tablas superaron el tope de filas en memoria y el");
            sb.AppendLine("    script está incompleto. Sube el tope o filtra la comparación:");
            foreach (var tabla in recortadas)
                sb.AppendLine($"      - {tabla.Configuracion.NombreOrigen}");
            sb.AppendLine("*/");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Filas que están solo en el origen: hay que insertarlas en el destino.
    /// Cada sentencia lista sus columnas por nombre; así el script no se rompe si el destino ordena distinto.
    /// </summary>
    private static void EscribirInserts(StringBuilder sb, TableCompareResult tabla, DataCompareOptions opciones)
    {
        // Rows without source values cannot be inserted and are skipped.
        var filas = tabla.Diferencias.Where(d => d.Estado == DifferenceState.SoloEnOrigen && d.ValoresOrigen is not null).ToList();
        if (filas.Count == 0) return;

        var destino = SqlIdentifier.QuoteTwoPart(tabla.Configuracion.EsquemaDestino, tabla.Configuracion.TablaDestino);
        // Sin IDENTITY_INSERT la llave identity no se lista: el destino le asigna su propio valor.
        IReadOnlyList<string> llave = tabla.Configuracion.TieneIdentity && !opciones.UsarIdentityInsert ? [] : LlaveDe(tabla);
        var columnas = llave.Concat(tabla.ColumnasComparadas).ToList();
        var listaColumnas = string.Join(", ", columnas.Select(SqlIdentifier.Quote));

        sb.AppendLine($"-- {filas.Count} fila(s) solo en el origen → INSERT en {tabla.Configuracion.NombreDestino}");

        // La llave identity de una tabla normalmente no acepta valores explícitos. Si el usuario quiere conservarla, hay que encender IDENTITY_INSERT.
        var identity = opciones.UsarIdentityInsert && tabla.Configuracion.TieneIdentity;
        if (identity) sb.AppendLine($"SET IDENTITY_INSERT {destino} ON;");

        var enLote = 0;
        foreach (var fila in filas)
        {
            // The key values are taken only as far as the column list includes them. For example,
            // with key [Id] and compared columns [Nombre, Precio], each statement gets 3 values.
            // If Id is an identity and IDENTITY_INSERT is off, it gets 2, so values and columns
            // stay aligned.
            var valores = fila.Llave.Take(llave.Count).Concat(fila.ValoresOrigen!)
                .Select(SqlIdentifier.ToLiteral);
            sb.AppendLine($"INSERT INTO {destino} ({listaColumnas}) VALUES ({string.Join(", ", valores)});");
            // Math.Max keeps a zero or negative batch size from causing a modulo by zero. With a
            // size of 500, a GO is written after the 500th, 1000th, … statement.
            if (++enLote % Math.Max(1, opciones.TamanoLoteScript) == 0)
                CerrarLote(sb, opciones);
        }

        // SQL Server allows IDENTITY_INSERT ON for only one table per session. It must be turned
        // off before the next table's inserts.
        if (identity) sb.AppendLine($"SET IDENTITY_INSERT {destino} OFF;");

        // This closes whatever remains after the last full batch.
        CerrarLote(sb, opciones);
        sb.AppendLine();
    }

    /// <summary>Filas que difieren: se actualizan poniendo el valor que trae el origen.</summary>
    private static void EscribirUpdates(StringBuilder sb, TableCompareResult tabla, DataCompareOptions opciones)
    {
        var filas = tabla.Diferencias.Where(d => d.Estado == DifferenceState.Diferente && d.ValoresOrigen is not null).ToList();
        if (filas.Count == 0) return;

        var destino = SqlIdentifier.QuoteTwoPart(tabla.Configuracion.EsquemaDestino, tabla.Configuracion.TablaDestino);
        var llave = LlaveDe(tabla);

        sb.AppendLine($"-- {filas.Count} fila(s) distinta(s) → UPDATE en {tabla.Configuracion.NombreDestino}");

        var enLote = 0;
        foreach (var fila in filas)
        {
            // Si no se pudo determinar cuáles columnas difieren, se asignan todas.
            var indices = fila.ColumnasDistintas.Count > 0
                ? fila.ColumnasDistintas
                : Enumerable.Range(0, tabla.ColumnasComparadas.Count).ToList();

            var asignaciones = indices
                .Where(i => i >= 0 && i < tabla.ColumnasComparadas.Count)
                .Select(i => $"{SqlIdentifier.Quote(tabla.ColumnasComparadas[i])} = {SqlIdentifier.ToLiteral(fila.ValoresOrigen![i])}")
                .ToList();

            // A row with no valid assignment produces no statement.
            if (asignaciones.Count == 0) continue;

            var filtro = CondicionLlave(llave, fila.Llave);
            sb.AppendLine($"UPDATE {destino} SET {string.Join(", ", asignaciones)} WHERE {filtro};");

            if (++enLote % Math.Max(1, opciones.TamanoLoteScript) == 0)
                CerrarLote(sb, opciones);
        }

        CerrarLote(sb, opciones);
        sb.AppendLine();
    }

    /// <summary>Filas que solo están en el destino: se borran para que queden iguales al origen.</summary>
    private static void EscribirDeletes(StringBuilder sb, TableCompareResult tabla, DataCompareOptions opciones)
    {
        var filas = tabla.Diferencias.Where(d => d.Estado == DifferenceState.SoloEnDestino).ToList();
        if (filas.Count == 0) return;

        var destino = SqlIdentifier.QuoteTwoPart(tabla.Configuracion.EsquemaDestino, tabla.Configuracion.TablaDestino);
        var llave = LlaveDe(tabla);

        sb.AppendLine($"-- {filas.Count} fila(s) solo en el destino → DELETE en {tabla.Configuracion.NombreDestino}");

        var enLote = 0;
        foreach (var fila in filas)
        {
            var filtro = CondicionLlave(llave, fila.Llave);
            sb.AppendLine($"DELETE FROM {destino} WHERE {filtro};");
            if (++enLote % Math.Max(1, opciones.TamanoLoteScript) == 0)
                CerrarLote(sb, opciones);
        }

        CerrarLote(sb, opciones);
        sb.AppendLine();
    }

    /// <summary>
    /// Cierra un lote con GO. Dentro de la transacción, un lote de guarda hace que los siguientes solo se ejecuten
    /// si ella sigue abierta: con XACT_ABORT un error la revierte, y sin la guarda los lotes restantes se
    /// confirmarían uno a uno.
    /// </summary>
    private static void CerrarLote(StringBuilder sb, DataCompareOptions opciones)
    {
        sb.AppendLine("GO");
        if (!opciones.UsarTransaccion) return;
        // After a rollback @@TRANCOUNT is 0, so NOEXEC makes every later batch compile without
        // running, including the COMMIT. Without this guard, the statements after the failure
        // would run and be committed one by one.
        sb.AppendLine("IF @@TRANCOUNT = 0 SET NOEXEC ON;");
        sb.AppendLine("GO");
    }

    private static string CondicionLlave(IReadOnlyList<string> columnas, object?[] valores)
    {
        var partes = new List<string>(columnas.Count);
        // The loop pairs names with values only up to the shorter of the two lists.
        for (var i = 0; i < columnas.Count && i < valores.Length; i++)
        {
            var columna = SqlIdentifier.Quote(columnas[i]);
            // A NULL key needs IS NULL, because "= NULL" never matches a row.
            partes.Add(valores[i] is null
                ? $"{columna} IS NULL"
                : $"{columna} = {SqlIdentifier.ToLiteral(valores[i])}");
        }

        // With no key columns or no key values, the filter matches no rows. A DELETE or UPDATE
        // then affects nothing instead of the whole table.
        return partes.Count > 0 ? string.Join(" AND ", partes) : "1 = 0";
    }

    private static IReadOnlyList<string> LlaveDe(TableCompareResult tabla) => tabla.Configuracion.ColumnasLlave;

    /// <summary>
    /// Respeta el orden topológico que calculó el análisis, buscando cada tabla por su nombre de destino.
    /// Las tablas que no aparecen en el orden se agregan al final para no perder ninguna diferencia.
    /// </summary>
    private static List<TableCompareResult> Ordenar(
        IReadOnlyList<TableCompareResult> tablas,
        IReadOnlyList<string>? orden)
    {
        // Only tables that have differences and no comparison error produce statements.
        var conDato = tablas.Where(t => t.TotalDiferencias > 0 && t.Error is null).ToList();
        if (orden is null || orden.Count == 0) return conDato;

        var posicion = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < orden.Count; i++)
            posicion[orden[i]] = i;

        return conDato
            .OrderBy(t => posicion.TryGetValue(t.Configuracion.NombreDestino, out var p) ? p : int.MaxValue)
            .ToList();
    }
}

/*
 * Builds self-contained HTML report strings for three kinds of comparison result (schema, table
 * data and one master database against many target databases), and writes any such string to disk.
 * Each Build method follows the same order: a header from HtmlTemplate.Header, a row of summary
 * cards, a filterable summary table, collapsible detail blocks and, where a script is given, a
 * risk summary followed by the script. The private helpers return HTML fragments that the Build
 * methods append in sequence. The only instance state is a reusable DiffPlex side-by-side builder,
 * used by the schema diff blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DiffPlex;
using DiffPlex.DiffBuilder;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;
using NorveDor.Core.Models;
using NorveDor.Core.Security;

namespace NorveDor.Reports;

/// <summary>
/// Genera los informes de comparación como documentos HTML.
/// Soporta informes de esquema, de datos y multi-tenant.
/// </summary>
public sealed class HtmlReportGenerator : IReportGenerator
{
    /// <summary>
    /// Shared DiffPlex builder that BloqueDiff reuses for every object, so one diff engine serves
    /// the whole report.
    /// </summary>
    private readonly SideBySideDiffBuilder _constructorDiff =
        new SideBySideDiffBuilder(new Differ());

    /// <summary>
    /// Cap on the schema objects that get a side-by-side diff block, and on the rows listed per
    /// database in the multi-tenant detail.
    /// </summary>
    private const int MaximoDiffs = 300;

    /// <summary>
    /// Cap on the rows listed in each table's detail block in the data report; the rest are only
    /// counted in a note.
    /// </summary>
    private const int MaximoFilasDetalle = 500;

    /// <inheritdoc />
    public string BuildSchemaReport(
        SchemaComparisonResultModel resultado,
        string? script = null,
        bool incluirDiffs = true)
    {
        // A null result throws here, before any HTML is built.
        ArgumentNullException.ThrowIfNull(resultado);

        var resumen = resultado.Resumen;
        var sb = new StringBuilder();
        sb.Append(HtmlTemplate.Header(
            "Comparación de esquemas",
            resultado.Origen.Descripcion,
            resultado.Destino.Descripcion,
            resultado.FechaComparacion));

        sb.AppendLine("<main>");
        sb.AppendLine("<div class=\"tarjetas\">");
        sb.AppendLine(HtmlTemplate.Card("Iguales", resumen.Iguales, "igual"));
        sb.AppendLine(HtmlTemplate.Card("Solo en origen", resumen.SoloEnOrigen, "origen"));
        sb.AppendLine(HtmlTemplate.Card("Solo en destino", resumen.SoloEnDestino, "destino"));
        sb.AppendLine(HtmlTemplate.Card("Diferentes", resumen.Diferentes, "distinto"));
        // Counts differences at the destructive risk level across all differences, whether they
        // are included or not.
        var destructivas = resultado.Diferencias.Count(
            d => d.Riesgo == RiskLevel.Destructivo);
        // The destructive-changes card is added only when there is at least one, so a risk-free
        // comparison shows four cards.
        if (destructivas > 0)
        {
            sb.AppendLine(HtmlTemplate.Card("Cambios destructivos", destructivas, "riesgo"));
        }

        sb.AppendLine("</div>");

        // When the schemas are equivalent, only the equivalence note is shown; otherwise the
        // duration is shown with one decimal, e.g. 12.345 s becomes "12.3 s".
        sb.AppendLine(resumen.SonIguales
            ? "<p class=\"nota\">Los dos esquemas son equivalentes con las opciones usadas.</p>"
            : $"<p class=\"nota\">Duración de la comparación: " +
              $"{resultado.Duracion.TotalSeconds:0.0} s.</p>");

        // The engine messages section is written only when there is at least one message.
        if (resultado.Mensajes.Count > 0)
        {
            sb.AppendLine("<h2>Mensajes del motor de comparación</h2><ul>");
            foreach (var mensaje in resultado.Mensajes)
            {
                sb.AppendLine($"<li class=\"mono\">{HtmlTemplate.E(mensaje)}</li>");
            }

            sb.AppendLine("</ul>");
        }

        // ----- Tabla resumen de diferencias -----
        sb.AppendLine("<h2>Diferencias</h2>");
        // The filter bar builds its input ids from the table id, so the string passed here must
        // match the id attribute of the table below.
        sb.AppendLine(BarraFiltro("tabla-esquema"));
        sb.AppendLine("<div class=\"tabla-contenedor\">");
        sb.AppendLine("<table id=\"tabla-esquema\"><thead><tr>");
        sb.AppendLine("<th>Estado</th><th>Tipo</th><th>Esquema</th><th>Objeto</th>" +
                      "<th>Incluido</th><th>Riesgo</th>");
        sb.AppendLine("</tr></thead><tbody>");

        // Rows are sorted by the numeric order of the state enum, then by object type, then by
        // full name ignoring case under the current culture.
        foreach (var diferencia in resultado.Diferencias
                     .OrderBy(d => d.Estado)
                     .ThenBy(d => d.Tipo)
                     .ThenBy(d => d.NombreCompleto, StringComparer.CurrentCultureIgnoreCase))
        {
            // The data-estado attribute holds the enum member name, the same text BarraFiltro uses
            // as the option values of its state filter, which is how that filter can match rows.
            sb.AppendLine($"<tr data-estado=\"{diferencia.Estado}\">");
            sb.AppendLine($"<td>{HtmlTemplate.Pill(diferencia.Estado.DisplayName(), diferencia.Estado.ColorHex())}</td>");
            sb.AppendLine($"<td>{HtmlTemplate.E(diferencia.Tipo.DisplayName())}</td>");
            sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(diferencia.Esquema)}</td>");
            sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(diferencia.Nombre)}</td>");
            sb.AppendLine($"<td>{(diferencia.Incluido ? "Sí" : "No")}</td>");
            // A difference with no risk gets an empty cell, so the column count stays the same on
            // every row.
            sb.AppendLine(diferencia.Riesgo == RiskLevel.Ninguno
                ? "<td></td>"
                : $"<td>{HtmlTemplate.Pill(diferencia.Riesgo.DisplayName(), diferencia.Riesgo.ColorHex())} " +
                  $"<span class=\"nota\">{HtmlTemplate.E(diferencia.MotivoRiesgo)}</span></td>");
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table></div>");

        // The empty message is added after the closed table, so an empty comparison still shows
        // the table headers.
        if (resultado.Diferencias.Count == 0)
        {
            sb.AppendLine("<div class=\"vacio\">No hay diferencias que mostrar.</div>");
        }

        // ----- Detalle con diff para objetos distintos -----
        if (incluirDiffs)
        {
            // Only non-equal differences with a script on at least one side get a diff block,
            // taken in the list's own order, not the sorted table order, up to MaximoDiffs.
            var conDiferencia = resultado.Diferencias
                .Where(d => d.Estado != DifferenceState.Igual)
                .Where(d => !string.IsNullOrWhiteSpace(d.ScriptOrigen) ||
                            !string.IsNullOrWhiteSpace(d.ScriptDestino))
                .Take(MaximoDiffs)
                .ToList();

            if (conDiferencia.Count > 0)
            {
                sb.AppendLine("<h2>Detalle objeto por objeto</h2>");
                // The notice compares the count of all non-equal differences with the cap,
                // including those without scripts, so it depends on that count and not on the size
                // of conDiferencia.
                if (resultado.Diferencias.Count(
                        d => d.Estado != DifferenceState.Igual) > MaximoDiffs)
                {
                    sb.AppendLine("<p class=\"nota\">Se muestran los primeros " +
                                  $"{MaximoDiffs} objetos " +
                                  "para que el archivo no crezca demasiado.</p>");
                }

                foreach (var diferencia in conDiferencia)
                {
                    sb.AppendLine(BloqueDiff(diferencia));
                }
            }
        }

        // A null, empty or whitespace-only script leaves out the whole script section, including
        // the risk summary.
        if (!string.IsNullOrWhiteSpace(script))
        {
            sb.AppendLine("<h2>Script de sincronización</h2>");
            // The risk findings come before the script text, so they are read before the script
            // itself.
            sb.AppendLine(BloqueRiesgo(script));
            sb.AppendLine($"<div class=\"script\">{HtmlTemplate.E(script)}</div>");
        }

        sb.AppendLine("</main>");

        // The body built so far is passed to HtmlTemplate.Document together with the page title.
        return HtmlTemplate.Document(
            "Comparación de esquemas · DravonixSQL Studio",
            sb.ToString());
    }

    /// <inheritdoc />
    public string BuildDataReport(DataCompareResult resultado, string? script = null)
    {
        // A null result throws before any output is built.
        ArgumentNullException.ThrowIfNull(resultado);

        var sb = new StringBuilder();
        sb.Append(HtmlTemplate.Header(
            "Comparación de datos",
            resultado.OrigenDescripcion,
            resultado.DestinoDescripcion,
            resultado.FechaComparacion));

        sb.AppendLine("<main>");
        sb.AppendLine("<div class=\"tarjetas\">");
        // An empty style class is passed for the neutral total card.
        sb.AppendLine(HtmlTemplate.Card("Tablas comparadas", resultado.Tablas.Count, ""));
        sb.AppendLine(HtmlTemplate.Card("Tablas con diferencias",
            resultado.TablasConDiferencias, "distinto"));
        sb.AppendLine(HtmlTemplate.Card("Filas con diferencias",
            resultado.TotalDiferencias, "distinto"));
        // The error card is added only when at least one table failed.
        if (resultado.TablasConError > 0)
        {
            sb.AppendLine(HtmlTemplate.Card("Tablas con error",
                resultado.TablasConError, "riesgo"));
        }

        sb.AppendLine("</div>");
        sb.AppendLine($"<p class=\"nota\">Duración: " +
                      $"{resultado.Duracion.TotalSeconds:0.0} s.</p>");

        // ----- Resumen por tabla -----
        sb.AppendLine("<h2>Resumen por tabla</h2>");
        sb.AppendLine(BarraFiltro("tabla-datos", conEstado: false));
        sb.AppendLine("<div class=\"tabla-contenedor\">");
        sb.AppendLine("<table id=\"tabla-datos\"><thead><tr>");
        sb.AppendLine("<th>Tabla</th><th>Iguales</th><th>Distintas</th>" +
                      "<th>Solo en origen</th><th>Solo en destino</th><th>Estado</th>");
        sb.AppendLine("</tr></thead><tbody>");

        // Tables with the most differing rows come first.
        foreach (var tabla in resultado.Tablas
                     .OrderByDescending(t => t.TotalDiferencias))
        {
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(tabla.Configuracion.ToString())}</td>");
            sb.AppendLine($"<td>{tabla.FilasIguales:N0}</td>");
            sb.AppendLine($"<td>{tabla.FilasDistintas:N0}</td>");
            sb.AppendLine($"<td>{tabla.FilasSoloEnOrigen:N0}</td>");
            sb.AppendLine($"<td>{tabla.FilasSoloEnDestino:N0}</td>");

            // A table error takes precedence over its state, so a failed table shows the Error
            // pill with its message and never Igual or Diferente.
            if (tabla.Error is not null)
            {
                sb.AppendLine($"<td>{HtmlTemplate.Pill("Error", RiskLevel.Destructivo.ColorHex())} " +
                              $"<span class=\"nota\">{HtmlTemplate.E(tabla.Error)}</span></td>");
            }
            else
            {
                // Tables without an error are shown only as Igual or Diferente, based on
                // SonIguales.
                var estado = tabla.SonIguales ? DifferenceState.Igual : DifferenceState.Diferente;
                sb.AppendLine($"<td>{HtmlTemplate.Pill(estado.DisplayName(), estado.ColorHex())}</td>");
            }

            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table></div>");

        // ----- Detalle de filas por tabla -----
        var conDiferencias = resultado.Tablas.Where(t => t.Diferencias.Count > 0).ToList();
        // Only tables with at least one listed row difference get a detail block, in the original
        // table order.
        if (conDiferencias.Count > 0)
        {
            sb.AppendLine("<h2>Detalle de filas</h2>");
            foreach (var tabla in conDiferencias)
            {
                sb.AppendLine(BloqueFilas(tabla));
            }
        }

        if (!string.IsNullOrWhiteSpace(script))
        {
            sb.AppendLine("<h2>Script de sincronización de datos</h2>");
            sb.AppendLine(BloqueRiesgo(script));
            sb.AppendLine($"<div class=\"script\">{HtmlTemplate.E(script)}</div>");
        }

        sb.AppendLine("</main>");

        return HtmlTemplate.Document(
            "Comparación de datos · DravonixSQL Studio",
            sb.ToString());
    }

    /// <inheritdoc />
    public string BuildMultiTenantReport(MultiTenantResult resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);

        var sb = new StringBuilder();
        // The multi-tenant header uses the number of target databases as its second side, e.g. 12
        // bases gives "12 base(s) destino".
        sb.Append(HtmlTemplate.Header(
            "Comparación multi-tenant",
            resultado.MaestraDescripcion,
            $"{resultado.Bases.Count} base(s) destino",
            resultado.FechaComparacion));

        sb.AppendLine("<main>");
        sb.AppendLine("<div class=\"tarjetas\">");
        sb.AppendLine(HtmlTemplate.Card("Bases comparadas", resultado.Bases.Count, ""));
        sb.AppendLine(HtmlTemplate.Card("Al día", resultado.BasesAlDia, "igual"));
        sb.AppendLine(HtmlTemplate.Card("Desfasadas", resultado.BasesDesfasadas, "destino"));
        if (resultado.BasesConError > 0)
        {
            sb.AppendLine(HtmlTemplate.Card("Con error", resultado.BasesConError, "riesgo"));
        }

        sb.AppendLine("</div>");
        sb.AppendLine($"<p class=\"nota\">Duración total: " +
                      $"{resultado.Duracion.TotalSeconds:0.0} s.</p>");

        // ----- Matriz de bases -----
        sb.AppendLine("<h2>Matriz de bases</h2>");
        // No state filter is added here, because these rows carry no data-estado attribute.
        sb.AppendLine(BarraFiltro("tabla-multi", conEstado: false));
        sb.AppendLine("<div class=\"tabla-contenedor\">");
        sb.AppendLine("<table id=\"tabla-multi\"><thead><tr>");
        sb.AppendLine("<th>Base de datos</th><th>Estado</th><th>Diferencias</th>" +
                      "<th>Solo en maestra</th><th>Solo en la base</th><th>Distintos</th>" +
                      "<th>Duración</th><th>Detalle</th>");
        sb.AppendLine("</tr></thead><tbody>");

        // Databases with the most differences come first.
        foreach (var basedatos in resultado.Bases
                     .OrderByDescending(b => b.TotalDiferencias))
        {
            // The tenant state is turned into a label and a color by EstadoTenant.
            var (textoEstado, colorEstado) = EstadoTenant(basedatos.Estado);

            sb.AppendLine("<tr>");
            sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(basedatos.BaseDatos)}</td>");
            sb.AppendLine($"<td>{HtmlTemplate.Pill(textoEstado, colorEstado)}</td>");
            sb.AppendLine($"<td>{basedatos.TotalDiferencias:N0}</td>");
            sb.AppendLine($"<td>{basedatos.SoloEnMaestra:N0}</td>");
            sb.AppendLine($"<td>{basedatos.SoloEnTenant:N0}</td>");
            sb.AppendLine($"<td>{basedatos.Distintos:N0}</td>");
            sb.AppendLine($"<td>{basedatos.Duracion.TotalSeconds:0.0} s</td>");
            sb.AppendLine($"<td class=\"nota\">{HtmlTemplate.E(basedatos.Error)}</td>");
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table></div>");

        // ----- Detalle por base con diferencias -----
        var conDiferencias = resultado.Bases.Where(b => b.Diferencias.Count > 0).ToList();
        // Only databases with listed differences get a collapsible block.
        if (conDiferencias.Count > 0)
        {
            sb.AppendLine("<h2>Diferencias por base</h2>");
            foreach (var basedatos in conDiferencias)
            {
                sb.AppendLine("<details>");
                sb.AppendLine($"<summary>{HtmlTemplate.E(basedatos.BaseDatos)} " +
                              $"<span class=\"nota\">{basedatos.TotalDiferencias} " +
                              $"diferencia(s)</span></summary>");
                sb.AppendLine("<div><div class=\"tabla-contenedor\"><table><thead><tr>");
                sb.AppendLine("<th>Estado</th><th>Tipo</th><th>Objeto</th></tr></thead><tbody>");

                // At most MaximoDiffs differences are listed per database, and unlike the schema
                // report no note says when the list is cut.
                foreach (var diferencia in basedatos.Diferencias.Take(MaximoDiffs))
                {
                    sb.AppendLine("<tr>");
                    sb.AppendLine($"<td>{HtmlTemplate.Pill(diferencia.Estado.DisplayName(), diferencia.Estado.ColorHex())}</td>");
                    sb.AppendLine($"<td>{HtmlTemplate.E(diferencia.Tipo.DisplayName())}</td>");
                    sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(diferencia.NombreCompleto)}</td>");
                    sb.AppendLine("</tr>");
                }

                sb.AppendLine("</tbody></table></div></div></details>");
            }
        }

        sb.AppendLine("</main>");

        return HtmlTemplate.Document(
            "Comparación multi-tenant · DravonixSQL Studio",
            sb.ToString());
    }

    /// <inheritdoc />
    public async Task WriteAsync(
        string html,
        string ruta,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace-only path throws before any directory is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(ruta);

        // For a bare file name such as "informe.html" the directory part is empty, so nothing is
        // created and the file goes to the current directory; CreateDirectory does nothing when
        // the folder already exists.
        var carpeta = Path.GetDirectoryName(ruta);
        if (!string.IsNullOrEmpty(carpeta))
        {
            Directory.CreateDirectory(carpeta);
        }

        // UTF-8 sin BOM.
        await File.WriteAllTextAsync(ruta, html, new UTF8Encoding(false), ct)
            .ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Auxiliares de maquetación
    // ------------------------------------------------------------------

    /// <summary>Barra de filtro que invoca el script de filtrado de la tabla.</summary>
    private static string BarraFiltro(string idTabla, bool conEstado = true)
    {
        // Returns a search box, an optional state dropdown and a counter span, all with ids
        // derived from idTabla: "-texto", "-estado" and "-contador".
        var sb = new StringBuilder();
        sb.AppendLine("<div class=\"barra\">");
        // The inline handler calls dravonixFiltrar with the table id, the text input id and either
        // the dropdown id in quotes or the literal null when there is no dropdown.
        sb.AppendLine($"<input type=\"search\" id=\"{idTabla}-texto\" placeholder=\"Filtrar…\" " +
                      $"oninput=\"dravonixFiltrar('{idTabla}','{idTabla}-texto'," +
                      $"{(conEstado ? "'" + idTabla + "-estado'" : "null")})\">");
        // The dropdown and its handler are added only when conEstado is true; the data and
        // multi-tenant tables pass false.
        if (conEstado)
        {
            sb.AppendLine($"<select id=\"{idTabla}-estado\" " +
                          $"onchange=\"dravonixFiltrar('{idTabla}','{idTabla}-texto','{idTabla}-estado')\">");
            sb.AppendLine("<option value=\"\">Todos los estados</option>");
            // One option per DifferenceState member, with the enum name as its value and the
            // display name as its label, after an empty-valued option meaning all states.
            foreach (var estado in Enum.GetValues<DifferenceState>())
            {
                sb.AppendLine($"<option value=\"{estado}\">{HtmlTemplate.E(estado.DisplayName())}</option>");
            }

            sb.AppendLine("</select>");
        }

        // An empty span with a known id, kept for a count of shown rows.
        sb.AppendLine($"<span class=\"nota\" id=\"{idTabla}-contador\"></span>");
        sb.AppendLine("</div>");
        return sb.ToString();
    }

    /// <summary>Bloque &lt;details&gt; con el diff side-by-side de un objeto.</summary>
    private string BloqueDiff(SchemaDifference diferencia)
    {
        // Builds a closed details block whose summary shows the state, full name, type and, when
        // there is one, the risk pill.
        var sb = new StringBuilder();
        sb.AppendLine("<details>");
        sb.AppendLine("<summary>");
        sb.AppendLine(HtmlTemplate.Pill(diferencia.Estado.DisplayName(), diferencia.Estado.ColorHex()));
        sb.AppendLine($"<span class=\"mono\">{HtmlTemplate.E(diferencia.NombreCompleto)}</span>");
        sb.AppendLine($"<span class=\"nota\">{HtmlTemplate.E(diferencia.Tipo.DisplayName())}</span>");
        if (diferencia.Riesgo != RiskLevel.Ninguno)
        {
            sb.AppendLine(HtmlTemplate.Pill(diferencia.Riesgo.DisplayName(), diferencia.Riesgo.ColorHex()));
        }

        sb.AppendLine("</summary>");

        // Lado izquierdo = destino (lo que está hoy), derecho = origen (lo deseado).
        var diff = _constructorDiff.BuildDiffModel(
            diferencia.ScriptDestino ?? string.Empty,
            diferencia.ScriptOrigen ?? string.Empty);

        // The null-coalesced scripts above ensure the diff builder always gets strings, so an
        // object present on only one side shows as wholly added or removed.
        sb.AppendLine("<div><div class=\"diff\">");
        // The old text of the diff model is the destination script and the new text is the origin
        // script, matching the panel titles.
        sb.AppendLine(PanelDiff("Destino (actual)", diff.OldText.Lines));
        sb.AppendLine(PanelDiff("Origen (deseado)", diff.NewText.Lines));
        sb.AppendLine("</div></div></details>");
        return sb.ToString();
    }

    /// <summary>
    /// Renders one side of the diff as a titled panel with one div per line inside a pre element.
    /// </summary>
    private static string PanelDiff(string titulo, IReadOnlyList<DiffPlex.DiffBuilder.Model.DiffPiece> lineas)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<div class=\"panel\">");
        sb.AppendLine($"<h4>{HtmlTemplate.E(titulo)}</h4>");
        sb.AppendLine("<pre>");
        foreach (var linea in lineas)
        {
            // Each DiffPlex change type maps to a CSS class; padding lines that keep both sides
            // aligned get the empty-line class, and unchanged lines get the plain one.
            var clase = linea.Type switch
            {
                DiffPlex.DiffBuilder.Model.ChangeType.Inserted => "linea agregada",
                DiffPlex.DiffBuilder.Model.ChangeType.Deleted => "linea quitada",
                DiffPlex.DiffBuilder.Model.ChangeType.Modified => "linea agregada",
                DiffPlex.DiffBuilder.Model.ChangeType.Imaginary => "linea vacia",
                _ => "linea"
            };
            // The line text is passed through HtmlTemplate.E before it is put into the div.
            sb.AppendLine($"<div class=\"{clase}\">{HtmlTemplate.E(linea.Text)}</div>");
        }

        sb.AppendLine("</pre></div>");
        return sb.ToString();
    }

    /// <summary>Bloque &lt;details&gt; con el detalle de filas de una tabla.</summary>
    private static string BloqueFilas(TableCompareResult tabla)
    {
        // Builds a closed details block listing a table's differing rows, with one column per
        // compared column after the state and key columns.
        var sb = new StringBuilder();
        sb.AppendLine("<details>");
        sb.AppendLine($"<summary><span class=\"mono\">{HtmlTemplate.E(tabla.Configuracion.ToString())}</span> " +
                      $"<span class=\"nota\">{tabla.TotalDiferencias} fila(s) con diferencias</span></summary>");
        sb.AppendLine("<div>");
        // The trimmed-list note refers to the limit on rows held by the comparison, which is
        // separate from the MaximoFilasDetalle display limit below.
        if (tabla.ListaRecortada)
        {
            sb.AppendLine("<p class=\"nota\">La lista está recortada por el tope de filas en memoria.</p>");
        }

        sb.AppendLine("<div class=\"tabla-contenedor\"><table><thead><tr>");
        sb.AppendLine("<th>Estado</th><th>Llave</th>");
        // Column headers follow the order of ColumnasComparadas, and the value lists are read by
        // the same index.
        foreach (var columna in tabla.ColumnasComparadas)
        {
            sb.AppendLine($"<th>{HtmlTemplate.E(columna)}</th>");
        }

        sb.AppendLine("</tr></thead><tbody>");

        // Only the first MaximoFilasDetalle rows are rendered; the note after the table reports
        // the rest.
        foreach (var fila in tabla.Diferencias.Take(MaximoFilasDetalle))
        {
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{HtmlTemplate.Pill(fila.Estado.DisplayName(), fila.Estado.ColorHex())}</td>");
            sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(fila.LlaveTexto)}</td>");

            // The loop runs over the compared column count, not over the value lists, so a shorter
            // value list yields empty cells through Valor.
            for (var i = 0; i < tabla.ColumnasComparadas.Count; i++)
            {
                // ColumnasDistintas holds column indexes, so index i checks the same column as the
                // header at position i.
                var esDistinta = fila.ColumnasDistintas.Contains(i);
                var valorOrigen = Valor(fila.ValoresOrigen, i);
                var valorDestino = Valor(fila.ValoresDestino, i);
                string celda;

                // Rows that exist on only one side show that side's values, since the other side
                // has none.
                if (fila.Estado == DifferenceState.SoloEnOrigen)
                {
                    celda = HtmlTemplate.E(valorOrigen);
                }
                else if (fila.Estado == DifferenceState.SoloEnDestino)
                {
                    celda = HtmlTemplate.E(valorDestino);
                }
                else
                {
                    // For rows on both sides, a differing column shows destination then origin,
                    // e.g. "10 → 12"; a matching column shows only the origin value.
                    celda = esDistinta
                        ? $"<span class=\"quitada\">{HtmlTemplate.E(valorDestino)}</span> → " +
                          $"<span class=\"agregada\">{HtmlTemplate.E(valorOrigen)}</span>"
                        : HtmlTemplate.E(valorOrigen);
                }

                sb.AppendLine($"<td class=\"mono\">{celda}</td>");
            }

            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table></div>");
        // The note appears only when rows were left out, e.g. 742 differences gives "first 500
        // rows of 742".
        if (tabla.Diferencias.Count > MaximoFilasDetalle)
        {
            sb.AppendLine($"<p class=\"nota\">Se muestran las primeras {MaximoFilasDetalle} filas " +
                          $"de {tabla.Diferencias.Count}.</p>");
        }

        sb.AppendLine("</div></details>");
        return sb.ToString();
    }

    /// <summary>Resumen de los hallazgos del analizador de riesgo de un script.</summary>
    private static string BloqueRiesgo(string script)
    {
        // The script is analyzed each time the block is built, and the findings decide which of
        // the two outputs is returned.
        var hallazgos = RiskAnalyzer.Analyze(script);
        // With no findings, a short note is returned instead of a table.
        if (hallazgos.Count == 0)
        {
            return "<p class=\"nota\">El analizador no encontró cambios destructivos en el script.</p>";
        }

        var sb = new StringBuilder();
        // Findings at the destructive level are counted as critical and all others as warnings,
        // e.g. 5 findings with 2 destructive give "2 … y 3 advertencia(s)".
        var criticos = hallazgos.Count(h => h.Nivel == RiskLevel.Destructivo);
        sb.AppendLine("<details open>");
        sb.AppendLine($"<summary>{HtmlTemplate.Pill("Revisar antes de aplicar", RiskLevel.Destructivo.ColorHex())} " +
                      $"<span class=\"nota\">{criticos} cambio(s) destructivo(s) y " +
                      $"{hallazgos.Count - criticos} advertencia(s)</span></summary>");
        sb.AppendLine("<div><div class=\"tabla-contenedor\"><table><thead><tr>");
        sb.AppendLine("<th>Línea</th><th>Nivel</th><th>Categoría</th><th>Descripción</th><th>Fragmento</th>");
        sb.AppendLine("</tr></thead><tbody>");

        // Findings are sorted by risk level from the highest enum value down, then by line number.
        foreach (var hallazgo in hallazgos
                     .OrderByDescending(h => h.Nivel)
                     .ThenBy(h => h.NumeroLinea))
        {
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{hallazgo.NumeroLinea}</td>");
            sb.AppendLine($"<td>{HtmlTemplate.Pill(hallazgo.Nivel.DisplayName(), hallazgo.Nivel.ColorHex())}</td>");
            sb.AppendLine($"<td>{HtmlTemplate.E(hallazgo.Categoria)}</td>");
            sb.AppendLine($"<td>{HtmlTemplate.E(hallazgo.Descripcion)}</td>");
            sb.AppendLine($"<td class=\"mono\">{HtmlTemplate.E(hallazgo.Fragmento)}</td>");
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table></div></div></details>");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the value at an index as text for one table cell, telling a missing value apart from
    /// a database null.
    /// </summary>
    private static string Valor(IReadOnlyList<object?> valores, int indice)
    {
        // A null list or an index past its end returns an empty string, e.g. index 3 of a list
        // with 3 values gives "".
        if (valores is null || indice >= valores.Count)
        {
            return string.Empty;
        }

        // A null element is shown as the text "NULL", e.g. [5, null] at index 1 gives "NULL"; any
        // other value uses its ToString.
        return valores[indice]?.ToString() ?? "NULL";
    }

    /// <summary>
    /// Maps each tenant state to a label and a pill color; known states reuse the difference or
    /// risk colors where one fits, and any other value is shown as "Pendiente" in grey.
    /// </summary>
    private static (string Texto, string Color) EstadoTenant(TenantState estado) => estado switch
    {
        TenantState.AlDia => ("Al día", DifferenceState.Igual.ColorHex()),
        TenantState.Desfasada => ("Desfasada", DifferenceState.SoloEnDestino.ColorHex()),
        TenantState.Error => ("Error", RiskLevel.Destructivo.ColorHex()),
        TenantState.Cancelada => ("Cancelada", "#9E9E9E"),
        TenantState.Comparando => ("Comparando", "#2196F3"),
        _ => ("Pendiente", "#9E9E9E")
    };
}

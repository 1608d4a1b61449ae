/*
 * Produces self-contained HTML report pages with all styling and script embedded. Callers build
 * body markup from Header, Card and Pill, then pass it to Document, which adds the head, the
 * footer and the filter script around it. E escapes every piece of interpolated text along the
 * way. The class keeps no state: the CSS and script are constants, and each method returns a new
 * string.
 */
using System;
using System.Text;

namespace NorveDor.Reports;

/// <summary>
/// Plantilla HTML compartida: estilos, script de filtrado y componentes reutilizables.
/// Todo el HTML sale escapado y sin dependencias externas (CSS y JS embebidos).
/// </summary>
internal static class HtmlTemplate
{
    /// <summary>
    /// The colours are defined once as custom properties in :root. The dark-scheme media query
    /// redefines the same names, so every rule below uses var() and switches theme without being
    /// duplicated. The modifiers .tarjeta.igual, .origen, .destino, .distinto and .riesgo are the
    /// class names Card expects in its clase argument.
    /// </summary>
    public const string Css = @":root {
  --fondo: #ffffff;
  --fondo-alt: #f6f7f9;
  --fondo-tarjeta: #ffffff;
  --texto: #1b1f24;
  --texto-suave: #5b6673;
  --borde: #dfe3e8;
  --acento: #1565c0;
  --igual: #2e7d32;
  --origen: #1976d2;
  --destino: #ef6c00;
  --distinto: #8e24aa;
  --riesgo: #c62828;
  --agregado-fondo: #e6f4ea;
  --quitado-fondo: #fdecea;
  --mono: ui-monospace, ""Cascadia Mono"", Consolas, ""Courier New"", monospace;
}
@media (prefers-color-scheme: dark) {
  :root {
    --fondo: #16191d;
    --fondo-alt: #1d2126;
    --fondo-tarjeta: #21262c;
    --texto: #e6e9ed;
    --texto-suave: #9aa4b1;
    --borde: #333a42;
    --acento: #64b5f6;
    --igual: #66bb6a;
    --origen: #64b5f6;
    --destino: #ffb74d;
    --distinto: #ce93d8;
    --riesgo: #ef5350;
    --agregado-fondo: #1e3326;
    --quitado-fondo: #3a2222;
  }
}
* { box-sizing: border-box; }
body {
  margin: 0; padding: 0 0 48px;
  background: var(--fondo); color: var(--texto);
  font-family: ""Segoe UI"", system-ui, -apple-system, sans-serif;
  font-size: 14px; line-height: 1.5;
}
header {
  background: var(--fondo-alt);
  border-bottom: 1px solid var(--borde);
  padding: 20px 24px;
}
header h1 { margin: 0 0 4px; font-size: 20px; font-weight: 600; }
header .marca { color: var(--texto-suave); font-size: 12px; }
main { padding: 20px 24px; max-width: 1400px; margin: 0 auto; }
h2 { font-size: 16px; margin: 28px 0 12px; font-weight: 600; }
.extremos {
  display: flex; flex-wrap: wrap; gap: 12px; margin-top: 12px;
  font-family: var(--mono); font-size: 12px;
}
.extremos span {
  background: var(--fondo-tarjeta); border: 1px solid var(--borde);
  border-radius: 6px; padding: 6px 10px;
}
.tarjetas { display: flex; flex-wrap: wrap; gap: 12px; margin: 16px 0 4px; }
.tarjeta {
  background: var(--fondo-tarjeta); border: 1px solid var(--borde);
  border-left: 4px solid var(--acento); border-radius: 8px;
  padding: 12px 16px; min-width: 150px;
}
.tarjeta .valor { font-size: 24px; font-weight: 600; }
.tarjeta .etiqueta { color: var(--texto-suave); font-size: 12px; }
.tarjeta.igual { border-left-color: var(--igual); }
.tarjeta.origen { border-left-color: var(--origen); }
.tarjeta.destino { border-left-color: var(--destino); }
.tarjeta.distinto { border-left-color: var(--distinto); }
.tarjeta.riesgo { border-left-color: var(--riesgo); }
.barra { display: flex; gap: 8px; align-items: center; margin: 12px 0; flex-wrap: wrap; }
input[type=search], select {
  background: var(--fondo-tarjeta); color: var(--texto);
  border: 1px solid var(--borde); border-radius: 6px;
  padding: 6px 10px; font-size: 13px; font-family: inherit;
}
input[type=search] { min-width: 260px; }
table { width: 100%; border-collapse: collapse; font-size: 13px; }
th, td {
  text-align: left; padding: 7px 10px;
  border-bottom: 1px solid var(--borde); vertical-align: top;
}
th {
  background: var(--fondo-alt); font-weight: 600;
  position: sticky; top: 0; z-index: 1;
}
tbody tr:nth-child(even) { background: var(--fondo-alt); }
.tabla-contenedor { overflow-x: auto; border: 1px solid var(--borde); border-radius: 8px; }
.pastilla {
  display: inline-block; padding: 1px 8px; border-radius: 10px;
  font-size: 11px; font-weight: 600; color: #fff; white-space: nowrap;
}
.mono { font-family: var(--mono); font-size: 12px; }
.nota { color: var(--texto-suave); font-size: 12px; margin: 8px 0; }
details {
  border: 1px solid var(--borde); border-radius: 8px;
  margin-bottom: 10px; background: var(--fondo-tarjeta);
}
details > summary {
  cursor: pointer; padding: 10px 14px; font-weight: 600;
  display: flex; gap: 10px; align-items: center;
}
details > div { padding: 0 14px 14px; }
.diff { display: grid; grid-template-columns: 1fr 1fr; gap: 10px; }
.diff .panel {
  border: 1px solid var(--borde); border-radius: 6px;
  overflow: auto; max-height: 420px; background: var(--fondo);
}
.diff .panel h4 {
  margin: 0; padding: 6px 10px; font-size: 12px;
  background: var(--fondo-alt); border-bottom: 1px solid var(--borde);
  position: sticky; top: 0;
}
.diff pre { margin: 0; font-family: var(--mono); font-size: 12px; }
.diff .linea { padding: 0 10px; white-space: pre-wrap; word-break: break-word; }
.diff .agregada { background: var(--agregado-fondo); }
.diff .quitada { background: var(--quitado-fondo); }
.diff .vacia { background: repeating-linear-gradient(
    45deg, transparent, transparent 6px, var(--borde) 6px, var(--borde) 7px);
  min-height: 1.5em; }
.script {
  background: var(--fondo-alt); border: 1px solid var(--borde);
  border-radius: 8px; padding: 12px; overflow: auto; max-height: 600px;
  font-family: var(--mono); font-size: 12px; white-space: pre;
}
.vacio { color: var(--texto-suave); padding: 24px; text-align: center; }
footer {
  margin-top: 32px; padding: 16px 24px;
  color: var(--texto-suave); font-size: 12px;
  border-top: 1px solid var(--borde);
}
@media (max-width: 900px) { .diff { grid-template-columns: 1fr; } }
@media print {
  details { break-inside: avoid; }
  details[open] > div { display: block; }
  th { position: static; }
}";

    /// <summary>
    /// The filter hides each row of the table's first tbody that fails either test and counts the
    /// rows left visible. The text test is a case-insensitive substring match on the row's whole
    /// textContent. The state test compares the row's data-estado attribute exactly with the
    /// selected value. An empty search box or empty selection matches every row. The count is
    /// written to an element whose id is the table id plus "-contador", if that element exists.
    /// </summary>
    public const string Script = @"function dravonixFiltrar(idTabla, idTexto, idEstado) {
  var tabla = document.getElementById(idTabla);
  if (!tabla) { return; }
  var texto = (document.getElementById(idTexto).value || '').toLowerCase();
  var estado = idEstado ? document.getElementById(idEstado).value : '';
  var filas = tabla.tBodies[0].rows;
  var visibles = 0;
  for (var i = 0; i < filas.length; i++) {
    var fila = filas[i];
    var coincideTexto = !texto || fila.textContent.toLowerCase().indexOf(texto) >= 0;
    var coincideEstado = !estado || fila.getAttribute('data-estado') === estado;
    var visible = coincideTexto && coincideEstado;
    fila.style.display = visible ? '' : 'none';
    if (visible) { visibles++; }
  }
  var contador = document.getElementById(idTabla + '-contador');
  if (contador) { contador.textContent = visibles + ' fila(s) visibles'; }
}";

    /// <summary>Escapa texto para HTML. Nunca se inserta texto del paquete sin pasar por aquí.</summary>
    public static string E(string? texto)
    {
        // A null or empty input returns an empty string, so nullable values can be passed straight
        // in.
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        // The 16 extra characters give the builder some headroom, because each escaped character
        // grows to between four and six characters.
        var b = new StringBuilder(texto.Length + 16);
        foreach (var c in texto)
        {
            // Both quote characters are escaped, so the result can sit in element text or in a
            // single- or double-quoted attribute. For example, a<b & "c" becomes a&lt;b &amp;
            // &quot;c&quot;.
            switch (c)
            {
                case '&': b.Append("&amp;"); break;
                case '<': b.Append("&lt;"); break;
                case '>': b.Append("&gt;"); break;
                case '"': b.Append("&quot;"); break;
                case '\'': b.Append("&#39;"); break;
                default: b.Append(c); break;
            }
        }
        return b.ToString();
    }

    /// <summary>Envuelve el contenido en el documento completo, con script de filtrado incluido.</summary>
    public static string Document(string titulo, string contenido)
    {
        // The title is escaped, but contenido is inserted exactly as given. It must therefore
        // already be finished markup, built with E and the fragment helpers.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"es\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine($"<title>{E(titulo)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(Css);
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        // Append rather than AppendLine is used because contenido is raw HTML and may already end
        // with its own line break.
        sb.Append(contenido);
        sb.AppendLine("<footer>");
        sb.AppendLine("Generado por <strong>DravonixSQL Studio</strong> · Lumen Data Partners · ");
        // The footer stamp is read from the local clock when Document runs. It is not the fecha
        // passed to Header, so the two times on a page can differ.
        sb.AppendLine(E(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        sb.AppendLine("</footer>");
        // The script comes after all the content. It only defines the filter function, which the
        // page's controls call by name with their element ids.
        sb.AppendLine("<script>");
        sb.AppendLine(Script);
        sb.AppendLine("</script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Header builds the top banner. Every caller-supplied value, including the formatted fecha, is
    /// escaped. The date is formatted with fecha's own offset, not converted to local time.
    /// </summary>
    public static string Header(string titulo, string origen, string destino, DateTimeOffset fecha)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<header>");
        sb.AppendLine($"<h1>{E(titulo)}</h1>");
        sb.AppendLine("<div class=\"marca\">DravonixSQL Studio · Lumen Data Partners</div>");
        sb.AppendLine("<div class=\"extremos\">");
        sb.AppendLine($"<span><strong>Origen:</strong> {E(origen)}</span>");
        sb.AppendLine($"<span><strong>Destino:</strong> {E(destino)}</span>");
        sb.AppendLine($"<span><strong>Fecha:</strong> {E(fecha.ToString("yyyy-MM-dd HH:mm:ss"))}</span>");
        sb.AppendLine("</div>");
        sb.AppendLine("</header>");
        return sb.ToString();
    }

    /// <summary>
    /// Card shows valor's ToString text above the label, so valor must not be null. clase is
    /// written into the class attribute as given. An empty clase keeps the default accent border,
    /// while "riesgo" gives a red border. For example, Card("Tablas", 12, "riesgo") shows a large
    /// 12 over "Tablas".
    /// </summary>
    public static string Card(string etiqueta, object valor, string clase = "")
        => $"<div class=\"tarjeta {clase}\"><div class=\"valor\">{E(valor.ToString())}</div>" +
           $"<div class=\"etiqueta\">{E(etiqueta)}</div></div>";

    /// <summary>
    /// The colour is escaped and used as the inline background of the pill. The text colour is
    /// fixed to white by the pastilla class, so colorHex should be dark enough to keep the label
    /// readable.
    /// </summary>
    public static string Pill(string texto, string colorHex)
        => $"<span class=\"pastilla\" style=\"background:{E(colorHex)}\">{E(texto)}</span>";
}

/*
 * Builds the schema comparison screen in code as a four-row grid: toolbar, connection header, a
 * body with the result grid above a tabbed detail pane, and a status bar. Every control takes its
 * data from bindings to property and command names resolved against the inherited data context, so
 * the view keeps no state beyond the detail template it registers in Resources.
 * InitializeComponent must add that template before BuildBody runs, because DetailTab reads it by
 * key while building the tabs. Row and column placement is set by Grid.SetRow and Grid.SetColumn
 * inside each builder, not by the order children are added.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorveDor.App.Controls;

namespace NorveDor.App.Views;

/// <summary>
/// Pantalla de comparación de esquemas: pestaña nueva sobre una conexión origen y
/// una destino, con la comparación y su script de cambio.
/// </summary>
public partial class SchemaCompareView : UserControl
{
    /// <summary>
    /// Registers "PlantillaDetalle" first because BuildBody, called below, looks it up through
    /// DetailTab; swapping these steps would leave the detail tabs without their template.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.Add("PlantillaDetalle", CreateDetailTemplate());

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        root.Children.Add(BuildToolbar());
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildBody());
        root.Children.Add(BuildStatusBar());
        Content = root;
    }

    /// <summary>
    /// Lays out commands in column 0 and filters in column 2, with the star column 1 taking the
    /// spare width so the filters are pushed to the right edge.
    /// </summary>
    private static Border BuildToolbar()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(actions, 0);

        // Enabled only when HayResultado is true, since there is nothing to script before a
        // comparison has produced rows.
        var script = new Button { Content = IconLabel("📜", "Script", FontWeight.SemiBold) };
        script.Bind(Button.CommandProperty, new Binding("GenerarScriptCommand"));
        script.Bind(Button.IsEnabledProperty, new Binding("HayResultado"));
        actions.Children.Add(script);

        var refresh = new Button { Content = IconLabel("🔄", "Refrescar") };
        refresh.Bind(Button.CommandProperty, new Binding("CompararCommand"));
        // Bound to NoEstaOcupado so a comparison cannot be restarted while one is running; Cancel
        // below uses the opposite flag, EstaOcupado.
        refresh.Bind(Button.IsEnabledProperty, new Binding("NoEstaOcupado"));
        actions.Children.Add(refresh);

        var snapshot = new Button { Content = IconLabel("🗃\uFE0F", "Snapshot") };
        snapshot.Bind(Button.CommandProperty, new Binding("CrearSnapshotCommand"));
        actions.Children.Add(snapshot);

        var report = new Button { Content = "Reporte" };
        report.Bind(Button.CommandProperty, new Binding("ExportarReporteCommand"));
        report.Bind(Button.IsEnabledProperty, new Binding("HayResultado"));
        actions.Children.Add(report);

        actions.Children.Add(new Separator());

        var checkAll = new Button { Content = "Todo" };
        checkAll.Bind(Button.CommandProperty, new Binding("MarcarTodoCommand"));
        ToolTip.SetTip(checkAll, "Marcar todos los objetos visibles");
        actions.Children.Add(checkAll);

        var uncheckAll = new Button { Content = "Nada" };
        uncheckAll.Bind(Button.CommandProperty, new Binding("DesmarcarTodoCommand"));
        ToolTip.SetTip(uncheckAll, "Desmarcar todos los objetos visibles");
        actions.Children.Add(uncheckAll);

        actions.Children.Add(new Separator());

        // A toggle rather than a command, so its checked state is what PermitirEliminar holds and
        // decides whether the generated script may drop objects that exist only in the
        // destination.
        var allowDrop = new ToggleButton { Content = IconLabel("⚠\uFE0F", "Permitir eliminar") };
        allowDrop.Bind(ToggleButton.IsCheckedProperty, new Binding("PermitirEliminar"));
        ToolTip.SetTip(allowDrop, "Permite que el script incluya DROP de lo que sobra en el destino");
        actions.Children.Add(allowDrop);

        var cancel = new Button { Content = "Cancelar" };
        cancel.Bind(Button.CommandProperty, new Binding("CancelarCommand"));
        // Hidden unless EstaOcupado is true, so it appears exactly while the progress bar in the
        // status bar is shown.
        cancel.Bind(Button.IsVisibleProperty, new Binding("EstaOcupado"));
        actions.Children.Add(cancel);

        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(filters, 2);

        // Writes the typed text into Filtro, which drives the search over the rows.
        var search = new TextBox { Width = 220, Watermark = "Buscar objeto…" };
        search.Bind(TextBox.TextProperty, new Binding("Filtro"));
        filters.Children.Add(search);

        // Each pill formats one summary counter with its StringFormat, e.g. Resumen.SoloEnOrigen =
        // 3 with "→ {0}" shows "→ 3"; the colour key is the one the header uses for the matching
        // side.
        filters.Children.Add(Pill("ColorSoloOrigen", "Solo en origen: hay que crearlos en el destino", "Resumen.SoloEnOrigen", "→ {0}"));
        filters.Children.Add(Pill("ColorDiferente", "Diferentes", "Resumen.Diferentes", "≠ {0}"));
        filters.Children.Add(Pill("ColorSoloDestino", "Solo en destino: sobran en el destino", "Resumen.SoloEnDestino", "← {0}"));
        filters.Children.Add(Pill("ColorIgual", "Iguales", "Resumen.Iguales", "= {0}"));

        // Shows TextoSeleccion, the view model's text about the marked rows, at reduced opacity
        // next to the counters.
        var marked = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Opacity = 0.8 };
        marked.Bind(TextBlock.TextProperty, new Binding("TextoSeleccion"));
        filters.Children.Add(marked);

        var toolbar = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { actions, filters }
            }
        };
        toolbar.Classes.Add("barraHerramientas");
        Grid.SetRow(toolbar, 0);
        return toolbar;
    }

    /// <summary>
    /// Columns "Auto,*,Auto,Auto,Auto,*,Auto" put the title in 0, source in 2, arrow in 3, target
    /// in 4 and the visibility checks in 6; the two star columns split leftover width equally, so
    /// the source-arrow-target group floats between title and checks.
    /// </summary>
    private static Border BuildHeader()
    {
        var title = new TextBlock
        {
            Text = "Comparación de esquemas",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);

        // Right-aligned so the source text hugs the arrow even when its Auto column is stretched.
        var source = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(source, 2);
        source.Classes.Add("mono");
        source.Bind(TextBlock.TextProperty, new Binding("DescripcionOrigen"));
        // Uses a dynamic resource so the colour follows theme changes, and the same key as the
        // "only in source" pill so side and counter read alike.
        source.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ColorSoloOrigen"));

        var arrow = new TextBlock { Text = "  →|  ", VerticalAlignment = VerticalAlignment.Center, FontSize = 14 };
        Grid.SetColumn(arrow, 3);

        var target = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(target, 4);
        target.Classes.Add("mono");
        target.Bind(TextBlock.TextProperty, new Binding("DescripcionDestino"));
        target.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ColorSoloDestino"));

        var visibility = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(visibility, 6);
        // Each check toggles one Mostrar flag, which decides whether rows of that state are
        // listed.
        visibility.Children.Add(FilterCheck("Solo origen", "MostrarSoloEnOrigen"));
        visibility.Children.Add(FilterCheck("Diferentes", "MostrarDiferentes"));
        visibility.Children.Add(FilterCheck("Solo destino", "MostrarSoloEnDestino"));
        visibility.Children.Add(FilterCheck("Iguales", "MostrarIguales"));

        var header = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,*,Auto"),
                Children = { title, source, arrow, target, visibility }
            }
        };
        Grid.SetRow(header, 1);
        // Takes the background from a theme brush by resource key, so it tracks the active theme.
        header.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush"));
        return header;
    }

    /// <summary>
    /// Rows "*,5,2*" give the list one share and the tabs two shares of the height left after the 5
    /// px splitter row; at 605 px that is 200 px for the list and 400 px for the tabs.
    /// </summary>
    private Grid BuildBody()
    {
        // The grid itself is editable, but every column built by TextColumn is marked read-only,
        // so input can only come from the template cells.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            CanUserReorderColumns = true,
            CanUserResizeColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Renglones"));
        // The Propiedades tab reads the same RenglonSeleccionado, so its content follows the row
        // selected here.
        grid.Bind(DataGrid.SelectedItemProperty, new Binding("RenglonSeleccionado"));

        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Tipo",
            Width = new DataGridLength(230),
            CellTemplate = CreateKindCellTemplate()
        });
        grid.Columns.Add(TextColumn("Esquema origen", "EsquemaOrigen", new DataGridLength(140)));
        // The three 2* columns share equally whatever width is left after the fixed columns (230 +
        // 140 + 54 + 44 + 140 = 608 px).
        grid.Columns.Add(TextColumn("Nombre origen", "NombreOrigen", new DataGridLength(2, DataGridLengthUnitType.Star)));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(54),
            CellTemplate = CreateDirectionCellTemplate()
        });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "☑",
            Width = new DataGridLength(44),
            CellTemplate = CreateIncludeCellTemplate()
        });
        grid.Columns.Add(TextColumn("Esquema destino", "EsquemaDestino", new DataGridLength(140)));
        grid.Columns.Add(TextColumn("Nombre destino", "NombreDestino", new DataGridLength(2, DataGridLengthUnitType.Star)));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Riesgo",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = CreateRiskCellTemplate()
        });

        // Shares the grid's cell and overlays it; the leading "!" in the path negates
        // HayResultado, so the hint shows only until a result exists.
        var empty = new TextBlock { Text = "Pulsa «Refrescar» para comparar los dos esquemas." };
        empty.Classes.Add("vacio");
        empty.Bind(TextBlock.IsVisibleProperty, new Binding("!HayResultado"));

        var list = new Grid { Children = { grid, empty } };
        Grid.SetRow(list, 0);

        // Sits in the 5 px middle row and lets the user trade height between the list and the
        // detail tabs.
        var splitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Rows,
            Background = Brushes.Transparent
        };
        Grid.SetRow(splitter, 1);

        var tabs = new TabControl();
        Grid.SetRow(tabs, 2);

        // Shows the source and destination scripts of the selected object side by side.
        var diff = new DiffViewer { TituloOrigen = "Origen", TituloDestino = "Destino" };
        diff.Bind(DiffViewer.TextoOrigenProperty, new Binding("ScriptOrigen"));
        diff.Bind(DiffViewer.TextoDestinoProperty, new Binding("ScriptDestino"));
        tabs.Items.Add(new TabItem { Header = "SQL", Content = diff });

        // Each detail tab binds both its header and its content, e.g. header from TituloColumnas
        // and content from DetalleColumnas, all rendered with the one shared detail template.
        tabs.Items.Add(DetailTab("TituloColumnas", "DetalleColumnas"));
        tabs.Items.Add(DetailTab("TituloIndices", "DetalleIndices"));
        tabs.Items.Add(DetailTab("TituloLlavesForaneas", "DetalleLlavesForaneas"));
        tabs.Items.Add(DetailTab("TituloRestricciones", "DetalleRestricciones"));
        tabs.Items.Add(DetailTab("TituloDisparadores", "DetalleDisparadores"));

        tabs.Items.Add(new TabItem { Header = "Propiedades", Content = BuildPropertiesPanel() });

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("*,5,2*"),
            Children = { list, splitter, tabs }
        };
        Grid.SetRow(body, 2);
        return body;
    }

    // Las celdas y el detalle se arman con los constructores de las otras partes de la vista.
    private IDataTemplate CreateDetailTemplate() => CrearPlantillaDiferencias();

    private IDataTemplate CreateKindCellTemplate() => CrearPlantillaCabecera();

    /// <summary>
    /// The match predicate accepts any item and the builder ignores both arguments, so a fresh cell
    /// is created for every use and gets its data from the row's inherited data context.
    /// </summary>
    private IDataTemplate CreateDirectionCellTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => BuildDifferenceSymbolCell());

    private IDataTemplate CreateIncludeCellTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => BuildSelectionCell());

    private IDataTemplate CreateRiskCellTemplate() =>
        new FuncDataTemplate(_ => true, (_, _) => BuildRiskCell());

    /// <summary>
    /// Depends on "PlantillaDetalle" already being in Resources; the as-cast yields null if that
    /// entry is not an IDataTemplate.
    /// </summary>
    private TabItem DetailTab(string headerPath, string contentPath)
    {
        var detail = new ContentControl { ContentTemplate = Resources["PlantillaDetalle"] as IDataTemplate };
        detail.Bind(ContentControl.ContentProperty, new Binding(contentPath));

        var tab = new TabItem { Content = detail };
        tab.Bind(HeaderedContentControl.HeaderProperty, new Binding(headerPath));
        return tab;
    }

    /// <summary>
    /// Every path inside resolves against the selected row, because the panel's data context is
    /// rebound to RenglonSeleccionado; e.g. "Diferencia.NombreCompleto" reads that row's
    /// Diferencia.NombreCompleto.
    /// </summary>
    private static ScrollViewer BuildPropertiesPanel()
    {
        var title = new TextBlock();
        title.Classes.Add("titulo");
        title.Bind(TextBlock.TextProperty, new Binding("Diferencia.NombreCompleto"));

        var subtitle = new TextBlock();
        subtitle.Classes.Add("subtitulo");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Tipo"));

        var state = new TextBlock();
        // Passes the state through the application-wide "EnumATexto" converter; if AppConverter
        // finds none, the binding gets a null converter and the value is shown without it.
        state.Bind(TextBlock.TextProperty, new Binding("Diferencia.Estado") { Converter = AppConverter("EnumATexto") });

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Wraps because the risk reason can be longer than the panel is wide.
        error.Bind(TextBlock.TextProperty, new Binding("Diferencia.MotivoRiesgo"));
        error.Classes.Add("error");

        var panel = new StackPanel { Spacing = 6, Children = { title, subtitle, state, error } };
        panel.Bind(StyledElement.DataContextProperty, new Binding("RenglonSeleccionado"));

        return new ScrollViewer { Padding = new Thickness(12), Content = panel };
    }

    /// <summary>
    /// Puts messages in the left column and the busy indicator in the right one, with the star
    /// column between them absorbing spare width.
    /// </summary>
    private static Border BuildStatusBar()
    {
        var error = new TextBlock();
        error.Classes.Add("error");
        error.Bind(TextBlock.TextProperty, new Binding("MensajeError"));
        // Visibility goes through the "NoEsNulo" converter, so the error line is shown only while
        // MensajeError holds a value; the success line below follows the same rule.
        error.Bind(TextBlock.IsVisibleProperty, new Binding("MensajeError") { Converter = AppConverter("NoEsNulo") });

        var success = new TextBlock();
        success.Classes.Add("exito");
        success.Bind(TextBlock.TextProperty, new Binding("MensajeExito"));
        success.Bind(TextBlock.IsVisibleProperty, new Binding("MensajeExito") { Converter = AppConverter("NoEsNulo") });

        var messages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { error, success } };
        Grid.SetColumn(messages, 0);

        var progressText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        progressText.Bind(TextBlock.TextProperty, new Binding("TextoProgreso"));

        // The bar is indeterminate because only the busy state is bound, not a completed fraction;
        // progress is told through TextoProgreso alone.
        var progress = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                progressText,
                new ProgressBar
                {
                    Width = 180,
                    Height = 4,
                    IsIndeterminate = true,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        Grid.SetColumn(progress, 2);
        progress.Bind(StackPanel.IsVisibleProperty, new Binding("EstaOcupado"));

        var statusBar = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { messages, progress }
            }
        };
        statusBar.Classes.Add("barraEstado");
        Grid.SetRow(statusBar, 3);
        return statusBar;
    }

    /// <summary>
    /// Weight is optional; when null the label keeps its inherited weight, and of the buttons here
    /// only Script passes SemiBold.
    /// </summary>
    private static StackPanel IconLabel(string icon, string text, FontWeight? weight = null)
    {
        var glyph = new TextBlock { Text = icon };
        glyph.Classes.Add("icono");

        var label = new TextBlock { Text = text };
        if (weight.HasValue)
            label.FontWeight = weight.Value;

        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { glyph, label } };
    }

    /// <summary>
    /// The counter text and its background colour both come from bindings, so the pill redraws on a
    /// new summary or a theme change without being rebuilt.
    /// </summary>
    private static Border Pill(string colorKey, string tip, string path, string format)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });

        var pill = new Border { Child = text };
        pill.Classes.Add("pastilla");
        pill.Bind(Border.BackgroundProperty, new DynamicResourceExtension(colorKey));
        ToolTip.SetTip(pill, tip);
        return pill;
    }

    private static CheckBox FilterCheck(string text, string path)
    {
        var check = new CheckBox { Content = text, FontSize = 12 };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
        return check;
    }

    /// <summary>
    /// Forces IsReadOnly on every text column, since these cells only display names and schemas
    /// even though the grid allows editing.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width) =>
        new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = width,
            IsReadOnly = true
        };

    /// <summary>
    /// Searches application-level resources; it yields null when there is no current Application or
    /// when the key is absent or not a converter, and callers pass that null on as the binding's
    /// Converter.
    /// </summary>
    private static IValueConverter? AppConverter(string key) =>
        Application.Current?.FindResource(key) as IValueConverter;
}

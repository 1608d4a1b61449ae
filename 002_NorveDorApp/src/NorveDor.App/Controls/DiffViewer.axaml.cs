/*
 * Compares two texts line by line and shows the result in two aligned panels, with the origin on
 * the left and the destination on the right. Changing either text rebuilds everything: the texts
 * are diffed, each line becomes a coloured DiffLine in the observable collection bound to its
 * panel, and the indices of differing rows are recorded. Scrolling either panel copies its
 * vertical offset to the other. The previous and next buttons step through the recorded indices,
 * scroll the left panel, and update the counter label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NorveDor.App.Controls;

/// <summary>
/// Dos paneles alineados que muestran un comparativo fila a fila. Las filas que
/// difieren (inclusive las que no existen de un lado) se resaltan con su color y
/// ambos paneles siguen el mismo desplazamiento.
/// </summary>
public partial class DiffViewer : UserControl
{
    public static readonly StyledProperty<string?> TextoOrigenProperty =
        AvaloniaProperty.Register<DiffViewer, string?>(nameof(TextoOrigen));

    public static readonly StyledProperty<string?> TextoDestinoProperty =
        AvaloniaProperty.Register<DiffViewer, string?>(nameof(TextoDestino));

    public static readonly StyledProperty<string> TituloOrigenProperty =
        AvaloniaProperty.Register<DiffViewer, string>(nameof(TituloOrigen), "Origen");

    public static readonly StyledProperty<string> TituloDestinoProperty =
        AvaloniaProperty.Register<DiffViewer, string>(nameof(TituloDestino), "Destino");

    /// <summary>
    /// One static builder is shared by every instance of the control.
    /// </summary>
    private static readonly SideBySideDiffBuilder Constructor = new(new Differ());

    private static readonly IBrush Transparente = Brushes.Transparent;
    /// <summary>
    /// Background brushes use alpha 58 of 255, roughly 23% opacity, so row text stays readable. The
    /// marker brushes below use 255 and are fully opaque.
    /// </summary>
    private static readonly IBrush FondoAgregado = Pincel("#4CAF50", 58);
    private static readonly IBrush FondoQuitado = Pincel("#E53935", 58);
    private static readonly IBrush FondoModificado = Pincel("#FFB300", 58);
    private static readonly IBrush FondoVacio = Pincel("#808080", 66);
    private static readonly IBrush MarcaAgregado = Pincel("#4CAF50", 255);
    private static readonly IBrush MarcaQuitado = Pincel("#E53935", 255);
    private static readonly IBrush MarcaModificado = Pincel("#FFB300", 255);

    private readonly ObservableCollection<DiffLine> _origen = [];
    private readonly ObservableCollection<DiffLine> _destino = [];
    /// <summary>
    /// Holds row indices into the aligned panels. It is replaced on each rebuild.
    /// </summary>
    private List<int> _indicesDiferencias = [];
    /// <summary>
    /// The value -1 means no difference has been selected yet. IrADiferencia and ActualizarContador
    /// both depend on that value.
    /// </summary>
    private int _diferenciaActual = -1;
    /// <summary>
    /// Re-entrancy guard for Sincronizar.
    /// </summary>
    private bool _sincronizando;

    public DiffViewer()
    {
        InitializeComponent();
        LineasOrigen.ItemsSource = _origen;
        LineasDestino.ItemsSource = _destino;
        PanelOrigen.ScrollChanged += (_, _) => Sincronizar(PanelOrigen, PanelDestino);
        PanelDestino.ScrollChanged += (_, _) => Sincronizar(PanelDestino, PanelOrigen);
        BotonAnterior.Click += (_, _) => IrADiferencia(-1);
        BotonSiguiente.Click += (_, _) => IrADiferencia(1);
        // At construction the list is empty, so the label reads "Sin diferencias".
        ActualizarContador();
    }

    /// <summary>Texto origen: se muestra en el panel izquierdo y se compara contra el destino.</summary>
    public string? TextoOrigen
    {
        get => GetValue(TextoOrigenProperty);
        set => SetValue(TextoOrigenProperty, value);
    }

    /// <summary>Texto destino: se muestra en el panel derecho y sirve de base de la comparación.</summary>
    public string? TextoDestino
    {
        get => GetValue(TextoDestinoProperty);
        set => SetValue(TextoDestinoProperty, value);
    }

    public string TituloOrigen
    {
        get => GetValue(TituloOrigenProperty);
        set => SetValue(TituloOrigenProperty, value);
    }

    public string TituloDestino
    {
        get => GetValue(TituloDestinoProperty);
        set => SetValue(TituloDestinoProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs cambio)
    {
        base.OnPropertyChanged(cambio);
        // A change to either text triggers a full rebuild. A title change only updates its label.
        if (cambio.Property == TextoOrigenProperty || cambio.Property == TextoDestinoProperty)
        {
            Reconstruir();
        }
        else if (cambio.Property == TituloOrigenProperty)
        {
            EtiquetaOrigen.Text = TituloOrigen;
        }
        else if (cambio.Property == TituloDestinoProperty)
        {
            EtiquetaDestino.Text = TituloDestino;
        }
    }

    private void Reconstruir()
    {
        _origen.Clear();
        _destino.Clear();
        _indicesDiferencias = [];
        _diferenciaActual = -1;

        var viejo = TextoDestino ?? string.Empty;
        var nuevo = TextoOrigen ?? string.Empty;
        // When both texts are empty the diff is skipped, and the counter shows no differences.
        if (viejo.Length == 0 && nuevo.Length == 0)
        {
            ActualizarContador();
            return;
        }

        // The destination is passed as the old text and the origin as the new one.
        var diferencias = Constructor.BuildDiffModel(viejo, nuevo);

        // El panel izquierdo corresponde a NewText (el origen) y el derecho a
        // OldText (el destino). Cuando una fila no existe de un lado se muestra
        // vacía y se marca igual.
        Agregar(_origen, diferencias.NewText.Lines);
        Agregar(_destino, diferencias.OldText.Lines);

        // A row counts as different if either side differs. For example, a line inserted on one
        // side typically pairs with an Imaginary filler on the other, and both are flagged. The
        // bound check guards against the right list being shorter.
        for (var i = 0; i < _origen.Count; i++)
        {
            var diferente = _origen[i].EsDiferencia || (i < _destino.Count && _destino[i].EsDiferencia);
            if (diferente)
            {
                _indicesDiferencias.Add(i);
            }
        }

        EtiquetaOrigen.Text = TituloOrigen;
        EtiquetaDestino.Text = TituloDestino;
        ActualizarContador();
    }

    private static void Agregar(ObservableCollection<DiffLine> destino,
        IReadOnlyList<DiffPiece> lineas)
    {
        foreach (var linea in lineas)
        {
            // Imaginary rows are filler with no real line. They get a grey background and no sign,
            // but still count as differences. Unchanged rows stay transparent and are not counted.
            var (fondo, marca, signo, diferencia) = linea.Type switch
            {
                ChangeType.Inserted => (FondoAgregado, MarcaAgregado, "+", true),
                ChangeType.Deleted => (FondoQuitado, MarcaQuitado, "-", true),
                ChangeType.Modified => (FondoModificado, MarcaModificado, "≠", true),
                ChangeType.Imaginary => (FondoVacio, Transparente, " ", true),
                _ => (Transparente, Transparente, " ", false),
            };

            destino.Add(new DiffLine
            {
                Numero = linea.Position?.ToString() ?? string.Empty,
                Texto = linea.Text ?? string.Empty,
                Marca = signo,
                Fondo = fondo,
                PincelMarca = marca,
                EsDiferencia = diferencia,
            });
        }
    }

    /// <summary>
    /// Refleja el desplazamiento de un panel en el otro para que ambos muestren
    /// la misma zona del archivo.
    /// </summary>
    private void Sincronizar(ScrollViewer origen, ScrollViewer destino)
    {
        // Setting the other panel's offset raises its own ScrollChanged, which would call back
        // here in the reverse direction. The flag stops that loop.
        if (_sincronizando)
        {
            return;
        }

        _sincronizando = true;
        try
        {
            // Only the vertical offset is copied, so each panel keeps its own horizontal scroll.
            destino.Offset = new Vector(destino.Offset.X, origen.Offset.Y);
        }
        finally
        {
            _sincronizando = false;
        }
    }

    private void IrADiferencia(int direccion)
    {
        if (_indicesDiferencias.Count == 0)
        {
            return;
        }

        // The first press selects the first difference going forward, or the last going back.
        // After that the index is clamped without wrapping. For example, with 3 differences and
        // index 2 selected, pressing next stays at 2.
        _diferenciaActual = _diferenciaActual < 0
            ? (direccion > 0 ? 0 : _indicesDiferencias.Count - 1)
            : Math.Clamp(_diferenciaActual + direccion, 0, _indicesDiferencias.Count - 1);

        // Assumes a fixed row height of 17 and leaves four rows of context above the target. A
        // difference at row 10 scrolls to (10-4)*17 = 102, while one at row 2 gives -34, which is
        // raised to 0.
        const double alturaFila = 17;
        var destinoScroll = Math.Max(0, (_indicesDiferencias[_diferenciaActual] - 4) * alturaFila);
        // Only the left panel is moved here. Its ScrollChanged handler copies the offset to the
        // right panel.
        PanelOrigen.Offset = new Vector(PanelOrigen.Offset.X, destinoScroll);
        ActualizarContador();
    }

    private void ActualizarContador()
    {
        // Before any navigation the index is -1, and Math.Max turns the displayed position into 1,
        // so the label reads "1 de N".
        EtiquetaContador.Text = _indicesDiferencias.Count == 0
            ? "Sin diferencias"
            : $"{Math.Max(_diferenciaActual + 1, 1)} de {_indicesDiferencias.Count} diferencias";
    }

    /// <summary>
    /// Parses the hex color and keeps its RGB channels, replacing the alpha with opacidad.
    /// </summary>
    private static IBrush Pincel(string hex, byte opacidad)
    {
        var color = Avalonia.Media.Color.Parse(hex);
        return new SolidColorBrush(
            Avalonia.Media.Color.FromArgb(opacidad, color.R, color.G, color.B));
    }
}

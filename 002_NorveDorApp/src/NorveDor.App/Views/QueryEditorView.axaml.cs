using System.ComponentModel;
using Avalonia.Controls;
using AvaloniaEdit;

using NorveDor.App.Services;
using NorveDor.App.ViewModels;

namespace NorveDor.App.Views;

/// <summary>
/// Code-behind de la vista de edición de consultas.
/// Mantiene lógica mínimamente necesaria de vista: sincronizar texto con el VM,
/// captura de texto seleccionado, reconstrucción dinámica de columnas de resultados y
/// resaltado sintáctico visual mediante AvalonEdit.
/// </summary>
public partial class QueryEditorView : UserControl
{
    private QueryEditorViewModel? _modelo;

    public QueryEditorView()
    {
        InitializeComponent();
        // This must run after InitializeComponent, because EditorConsulta is created there.
        SyntaxHighlighting.AplicarTSql(EditorConsulta);

        DataContextChanged += AlCambiarContexto;

        // Mantener Seleccion en el VM actualizada para "Ejecutar selección"
        EditorConsulta.TextArea.SelectionChanged += (_, _) =>
        {
            if (_modelo is not null)
            {
                // A null selection is stored as an empty string, so the model never holds null.
                _modelo.Seleccion = EditorConsulta.SelectedText ?? string.Empty;
            }
        };
    }

    private void AlCambiarContexto(object? remitente, System.EventArgs e)
    {
        if (_modelo is not null)
        {
            // Detach from the previous model so that a model which is no longer the DataContext
            // cannot rebuild this grid.
            _modelo.PropertyChanged -= AlCambiarPropiedad;
        }

        _modelo = DataContext as QueryEditorViewModel;

        if (_modelo is not null)
        {
            _modelo.PropertyChanged += AlCambiarPropiedad;
        }
    }

    private void AlCambiarPropiedad(object? remitente, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QueryEditorViewModel.ResultadoSeleccionado))
        {
            ReconstruirColumnas();
        }
    }

    /// <summary>
    /// Genera las columnas de la grilla a partir del result set seleccionado.
    /// Se construye dinámicamente porque el número y los nombres de columnas varían por consulta.
    /// Los valores de cada fila se almacenan como arreglo para indexarlos por posición.
    /// </summary>
    private void ReconstruirColumnas()
    {
        GrillaResultados.Columns.Clear();
        GrillaResultados.ItemsSource = null;

        ResultSetViewModel? rs = _modelo?.ResultadoSeleccionado;
        if (rs is null)
        {
            return;
        }

        for (int i = 0; i < rs.Columnas.Count; i++)
        {
            // Each column binds by position with the path "[i]", so the third column reads element
            // 2 of each row. Row values must therefore be in the same order as the column names.
            GrillaResultados.Columns.Add(new DataGridTextColumn
            {
                Header = rs.Columnas[i],
                Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                Binding = new Avalonia.Data.Binding($"[{i}]", Avalonia.Data.BindingMode.OneWay),
            });
        }

        // Rows are assigned only after every column exists, so the grid builds them against the
        // complete column set.
        GrillaResultados.ItemsSource = rs.Filas;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorveDor.App.ViewModels;
using System;

namespace NorveDor.App.Views;

/// <summary>
/// Vista IDE de la comparación de DATOS: el menú arriba, el origen a la
/// izquierda y el destino a la derecha, leyéndose como el flujo de
/// sincronización. Debajo, una grilla de filas que se construye en C#
/// porque cada tabla tiene columnas distintas.
/// </summary>
public partial class DataCompareView : UserControl
{
    private DataCompareViewModel? _modelo;

    public DataCompareView()
    {
        InitializeComponent();
        DataContextChanged += AlCambiarContexto;
    }

    private void AlCambiarContexto(object? remitente, EventArgs e)
    {
        // Detach from the previous model first; otherwise its events would keep rebuilding this
        // grid and keep the view referenced after the context changes.
        if (_modelo is not null)
        {
            _modelo.PropertyChanged -= AlCambiarPropiedad;
            _modelo.Columnas.CollectionChanged -= AlCambiarColumnas;
        }
        _modelo = DataContext as DataCompareViewModel;
        if (_modelo is not null)
        {
            _modelo.PropertyChanged += AlCambiarPropiedad;
            _modelo.Columnas.CollectionChanged += AlCambiarColumnas;
            // Neither event fires for the state the model already has, so the columns are built
            // once here.
            ReconstruirColumnas();
        }
    }

    private void AlCambiarPropiedad(object? remitente, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DataCompareViewModel.TablaSeleccionada))
            ReconstruirColumnas();
    }

    private void AlCambiarColumnas(object? remitente,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => ReconstruirColumnas();

    /// <summary>
    /// La grilla se arma fija en XAML pero sus columnas se construyen
    /// aquí: la primera es la casilla para incluir la fila, la segunda
    /// identifica el lado, la tercera señala el estado con un símbolo y
    /// las siguientes son las columnas de la tabla, marcando las de la llave.
    /// </summary>
    private void ReconstruirColumnas()
    {
        // Clearing before the null check means a context that is not a DataCompareViewModel leaves
        // an empty grid rather than the previous table's columns.
        GrillaFilas.Columns.Clear();
        if (_modelo is null)
            return;

        GrillaFilas.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Inc.",
            Width = new DataGridLength(62),
            CellTemplate = new FuncDataTemplate<DataRowViewModel>((_, _) => new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [!CheckBox.IsCheckedProperty] = new Binding("Incluido", BindingMode.TwoWay),
                // Solo las filas incluibles muestran la caja.
                [!Visual.IsVisibleProperty] = new Binding("SePuedeIncluir")
            })
        });

        // Columnas fijas: el lado y el símbolo del estado.
        GrillaFilas.Columns.Add(new DataGridTextColumn
        {
            Header = "Lado", Width = new DataGridLength(82),
            Binding = new Binding("Lado"), IsReadOnly = true
        });
        GrillaFilas.Columns.Add(new DataGridTextColumn
        {
            Header = "Estado", Width = new DataGridLength(84),
            Binding = new Binding("Simbolo"), IsReadOnly = true,
            FontSize = 14
        });

        for (var i = 0; i < _modelo.Columnas.Count; i++)
        {
            var indice = i;
            // The key columns are taken to be the first ColumnasDeLlave entries of Columnas; with
            // ColumnasDeLlave = 2, only columns 0 and 1 get the key mark.
            var esLlave = i < _modelo.ColumnasDeLlave;
            GrillaFilas.Columns.Add(new DataGridTextColumn
            {
                Header = esLlave ? $"🔑 {_modelo.Columnas[i]}" : _modelo.Columnas[i],
                Width = new DataGridLength(1.5, DataGridLengthUnitType.Star),
                IsReadOnly = true,
                Binding = new Binding(".") { Converter = new CellTextConverter(indice) },
                FontWeight = esLlave ? FontWeight.SemiBold : FontWeight.Normal
            });
        }
    }
}

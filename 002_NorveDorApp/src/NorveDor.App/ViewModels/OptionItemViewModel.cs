/*
 * An editable option that stores no value of its own: each getter calls the read delegate and each
 * setter calls the write delegate, so the value lives wherever those delegates point. Editor
 * decides which one of the four Es* flags is true, so a view can show the matching editor. Setters
 * notify their own property and ValorTexto, and Refrescar notifies all four value properties after
 * a change made elsewhere.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Una opción editable de la pestaña Opciones: lee y escribe su valor mediante los
/// delegados recibidos y expone el editor que le corresponde.
/// </summary>
public sealed class OptionItemViewModel : ObservableObject
{
    private readonly Func<object?> _leer;
    private readonly Action<object?> _escribir;

    public OptionItemViewModel(string grupo, string nombre, string descripcion, OptionEditor editor,
        Func<object?> leer, Action<object?> escribir, IReadOnlyList<string>? opciones = null)
    {
        Grupo = grupo;
        Nombre = nombre;
        Descripcion = descripcion;
        Editor = editor;
        // A null list becomes an empty array, so bindings never see null.
        Opciones = opciones ?? Array.Empty<string>();
        _leer = leer;
        _escribir = escribir;
    }

    public string Grupo { get; }

    public string Nombre { get; }

    public string Descripcion { get; }

    public OptionEditor Editor { get; }

    public IReadOnlyList<string> Opciones { get; }

    public bool EsBooleana => Editor == OptionEditor.Booleana;

    public bool EsNumerica => Editor == OptionEditor.Numerica;

    public bool EsLista => Editor == OptionEditor.Lista;

    public bool EsTexto => Editor == OptionEditor.Texto;

    public bool ValorBooleano
    {
        // Null or any non-bool value reads as false.
        get => _leer() is bool b && b;
        set
        {
            _escribir(value);
            // Writes and notifies on every set, without comparing to the current value.
            OnPropertyChanged(nameof(ValorBooleano));
            OnPropertyChanged(nameof(ValorTexto));
        }
    }

    public int ValorNumerico
    {
        // Null or any non-int value, a long for example, reads as 0.
        get => _leer() is int i ? i : 0;
        set
        {
            _escribir(value);
            OnPropertyChanged(nameof(ValorNumerico));
            OnPropertyChanged(nameof(ValorTexto));
        }
    }

    public string ValorCadena
    {
        // Null reads as an empty string; any other value reads as its ToString().
        get => _leer()?.ToString() ?? string.Empty;
        set
        {
            _escribir(value);
            OnPropertyChanged(nameof(ValorCadena));
            OnPropertyChanged(nameof(ValorTexto));
        }
    }

    /// <summary>
    /// For example, a Booleana option that reads true shows "Sí", and a Numerica option reading
    /// 1500 is formatted in the current culture. Lista and Texto use ValorCadena.
    /// </summary>
    public string ValorTexto => Editor switch
    {
        OptionEditor.Booleana => ValorBooleano ? "Sí" : "No",
        OptionEditor.Numerica => ValorNumerico.ToString(System.Globalization.CultureInfo.CurrentCulture),
        _ => ValorCadena
    };

    /// <summary>Avisa a la interfaz de que el valor ha podido cambiar desde fuera.</summary>
    public void Refrescar()
    {
        OnPropertyChanged(nameof(ValorBooleano));
        OnPropertyChanged(nameof(ValorNumerico));
        OnPropertyChanged(nameof(ValorCadena));
        OnPropertyChanged(nameof(ValorTexto));
    }

    public override string ToString() => $"{Grupo} · {Nombre} = {ValorTexto}";
}

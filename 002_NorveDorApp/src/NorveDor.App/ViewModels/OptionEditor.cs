namespace NorveDor.App.ViewModels;

/// <summary>El editor con el que se cambia una opción en la rejilla de opciones.</summary>
public enum OptionEditor
{
    /// <summary>
    /// The catalog helpers in OptionsGridViewModel only ever build Booleana and Numerica editors.
    /// </summary>
    Booleana,
    Numerica,
    Lista,
    Texto
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace NorveDor.App;

/// <summary>
/// Temas de color y su aplicación.
///
/// Una aplicación Fluent tiene dos variantes, clara y oscura, y el tema Sistema sigue la
/// del sistema operativo. Por eso elegir «Azul Dravonix» o «Alto contraste» no es cambiar de
/// variante, sino poner sus paletas sobre la variante Oscura; «Sepia» pone la suya sobre la
/// Clara. Claro y Oscuro son las variantes de Fluent y no llevan paleta propia.
/// </summary>
public static class Temas
{
    /// <summary>
    /// Names are compared exactly (ordinal, case-sensitive). Any string not listed here, null
    /// included, behaves like Sistema: Default variant, no palette and the 🖥️ icon.
    /// </summary>
    public const string Claro = "Claro";
    public const string Oscuro = "Oscuro";
    public const string AzulDravonix = "Azul Dravonix";
    public const string Sepia = "Sepia";
    public const string AltoContraste = "Alto contraste";
    public const string Sistema = "Sistema";

    public static IReadOnlyList<string> Disponibles { get; } =
    [
        Claro,
        Oscuro,
        AzulDravonix,
        Sepia,
        AltoContraste,
        Sistema,
    ];

    /// <summary>
    /// Variante de Avalonia sobre la que se asienta cada tema. Es lo que decide qué versión
    /// de los recursos Color* se resuelve.
    /// </summary>
    public static ThemeVariant Variante(string nombre) => nombre switch
    {
        Claro or Sepia => ThemeVariant.Light,
        Oscuro or AzulDravonix or AltoContraste => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };

    /// <summary>
    /// Clave de la ColorPaletteResources con los colores del tema. Claro, Oscuro y Sistema
    /// no llevan: son las variantes tal cual las trae Fluent.
    /// </summary>
    public static string? ClavePaleta(string nombre) => nombre switch
    {
        AzulDravonix => "PaletaAzulDravonix",
        Sepia => "PaletaSepia",
        AltoContraste => "PaletaAltoContraste",
        _ => null,
    };

    /// <summary>
    /// Icono fijo de cada tema para el selector.
    /// </summary>
    public static string Icono(string nombre) => nombre switch
    {
        Claro => "☀️",
        Oscuro => "🌙",
        AzulDravonix => "🌌",
        Sepia => "📙",
        AltoContraste => "🔳",
        _ => "🖥️",
    };

    public static void Aplicar(Avalonia.Application aplicacion, string nombre)
    {
        // Without a FluentTheme among the styles, only the variant changes and no palette is
        // applied.
        var original = aplicacion.Styles.OfType<FluentTheme>().FirstOrDefault();
        if (original is not null)
        {
            // FluentTheme congela su ColorMode al construirse, así que sin sustituirlo los
            // recursos de color de la paleta llegan a refrescarse pero el tema no cambia.
            var tema = new FluentTheme();

            // Las paletas se fijan antes de sustituir el estilo anterior.
            Poner(aplicacion, tema, ThemeVariant.Light, nombre == Sepia ? Sepia : null);
            // Each variant gets at most one palette, and the other keeps Fluent's colours. For
            // example, with Sepia the Light variant gets PaletaSepia and Dark gets none.
            Poner(aplicacion, tema, ThemeVariant.Dark, nombre is AzulDravonix or AltoContraste ? nombre : null);

            // Replacing at the same index keeps the theme's position, so styles added after it
            // still override it.
            aplicacion.Styles[aplicacion.Styles.IndexOf(original)] = tema;
        }

        // El claro y el oscuro son siempre los de Fluent; el color se monta encima.
        aplicacion.RequestedThemeVariant = Variante(nombre);
    }

    private static void Poner(Avalonia.Application aplicacion, FluentTheme fluent,
        ThemeVariant variante, string? tema)
    {
        // A null name falls to the default arm and yields no key.
        var clave = ClavePaleta(tema!);
        if (clave is null) return;

        // Looked up with no theme variant. A missing key or a value of another type is skipped
        // silently, and the variant keeps Fluent's own colours.
        if (aplicacion.TryGetResource(clave, null, out var paleta) && paleta is ColorPaletteResources resuelta)
            fluent.Palettes[variante] = resuelta;
    }
}

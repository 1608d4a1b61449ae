namespace NorveDor.App.Services;

/// <summary>
/// Preferencias de la aplicación que persisten en disco (apariencia y opciones de
/// comparación/aplicación).
/// </summary>
public sealed class AppSettings
{
    /// <summary>Tema visual: Oscuro o Claro.</summary>
    public string Tema { get; set; } = "Oscuro";

    /// <summary>Tamaño de fuente del editor SQL.</summary>
    public double TamanoFuenteEditor { get; set; } = 13;

    /// <summary>Ancho de la barra lateral de navegación.</summary>
    public double AnchoBarraLateral { get; set; } = 190;

    /// <summary>Si tras aplicar el script se refrescan conflictos y resumen automáticamente.</summary>
    public bool RefrescarDespuesDeAplicar { get; set; } = true;

    /// <summary>Si se conservan filtros y selección al refrescar conflictos o resumen.</summary>
    public bool ConservarFiltros { get; set; } = true;

    /// <summary>Si se ofrece respaldo de la base destino antes de aplicar un script.</summary>
    public bool OfrecerRespaldoAntesDeAplicar { get; set; } = true;

    /// <summary>Máximo de filas a traer por tabla al comparar datos (0 = sin límite).</summary>
    public int MaximoFilasConsulta { get; set; } = 10000;

    /// <summary>Si se muestran también los objetos y filas que ya están iguales.</summary>
    public bool MostrarObjetosIguales { get; set; } = false;

    /// <summary>Genera solo el SQL, sin aplicar ningún cambio (Modo Solo generador de SQL). Aplica a comparar y a aplicar.</summary>
    public bool ModoSoloScript { get; set; } = false;

    /// <summary>Crea una copia independiente (para editar sin mutar hasta guardar).</summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}

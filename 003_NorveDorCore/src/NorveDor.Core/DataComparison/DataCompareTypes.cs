namespace NorveDor.Core.DataComparison;

/// <summary>
/// Cómo se aparean las columnas entre origen y destino.
/// </summary>
public sealed class ColumnMapping
{
    /// <summary>Columna en el origen.</summary>
    public required string ColumnaOrigen { get; set; }

    /// <summary>Columna en el destino.</summary>
    public required string ColumnaDestino { get; set; }

    /// <summary>Si el valor del origen se compara ya pasado por una función.</summary>
    public string? TransformacionOrigen { get; set; }

    /// <summary>Si el valor del destino se compara ya pasado por una función.</summary>
    public string? TransformacionDestino { get; set; }

    /// <summary>Si participa en la comparación de valores.</summary>
    public bool Comparar { get; set; } = true;

    /// <summary>Si se incluye al generar sentencias de sincronización.</summary>
    public bool IncluirEnScript { get; set; } = true;

    /// <summary>
    /// All members are strings or bools, so copying the fields gives an independent mapping.
    /// </summary>
    public ColumnMapping Clone() => new()
    {
        ColumnaOrigen = ColumnaOrigen,
        ColumnaDestino = ColumnaDestino,
        TransformacionOrigen = TransformacionOrigen,
        TransformacionDestino = TransformacionDestino,
        Comparar = Comparar,
        IncluirEnScript = IncluirEnScript
    };

    /// <summary>
    /// Here == is case-sensitive, unlike MismoNombre, so "Id" mapped to "ID" is shown with an
    /// arrow.
    /// </summary>
    public override string ToString()
        => ColumnaOrigen == ColumnaDestino
            ? ColumnaOrigen
            : $"{ColumnaOrigen} → {ColumnaDestino}";
}

/// <summary>
/// Qué se compara y contra qué: una tabla del origen frente a su homóloga del destino.
/// </summary>
public sealed class TableCompareConfig
{
    public bool Incluida { get; set; } = true;

    public required string EsquemaOrigen { get; set; }
    public required string TablaOrigen { get; set; }
    public required string EsquemaDestino { get; set; }
    public required string TablaDestino { get; set; }

    /// <summary>
    /// Columnas que forman la llave de comparación.
    /// </summary>
    public List<string> ColumnasLlave { get; set; } = new();

    /// <summary>Mapa de columnas comparadas y su contraparte.</summary>
    public List<ColumnMapping> Columnas { get; set; } = new();

    /// <summary>Columnas descartadas de la comparación.</summary>
    public List<string> ColumnasExcluidas { get; set; } = new();

    /// <summary>Condición WHERE para el origen.</summary>
    public string? FiltroOrigen { get; set; }

    /// <summary>Condición WHERE aplicada al destino.</summary>
    public string? FiltroDestino { get; set; }

    /// <summary>Filas aproximadas según metadatos.</summary>
    public long FilasAproximadas { get; set; }

    /// <summary>La tabla tiene IDENTITY: al sincronizar requiere tratamiento aparte.</summary>
    public bool TieneIdentity { get; set; }

    /// <summary>
    /// A plain dot join with no bracket quoting, e.g. "dbo.Clientes".
    /// </summary>
    public string NombreOrigen => $"{EsquemaOrigen}.{TablaOrigen}";
    public string NombreDestino => $"{EsquemaDestino}.{TablaDestino}";
    /// <summary>
    /// Ordinal case-insensitive, so "dbo.Clientes" and "DBO.clientes" count as the same name.
    /// </summary>
    public bool MismoNombre => string.Equals(NombreOrigen, NombreDestino, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Columnas is cloned item by item and the string lists are copied, so the copy's mappings can
    /// be edited on their own.
    /// </summary>
    public TableCompareConfig Clone() => new()
    {
        Incluida = Incluida,
        EsquemaOrigen = EsquemaOrigen,
        TablaOrigen = TablaOrigen,
        EsquemaDestino = EsquemaDestino,
        TablaDestino = TablaDestino,
        ColumnasLlave = ColumnasLlave.ToList(),
        Columnas = Columnas.Select(c => c.Clone()).ToList(),
        ColumnasExcluidas = ColumnasExcluidas.ToList(),
        FiltroOrigen = FiltroOrigen,
        FiltroDestino = FiltroDestino,
        FilasAproximadas = FilasAproximadas,
        TieneIdentity = TieneIdentity
    };

    public override string ToString()
        => MismoNombre ? NombreOrigen : $"{NombreOrigen} → {NombreDestino}";
}

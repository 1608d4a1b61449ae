namespace NorveDor.Core.Comparison;

/// <summary>De dónde sale la definición del esquema en una de las dos columnas.</summary>
public enum SchemaSourceKind
{
    /// <summary>Una base de datos SQL Server viva.</summary>
    BaseDatos,

    /// <summary>Un paquete .dacpac.</summary>
    Dacpac
}

/// <summary>
/// Origen de la comparación: una base viva o un .dacpac.
///
/// Se compara base contra base para saber si dos ambientes han divergido; pero también
/// base contra .dacpac, que es lo que decide el despliegue. Un dacpac no es SQL, no lleva
/// cadena de conexión: lleva una ruta.
/// </summary>
public sealed class SchemaSource
{
    /// <summary>
    /// BaseDatos is the first enum member, so new SchemaSource() without a Tipo is treated as a
    /// database source.
    /// </summary>
    public SchemaSourceKind Tipo { get; set; }

    /// <summary>Cadena de conexión a la instancia.</summary>
    public string? CadenaConexion { get; set; }

    /// <summary>Base de datos concreta, cuando <see cref="Tipo"/> es <see cref="SchemaSourceKind.BaseDatos"/>.</summary>
    public string? BaseDatos { get; set; }

    /// <summary>Ruta al paquete, cuando <see cref="Tipo"/> es <see cref="SchemaSourceKind.Dacpac"/>.</summary>
    public string? RutaDacpac { get; set; }

    /// <summary>Conexión guardada de la que procede, para mostrarla sin partir la cadena.</summary>
    public Guid? ConexionId { get; set; }

    // ------------------------------------------------------------------
    // Fábricas
    // ------------------------------------------------------------------

    public static SchemaSource FromDatabase(string cadenaConexion, string baseDatos) => new()
    {
        Tipo = SchemaSourceKind.BaseDatos,
        CadenaConexion = cadenaConexion,
        BaseDatos = baseDatos
    };

    /// <summary>
    /// CadenaConexion and BaseDatos stay null, which Validate accepts for this kind.
    /// </summary>
    public static SchemaSource FromDacpac(string rutaDacpac) => new()
    {
        Tipo = SchemaSourceKind.Dacpac,
        RutaDacpac = rutaDacpac
    };

    /// <summary>Etiqueta corta: el nombre de la base o el del archivo.</summary>
    public string Descripcion => Tipo switch
    {
        SchemaSourceKind.Dacpac => Path.GetFileName(RutaDacpac ?? "(sin archivo)"),
        _ => BaseDatos ?? "(sin base)"
    };

    /// <summary>
    /// Every member is a string, an enum or a Guid?, so copying the fields is enough for an
    /// independent copy.
    /// </summary>
    public SchemaSource Clone() => new()
    {
        Tipo = Tipo,
        CadenaConexion = CadenaConexion,
        BaseDatos = BaseDatos,
        RutaDacpac = RutaDacpac,
        ConexionId = ConexionId
    };

    /// <summary>
    /// Comprueba que el origen tenga lo mínimo para intentar abrirlo.
    /// </summary>
    public void Validate(string nombreParametro)
    {
        // A dacpac source needs only its path, and any connection string or database name it
        // carries is not checked.
        if (Tipo == SchemaSourceKind.Dacpac)
        {
            if (string.IsNullOrWhiteSpace(RutaDacpac))
                throw new ArgumentException($"El origen '{nombreParametro}' no tiene ruta de .dacpac.", nombreParametro);
            return;
        }

        // The connection is checked before the database, so a source missing both reports the
        // connection string.
        if (string.IsNullOrWhiteSpace(CadenaConexion))
            throw new ArgumentException($"El origen '{nombreParametro}' no tiene cadena de conexión.", nombreParametro);
        if (string.IsNullOrWhiteSpace(BaseDatos))
            throw new ArgumentException($"El origen '{nombreParametro}' no tiene base de datos.", nombreParametro);
    }

    public override string ToString() => Descripcion;
}

/*
 * Holds the settings of one stored SQL Server connection: server, optional database,
 * authentication type, credentials, encryption flags, timeouts, and bookkeeping such as the
 * favorite flag, creation time and last use. Clone produces an independent copy, and Descripcion
 * and ToString derive the text shown for the connection.
 */
namespace NorveDor.Core.Models;

public sealed class SavedConnection
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Nombre { get; set; } = string.Empty;

    public string Servidor { get; set; } = string.Empty;

    public string? BaseDatos { get; set; }

    public AuthenticationType Autenticacion { get; set; } = AuthenticationType.Windows;

    public string? Usuario { get; set; }

    public string? ContrasenaProtegida { get; set; }

    public bool TrustServerCertificate { get; set; } = true;

    public bool Cifrar { get; set; } = true;

    public int TiempoEsperaConexion { get; set; } = 30;

    public int TiempoEsperaComando { get; set; } = 300;

    public string NombreAplicacion { get; set; } = "DravonixSQL Studio";

    public bool Favorita { get; set; }

    public DateTimeOffset FechaCreacion { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? UltimoUso { get; set; }

    /// <summary>
    /// Copies all fifteen properties, Id included, so the copy still identifies the same saved
    /// connection. Every property is a string, value type or enum, so editing the copy leaves the
    /// original unchanged.
    /// </summary>
    public SavedConnection Clone()
    {
        return new SavedConnection
        {
            Id = Id,
            Nombre = Nombre,
            Servidor = Servidor,
            BaseDatos = BaseDatos,
            Autenticacion = Autenticacion,
            Usuario = Usuario,
            ContrasenaProtegida = ContrasenaProtegida,
            TrustServerCertificate = TrustServerCertificate,
            Cifrar = Cifrar,
            TiempoEsperaConexion = TiempoEsperaConexion,
            TiempoEsperaComando = TiempoEsperaComando,
            NombreAplicacion = NombreAplicacion,
            Favorita = Favorita,
            FechaCreacion = FechaCreacion,
            UltimoUso = UltimoUso
        };
    }

    /// <summary>
    /// Representación legible: "Servidor · Base de datos" o solo el servidor.
    /// </summary>
    public string Descripcion =>
        string.IsNullOrWhiteSpace(BaseDatos) ? Servidor : $"{Servidor} · {BaseDatos}";

    public override string ToString()
    {
        // A blank or whitespace name falls back to Descripcion, so an unnamed entry for server
        // SRV1 and database Ventas shows as "SRV1 · Ventas".
        return string.IsNullOrWhiteSpace(Nombre) ? Descripcion : Nombre;
    }
}

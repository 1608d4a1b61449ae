using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace NorveDor.Data.Connections;

/// <summary>
/// Construye y filtra cadenas de conexión para SQL Server (vía SqlConnectionStringBuilder) para
/// Microsoft.Data.SqlClient.
/// </summary>
public sealed class SqlConnectionStringBuilderService : IConnectionStringBuilder
{
    private readonly IPasswordProtector _protector;

    public SqlConnectionStringBuilderService(IPasswordProtector protector)
    {
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    /// <inheritdoc />
    public string Build(SavedConnection conexion, string? baseDatos = null) => Construir(conexion, baseDatos, incluirContrasena: true);

    /// <inheritdoc />
    public string BuildSafe(SavedConnection conexion, string? baseDatos = null) => Construir(conexion, baseDatos, incluirContrasena: false);

    /// <inheritdoc />
    public string Sanitize(string cadenaConexion)
    {
        if (string.IsNullOrWhiteSpace(cadenaConexion))
        {
            return string.Empty;
        }

        try
        {
            var b = new SqlConnectionStringBuilder(cadenaConexion);
            if (!string.IsNullOrEmpty(b.Password))
            {
                // An empty password is left empty rather than masked.
                b.Password = "***";
            }

            return b.ConnectionString;
        }
        catch (ArgumentException)
        {
            // A malformed string makes the builder throw ArgumentException; a fixed message is
            // returned instead of the input, so a password inside it is never echoed.
            return "(cadena de conexión no válida)";
        }
    }

    /// <summary>
    /// Devuelve la cadena de conexión con el Initial Catalog sustituido por <paramref name="baseDatos"/>.
    /// Útil para cambiar la base de datos activa sin reintroducir servidor, usuario ni contraseña.
    /// </summary>
    public static string WithDatabase(string cadenaConexion, string? baseDatos)
    {
        // Nothing is caught here, so a malformed string throws ArgumentException. A null or blank
        // baseDatos clears the catalog, leaving the login's default database.
        var b = new SqlConnectionStringBuilder(cadenaConexion)
        {
            InitialCatalog = string.IsNullOrWhiteSpace(baseDatos) ? string.Empty : baseDatos!
        };
        return b.ConnectionString;
    }

    /// <summary>
    /// Devuelve la cadena de conexión con la contraseña <paramref name="contrasena"/>: la que se escribe en
    /// un formulario, que sin DPAPI no puede pasar por <see cref="Build"/>.
    /// </summary>
    public static string WithPassword(string cadenaConexion, string contrasena) =>
        new SqlConnectionStringBuilder(cadenaConexion) { Password = contrasena }.ConnectionString;

    /// <summary>Extrae el Initial Catalog de una cadena de conexión, o <c>null</c> si no se puede interpretar o está vacío.</summary>
    public static string? GetDatabase(string cadenaConexion)
    {
        try
        {
            var catalogo = new SqlConnectionStringBuilder(cadenaConexion).InitialCatalog;
            return string.IsNullOrWhiteSpace(catalogo) ? null : catalogo;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Extrae el Data Source (servidor) de una cadena de conexión, o <c>null</c> si no se puede interpretar o está vacío.</summary>
    public static string? GetServer(string cadenaConexion)
    {
        try
        {
            var servidor = new SqlConnectionStringBuilder(cadenaConexion).DataSource;
            return string.IsNullOrWhiteSpace(servidor) ? null : servidor;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>True si el servidor de la cadena de conexión apunta a la propia máquina (. / (local) / localhost / 127.0.0.1 / ::1 / LocalDB / nombre de equipo).</summary>
    public static bool IsLocalServer(string cadenaConexion)
    {
        // Null or blank input returns false without parsing, and an unparseable string also ends
        // as false through GetServer.
        string? servidor = string.IsNullOrWhiteSpace(cadenaConexion) ? null : GetServer(cadenaConexion);
        if (string.IsNullOrWhiteSpace(servidor)) return false;

        // Descartar: porción de puerto (",1433"), instancia nombrada ("\SQLEXPRESS") y espacios.
        string sinPuerto = servidor.Split(',')[0].Split('\\')[0].Trim();
        // For example, "localhost,1433" gives "localhost" and "(localdb)\MSSQLLocalDB" gives
        // "(localdb)". Prefixes such as "tcp:" are not removed, so servers written with them never
        // match.
        string normalizado = sinPuerto.ToLowerInvariant();

        bool esLocal = normalizado == "."
                     || normalizado == "(local)"
                     || normalizado == "localhost"
                     || normalizado == "127.0.0.1"
                     || normalizado == "::1"
                     || normalizado.StartsWith("(localdb)", StringComparison.Ordinal)
                     || string.Equals(normalizado, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        return esLocal;
    }

    private string Construir(SavedConnection conexion, string? baseDatos, bool incluirContrasena)
    {
        ArgumentNullException.ThrowIfNull(conexion);

        // baseDatos overrides the saved database; with neither, the catalog is empty and the
        // login's default database is used. MARS is off and pooling on whatever the saved
        // connection says.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = conexion.Servidor,
            InitialCatalog = baseDatos ?? conexion.BaseDatos ?? string.Empty,
            ConnectTimeout = conexion.TiempoEsperaConexion,
            CommandTimeout = conexion.TiempoEsperaComando,
            ApplicationName = conexion.NombreAplicacion,
            TrustServerCertificate = conexion.TrustServerCertificate,
            Encrypt = conexion.Cifrar,
            MultipleActiveResultSets = false,
            Pooling = true
        };

        if (conexion.Autenticacion == AuthenticationType.Windows)
        {
            // UserID and Password stay unset with integrated security.
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = conexion.Usuario ?? string.Empty;
            // BuildSafe writes the mask even when no password is stored. An Unprotect result of
            // null becomes an empty password.
            builder.Password = incluirContrasena ? (_protector.Unprotect(conexion.ContrasenaProtegida) ?? string.Empty) : "***";
        }

        return builder.ConnectionString;
    }
}

using NorveDor.Core.Models;

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Construye y sanea cadenas de conexión de SqlClient.
/// </summary>
public interface IConnectionStringBuilder
{
    /// <summary>
    /// Construye la cadena desde una conexión guardada.
    /// Si se indica <paramref name="baseDatos"/>, sobreescribe la base por defecto
    /// (útil para conectar a una base específica).
    /// </summary>
    string Build(SavedConnection conexion, string? baseDatos = null);

    /// <summary>
    /// Como <see cref="Build"/> pero devuelve la cadena para registro,
    /// con la contraseña oculta. NUNCA usar su salida para conectar.
    /// </summary>
    string BuildSafe(SavedConnection conexion, string? baseDatos = null);

    /// <summary>Oculta el valor de Password= en una cadena existente.</summary>
    string Sanitize(string cadenaConexion);
}

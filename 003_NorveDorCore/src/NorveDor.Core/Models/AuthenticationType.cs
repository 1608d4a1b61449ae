namespace NorveDor.Core.Models;

/// <summary>
/// Tipo de autenticación contra el servidor SQL Server.
/// </summary>
public enum AuthenticationType
{
    /// <summary>
    /// Windows uses integrated security. SqlServer sends a user name and a password.
    /// </summary>
    Windows,
    SqlServer
}

namespace NorveDor.Core.Abstractions;

/// <summary>
/// Protege y recupera contraseñas guardadas.
/// </summary>
public interface IPasswordProtector
{
    /// <summary>Protege una contraseña en texto plano.</summary>
    string Protect(string contrasenaPlana);

    /// <summary>Recupera una contraseña desde su valor protegido.</summary>
    string Unprotect(string contrasenaProtegida);

    /// <summary>Indica si la plataforma soporta el proveedor.</summary>
    bool EstaDisponible { get; }
}

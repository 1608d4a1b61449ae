// Sustituto del cliente de licencias del fabricante (Dravonix.Licencias.Cliente),
// que ningún registro de paquetes sirve. Solo trae los miembros que se llaman.

namespace Dravonix.Licencias.Cliente;

/// <summary>Calcula la huella de la máquina a la que se ata la licencia.</summary>
public interface IMachineFingerprint
{
    /// <summary>La huella del equipo, en hexadecimal.</summary>
    string Compute();
}

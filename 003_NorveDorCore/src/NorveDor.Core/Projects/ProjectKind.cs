namespace NorveDor.Core.Projects;

/// <summary>
/// Tipo de proyecto guardado. Determina qué configuración contiene.
/// </summary>
public enum ProjectKind
{
    /// <summary>
    /// Esquema is first, so an unset ProjectKind reads as Esquema.
    /// </summary>
    Esquema,
    Datos,
    MultiTenant
}

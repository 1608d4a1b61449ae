using Microsoft.Extensions.DependencyInjection;

namespace NorveDor.App.Composition;

/// <summary>
/// Lo que cada cabecera (escritorio, Android) aporta al cableado común de <see cref="ServiciosApp"/>.
/// </summary>
public interface IPlatformModule
{
    /// <summary>Qué sabe hacer esta plataforma dentro de la interfaz.</summary>
    PlatformCapabilities Capacidades { get; }

    /// <summary>Registra los servicios propios de la plataforma.</summary>
    void Registrar(IServiceCollection servicios);
}

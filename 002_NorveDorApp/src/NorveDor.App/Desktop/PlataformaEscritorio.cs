using Microsoft.Extensions.DependencyInjection;
using NorveDor.App.Composition;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Schema;

namespace NorveDor.App.Desktop;

/// <summary>
/// Lo propio del escritorio: los servicios de DacFx (comparación de esquemas, snapshots y
/// multi-tenant) y los diálogos en ventanas propias.
/// </summary>
public sealed class PlataformaEscritorio : IPlatformModule
{
    public PlatformCapabilities Capacidades { get; } = PlatformCapabilities.Escritorio(OperatingSystem.IsWindows());

    public void Registrar(IServiceCollection servicios)
    {
        servicios.AddSingleton<ISchemaComparer, DacFxSchemaComparer>();
        servicios.AddSingleton<ISnapshotService, DacpacSnapshotService>();
        servicios.AddSingleton<IMultiTenantComparer, MultiTenantComparer>();
        servicios.AddSingleton<IDialogHost, WindowDialogHost>();
    }
}

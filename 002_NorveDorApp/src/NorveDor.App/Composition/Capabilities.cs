using Microsoft.Extensions.DependencyInjection;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Progress;

namespace NorveDor.App.Composition;

/// <summary>
/// Qué sabe hacer esta plataforma <b>dentro de la interfaz</b>.
///
/// <para>La comparación de esquemas necesita DacFx. Por eso no está disponible fuera del
/// escritorio. El alcance lo fija la plataforma, no un valor por defecto.</para>
/// </summary>
public sealed record PlatformCapabilities
{
    /// <summary>Nombre de la plataforma.</summary>
    public required string Nombre { get; init; }

    /// <summary>
    /// Schema comparison is on only in the desktop factories, matching the DacFx requirement stated
    /// above.
    /// </summary>
    public required bool Esquema { get; init; }
    public required bool PuedeSalir { get; init; }
    /// <summary>
    /// True only for the Windows desktop; Linux desktop and Android report false.
    /// </summary>
    public required bool GuardaContrasenas { get; init; }

    /// <summary>
    /// Desktop factory: the windows flag picks the name and decides password storage, while schema
    /// comparison and exit are enabled on both desktop variants.
    /// </summary>
    public static PlatformCapabilities Escritorio(bool windows) => new()
    {
        Nombre = windows ? "Escritorio (Windows)" : "Escritorio (Linux)",
        Esquema = true,
        PuedeSalir = true,
        GuardaContrasenas = windows
    };

    /// <summary>
    /// A property, not a field, so each read builds a new record. Record value equality still makes
    /// two reads compare equal.
    /// </summary>
    public static PlatformCapabilities Android => new()
    {
        Nombre = "Android",
        Esquema = false,
        PuedeSalir = false,
        GuardaContrasenas = false
    };
}

/// <summary>
/// El motivo por el que la comparación de esquemas no está disponible, en un único sitio.
/// </summary>
public static class SchemaNoDisponible
{
    public const string Motivo =
        "La comparación de esquemas necesita Microsoft.SqlServer.DacFx, que solo está " +
        "disponible en la versión de escritorio de DravonixSQL Studio.";

    /// <summary>
    /// A new exception per call, so each throw carries its own stack trace.
    /// </summary>
    public static PlatformNotSupportedException Error() => new(Motivo);

    /// <summary>
    /// Registra como <b>singletons</b> los sucedáneos de los tres servicios que dependen de DacFx.
    /// </summary>
    public static void Registrar(IServiceCollection servicios)
    {
        // With Microsoft DI, resolving a single service returns the last registration. Registering
        // these alongside real DacFx implementations would let call order decide which one wins.
        servicios.AddSingleton<ISchemaComparer, ComparadorEsquemaNoDisponible>();
        servicios.AddSingleton<ISnapshotService, SnapshotsNoDisponibles>();
        servicios.AddSingleton<IMultiTenantComparer, MultiTenantNoDisponible>();
    }
}

/// <summary>
/// Sustituto del comparador de esquemas. Quien lo reciba por inyección obtiene un motivo claro y no
/// un error de enlace.
/// </summary>
internal sealed class ComparadorEsquemaNoDisponible : ISchemaComparer
{
    /// <summary>
    /// An expression-bodied throw escapes synchronously from the call instead of arriving as a
    /// faulted task. Callers see it before awaiting.
    /// </summary>
    public Task<SchemaComparisonResultModel> CompareAsync(
        SchemaSource origen, SchemaSource destino, SchemaComparisonOptions opciones,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();

    public Task<string> GenerateScriptAsync(
        SchemaSource origen, SchemaSource destino, SchemaComparisonOptions opciones,
        IReadOnlySet<string>? clavesIncluidas = null, IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();

    public Task<SchemaDeployResult> ApplyAsync(
        SchemaSource origen, SchemaSource destino, SchemaComparisonOptions opciones,
        IReadOnlySet<string>? clavesIncluidas = null, IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();
}

internal sealed class SnapshotsNoDisponibles : ISnapshotService
{
    public string CarpetaSnapshots => string.Empty;

    // Las lecturas responden vacías en vez de lanzar, para que la pantalla pueda cargar.
    public Task<IReadOnlyList<Snapshot>> GetLibraryAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Snapshot>>([]);

    // Construir un dacpac requiere DacFx, así que aquí la respuesta es el motivo.
    public Task<Snapshot> CreateAsync(string cadenaConexion, string baseDatos, string rutaDestino, string nombre,
        string? nota = null, bool esRespaldoAutomatico = false, IProgress<OperationProgress>? progreso = null,
        CancellationToken ct = default) => throw SchemaNoDisponible.Error();

    /// <summary>
    /// Unlike GetLibraryAsync, reading a dacpac's metadata throws, because it needs DacFx.
    /// </summary>
    public Task<Snapshot> ReadMetadataAsync(string rutaDacpac, CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();

    public Task SaveToLibraryAsync(Snapshot snapshot, CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();

    public Task RemoveFromLibraryAsync(Guid id, bool borrarArchivo, CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();
}

internal sealed class MultiTenantNoDisponible : IMultiTenantComparer
{
    /// <summary>
    /// Even resolving targets throws, so the multi-tenant flow stops at its first step.
    /// </summary>
    public Task<IReadOnlyList<string>> ResolveTargetsAsync(MultiTenantConfig configuracion, CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();

    public Task<MultiTenantResult> CompareAllAsync(MultiTenantConfig configuracion, bool generarScripts = false,
        IProgress<OperationProgress>? progreso = null, CancellationToken ct = default) =>
        throw SchemaNoDisponible.Error();
}

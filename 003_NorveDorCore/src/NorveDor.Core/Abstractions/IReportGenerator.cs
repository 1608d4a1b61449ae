using NorveDor.Core.Comparison;
using NorveDor.Core.DataComparison;

namespace NorveDor.Core.Abstractions;

/// <summary>Genera reportes HTML de las comparaciones.</summary>
public interface IReportGenerator
{
    /// <summary>Reporte de comparación de estructura.</summary>
    string BuildSchemaReport(SchemaComparisonResultModel resultado, string? script = null,
        bool incluirDiffs = true);

    /// <summary>Reporte de comparación de datos.</summary>
    string BuildDataReport(DataCompareResult resultado, string? script = null);

    /// <summary>Reporte de cumplimiento multi-tenant.</summary>
    string BuildMultiTenantReport(MultiTenantResult resultado);

    /// <summary>Escribe un HTML en la ruta indicada.</summary>
    Task WriteAsync(string html, string ruta, CancellationToken ct = default);
}

using CommunityToolkit.Mvvm.ComponentModel;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Core.Security;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Fila del grid de diferencias. Puede ser un GRUPO (EsGrupo=true, con
/// TotalGrupo y SeleccionadosGrupo de ese tipo de objeto) o una DIFERENCIA
/// INDIVIDUAL envuelta (con todo el detalle).
/// </summary>
public sealed partial class DifferenceRowViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _incluido;

    /// <summary>Diferencia individual (modo schema).</summary>
    public DifferenceRowViewModel(SchemaDifference diferencia)
    {
        Diferencia = diferencia;
        // This sets the backing field directly so that OnIncluidoChanged does not run during
        // construction and write the same value back.
        _incluido = diferencia.Incluido;
    }

    /// <summary>Fila de grupo (cabecera por tipo de objeto).</summary>
    public DifferenceRowViewModel(SqlObjectType tipo, int total, int seleccionados, ComparisonSummary resumen)
    {
        EsGrupo = true;
        TipoGrupo = tipo;
        TotalGrupo = total;
        SeleccionadosGrupo = seleccionados;
        ResumenGrupo = resumen;
        Diferencia = null;
    }

    /// <summary>True si esta fila es la cabecera de un grupo (tipo de objeto).</summary>
    public bool EsGrupo { get; }

    /// <summary>Diferencia individual (null si es fila de grupo).</summary>
    public SchemaDifference? Diferencia { get; }

    /// <summary>Tipo de objeto del grupo.</summary>
    public SqlObjectType TipoGrupo { get; }

    /// <summary>Total de diferencias del grupo.</summary>
    public int TotalGrupo { get; }

    /// <summary>Cuántas del grupo están seleccionadas.</summary>
    public int SeleccionadosGrupo { get; }

    /// <summary>Resumen del grupo.</summary>
    public ComparisonSummary? ResumenGrupo { get; }

    /// <summary>Texto completo del grupo, p.ej. "6 Procedures (4 sel.)".</summary>
    public string TextoGrupo => $"{TotalGrupo} {TipoGrupo.DisplayNamePlural()} ({SeleccionadosGrupo} sel.)";

    public string Tipo => EsGrupo ? string.Empty : Diferencia!.Tipo.DisplayName();

    /// <summary>
    /// Origin columns stay blank when the object exists only in the destination. Destination
    /// columns do the same for origin-only objects. Every `Diferencia!` relies on the EsGrupo check
    /// short-circuiting first.
    /// </summary>
    public string EsquemaOrigen => EsGrupo || Diferencia!.Estado == DifferenceState.SoloEnDestino
        ? string.Empty
        : Diferencia.Esquema;

    public string NombreOrigen => EsGrupo || Diferencia!.Estado == DifferenceState.SoloEnDestino
        ? string.Empty
        : Diferencia.Nombre;

    public string EsquemaDestino => EsGrupo || Diferencia!.Estado == DifferenceState.SoloEnOrigen
        ? string.Empty
        : Diferencia.Esquema;

    public string NombreDestino => EsGrupo || Diferencia!.Estado == DifferenceState.SoloEnOrigen
        ? string.Empty
        : Diferencia.Nombre;

    /// <summary>
    /// Group rows report Igual, so state-based styling treats them as unchanged.
    /// </summary>
    public DifferenceState Estado => EsGrupo ? DifferenceState.Igual : Diferencia!.Estado;

    public string Simbolo => EsGrupo ? string.Empty : Diferencia!.Estado.Symbol();

    public RiskLevel Riesgo => EsGrupo ? RiskLevel.Ninguno : Diferencia!.Riesgo;

    /// <summary>True si el objeto tiene riesgo.</summary>
    public bool TieneRiesgo => Riesgo != RiskLevel.Ninguno;

    /// <summary>Motivo breve del riesgo (para la celda "Riesgo").</summary>
    public string? MotivoRiesgo => EsGrupo ? null : Diferencia!.MotivoRiesgo;

    /// <summary>
    /// Group rows, Igual differences and differences that cannot be excluded are never markable.
    /// </summary>
    public bool SePuedeMarcar => !EsGrupo && Diferencia!.SePuedeExcluir && Diferencia.Estado != DifferenceState.Igual;

    /// <summary>Texto descriptivo de la fila (grupo o diferencia individual).</summary>
    public override string ToString() => EsGrupo ? TextoGrupo : Diferencia!.ToString();

    /// <summary>
    /// Only individual rows write the checkbox back to the wrapped difference. On a group row the
    /// toggle changes nothing in the model, so the group needs its own handling.
    /// </summary>
    partial void OnIncluidoChanged(bool value)
    {
        if (!EsGrupo) Diferencia!.Incluido = value;
    }
}

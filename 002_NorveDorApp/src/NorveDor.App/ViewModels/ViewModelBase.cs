using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.Core.Progress;
using Serilog;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Base de todos los view-models. Centraliza el estado de ocupación, el
/// progreso y los mensajes, y envuelve la ejecución de operaciones
/// asíncronas con soporte de cancelación para evitar clics dobles.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoEstaOcupado))]
    private bool _estaOcupado;

    [ObservableProperty]
    private string _textoProgreso = string.Empty;

    [ObservableProperty]
    private double? _porcentajeProgreso;

    [ObservableProperty]
    private string _mensajeError;

    [ObservableProperty]
    private string _mensajeExito;

    /// <summary>
    /// Non-null only while EjecutarAsync runs. It is disposed and cleared in finally.
    /// </summary>
    private CancellationTokenSource _cancelacion;

    /// <summary>Indica si el view-model está libre para recibir acciones.</summary>
    public bool NoEstaOcupado => !EstaOcupado;

    /// <summary>Indica si hay una operación en curso con token de cancelación disponible.</summary>
    public bool SePuedeCancelar => _cancelacion is { IsCancellationRequested: false };

    /// <summary>Pide la cancelación de la operación asíncrona en curso, si la hay.</summary>
    [RelayCommand]
    public void Cancelar()
    {
        _cancelacion?.Cancel();
        // SePuedeCancelar is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(SePuedeCancelar));
    }

    /// <summary>Limpia mensajes de error y éxito.</summary>
    protected void LimpiarMensajes()
    {
        MensajeError = null;
        MensajeExito = null;
    }

    /// <summary>
    /// Ejecuta una operación asíncrona mostrando estado de ocupación, progreso y
    /// soporte de cancelación. Devuelve true si terminó correctamente.
    /// </summary>
    protected async Task<bool> EjecutarAsync(
        string descripcion,
        Func<IProgress<OperationProgress>, CancellationToken, Task> operacion)
    {
        // Re-entrancy guard: a call made while busy returns false without running the operation,
        // which blocks double clicks.
        if (EstaOcupado)
        {
            return false;
        }

        LimpiarMensajes();
        // A fresh source per run, since a cancelled one cannot be reset.
        _cancelacion = new CancellationTokenSource();
        EstaOcupado = true;
        TextoProgreso = descripcion;
        PorcentajeProgreso = null;
        OnPropertyChanged(nameof(SePuedeCancelar));

        // Progress<T> captures the context it is created on. Created on the UI thread, its reports
        // update bindable properties there.
        var progreso = new Progress<OperationProgress>(p =>
        {
            TextoProgreso = p.Texto;
            PorcentajeProgreso = p.Porcentaje;
        });

        try
        {
            // Resumes on the UI thread because catch and finally set bound properties.
            await operacion(progreso, _cancelacion.Token).ConfigureAwait(true);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is shown to the user but not logged.
            MensajeError = "La operación se canceló.";
            return false;
        }
        catch (Exception ex)
        {
            MensajeError = ex.Message;
            Log.Error(ex, "Error en la operación: {Descripcion}", descripcion);
            return false;
        }
        finally
        {
            EstaOcupado = false;
            TextoProgreso = string.Empty;
            PorcentajeProgreso = null;
            _cancelacion.Dispose();
            _cancelacion = null;
            OnPropertyChanged(nameof(SePuedeCancelar));
        }
    }

    /// <summary>
    /// Igual que <see cref="EjecutarAsync(string, Func{IProgress{OperationProgress}, CancellationToken, Task})"/>
    /// pero devuelve el resultado de la operación.
    /// </summary>
    protected async Task<T> EjecutarAsync<T>(
        string descripcion,
        Func<IProgress<OperationProgress>, CancellationToken, Task<T>> operacion)
    {
        // If the operation fails, is cancelled or is skipped because the view-model is busy, this
        // returns default(T), which cannot be told apart from a real default result.
        T resultado = default!;
        await EjecutarAsync(descripcion, async (p, ct) => resultado = await operacion(p, ct).ConfigureAwait(true))
            .ConfigureAwait(true);
        return resultado;
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using NorveDor.Core.Utils;

namespace NorveDor.App.Services;

/// <summary>
/// Carga y guarda <see cref="AppSettings"/> en el archivo de preferencias y notifica
/// cuando cambian, para que la ventana aplique el tema y el resto reaccione.
/// </summary>
public sealed class SettingsService
{
    private readonly AppPaths _rutas;

    public SettingsService(AppPaths rutas)
    {
        _rutas = rutas;
    }

    /// <summary>Preferencias vigentes.</summary>
    public AppSettings Actual { get; private set; } = new();

    /// <summary>Se dispara al cambiar alguna preferencia.</summary>
    public event EventHandler Cambiaron;

    /// <summary>Lee las preferencias del disco (o usa valores por defecto).</summary>
    public async Task LoadAsync(CancellationToken ct = default) =>
        Actual = await JsonStore.ReadAsync(_rutas.ArchivoPreferencias, new AppSettings(), ct).ConfigureAwait(false);

    /// <summary>Guarda las preferencias actuales y avisa del cambio.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Writes before raising Cambiaron, so if the write throws the event is not raised.
        await JsonStore.WriteAsync(_rutas.ArchivoPreferencias, Actual, ct).ConfigureAwait(false);
        // After ConfigureAwait(false) this may run off the UI thread. Handlers that touch UI must
        // marshal.
        Cambiaron?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sustituye y guarda un conjunto nuevo de preferencias.</summary>
    public async Task UpdateAsync(AppSettings nuevas, CancellationToken ct = default)
    {
        // Actual is replaced before saving. If the write fails, the in-memory settings stay
        // changed.
        Actual = nuevas ?? throw new ArgumentNullException(nameof(nuevas));
        await SaveAsync(ct).ConfigureAwait(false);
    }
}

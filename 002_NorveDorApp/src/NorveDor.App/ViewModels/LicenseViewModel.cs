/*
 * Shows the licence tab inside the main window: it reads the current licence state and lets the
 * user activate a key, request a trial, revalidate, release the machine or go to purchase. The
 * constructor resolves the state once, and every text, colour and flag the view shows is computed
 * from the Estado property. Each server operation goes through OperarAsync, which stores the
 * returned state, passes it to the main window and sets a success or error message. The activation
 * and trial forms are mutually exclusive: opening one closes the other.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Licencias.Cliente;
using NorveDor.App.Licensing;
using NorveDor.App.Services;

namespace NorveDor.App.ViewModels;

/// <summary>
/// La pestaña de Licencia dentro de la propia ventana: estado, activar con una clave y
/// pedir la prueba sin instalar nada más.
/// </summary>
public sealed partial class LicenseViewModel : DocumentViewModel
{
    private readonly LicenseManager _licencias;
    private readonly LicenseOptions _opciones;
    private readonly IDialogService _dialogos;
    private readonly MainWindowViewModel _principal;

    /// <summary>
    /// Assigning a new state raises change notifications for every computed property that reads it,
    /// so the view refreshes from this one assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsPrueba), nameof(EsPerpetua), nameof(EstaBloqueada),
        nameof(HayLicencia), nameof(TextoEstado), nameof(TextoDetalle), nameof(ColorEstado),
        nameof(AvancePrueba), nameof(TextoTitular), nameof(ClaveEnmascarada), nameof(TextoEquipos))]
    private LicenseState _estado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SePuedeActivar))]
    private string _clave = string.Empty;

    /// <summary>
    /// Set in the constructor from the licence holder, so an existing holder's address is filled in
    /// for the forms.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SePuedeActivar), nameof(SePuedePedirPrueba))]
    private string _correo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SePuedePedirPrueba))]
    private string _nombre = string.Empty;

    [ObservableProperty]
    private string _empresa = string.Empty;

    [ObservableProperty]
    private bool _activando;

    [ObservableProperty]
    private bool _pidiendoPrueba;

    /// <param name="principal">La ventana que toma el estado nuevo.</param>
    public LicenseViewModel(
        MainWindowViewModel principal,
        LicenseManager licencias,
        LicenseOptions opciones,
        IDialogService dialogos)
    {
        _principal = principal;
        _licencias = licencias;
        _opciones = opciones;
        _dialogos = dialogos;

        Titulo = "Licencia";
        Descripcion = "Licencia de DravonixSQL Studio";
        ColorPestana = "#C9A227";
        Icono = "🔑";

        // Resolved synchronously once, so the tab opens showing the stored state before any
        // network call.
        _estado = licencias.Resolve();
        _correo = _estado.Holder;
    }

    /// <summary>
    /// Mientras no haya licencia la clave y la prueba viven aquí, la única pestaña: no se deja
    /// cerrar.
    /// </summary>
    public override bool SePuedeCerrar => LicenseGuard.CanOpenSession(Estado);

    /// <summary>Versión de prueba.</summary>
    public bool EsPrueba => Estado.Status == LicenseStatus.Trial;

    /// <summary>Licencia perpetua.</summary>
    public bool EsPerpetua => Estado.Status == LicenseStatus.Perpetual;

    /// <summary>No hay licencia que deje abrir sesiones.</summary>
    public bool EstaBloqueada => !LicenseGuard.CanOpenSession(Estado);

    /// <summary>La licencia firmada cargada, para decidir si se muestran sus datos.</summary>
    public bool HayLicencia => Estado.Payload is not null;

    /// <summary>El nombre del estado, en lenguaje de persona.</summary>
    public string TextoEstado
    {
        get
        {
            return Estado.Status switch
            {
                LicenseStatus.Trial => "Versión de prueba",
                LicenseStatus.Perpetual => "Licencia perpetua",
                LicenseStatus.GraceOffline => "Hay que revalidar la licencia",
                LicenseStatus.GraceExpired => "La licencia necesita revalidarse",
                LicenseStatus.Expired => "La licencia caducó",
                LicenseStatus.Revoked => "Licencia revocada",
                LicenseStatus.Invalid => "Licencia no válida",
                _ => "Sin licencia",
            };
        }
    }

    /// <summary>Línea de detalle bajo el estado.</summary>
    public string TextoDetalle
    {
        get
        {
            // Status values without a case of their own fall through to the no-licence text.
            switch (Estado.Status)
            {
                case LicenseStatus.Trial:
                    return $"Quedan {Estado.DaysLeft(_licencias.Now)} de {Estado.TotalDays} días.";
                case LicenseStatus.Perpetual:
                    return "Sin caducidad.";
                case LicenseStatus.GraceOffline:
                    return "Sigue funcionando, pero conviene conectarse para revalidarla.";
                case LicenseStatus.GraceExpired:
                    return "Pasó el plazo para trabajar sin conexión. Conéctate y revalida para continuar.";
                case LicenseStatus.Expired:
                    return "Venció el " + Fecha(Estado.ExpiresUtc) + ".";
                case LicenseStatus.Revoked:
                    return "Esta licencia se revocó desde el servidor.";
                case LicenseStatus.Invalid:
                    return "La firma no cuadra, o es de otro equipo o de otro producto.";
                default:
                    return "Este equipo no tiene ninguna licencia activada.";
            }
        }
    }

    /// <summary>Color del estado, en los tonos del proyecto.</summary>
    public string ColorEstado
    {
        get
        {
            // The Trial case switches to the same colour as the error states once
            // LicenseGuard.ShouldWarn says the trial is close to ending.
            switch (Estado.Status)
            {
                case LicenseStatus.Perpetual:
                    return "#4CAF50";
                case LicenseStatus.Trial:
                    return LicenseGuard.ShouldWarn(Estado, _licencias.Now, _opciones) ? "#E53935" : "#FFC24A";
                case LicenseStatus.GraceOffline:
                    return "#FFC24A";
                default:
                    return "#E53935";
            }
        }
    }

    /// <summary>Porcentaje de prueba restante, para la barrita.</summary>
    public double AvancePrueba
    {
        get
        {
            // Returns 0 when either day count is missing or the total is not positive, which also
            // avoids dividing by zero. For example, 7 days left of 30 gives 7 * 100 / 30 ≈ 23.3;
            // the clamp keeps an overdue trial from going below 0.
            int? dias = Estado.DaysLeft(_licencias.Now);
            if (dias is not { } quedan || Estado.TotalDays is not { } total || total <= 0)
            {
                return 0;
            }

            return Math.Clamp(quedan * 100d / total, 0, 100);
        }
    }

    /// <summary>El texto del botón de compra, con el precio.</summary>
    public string TextoBotonComprar => string.Create(Cultura, $"Comprar licencia perpetua — {89.99m:C} USD");

    /// <summary>La clave con todo enmascarado menos el último bloque, para no exponerla entera.</summary>
    public string ClaveEnmascarada
    {
        get
        {
            // A null or empty suffix yields an empty string, so nothing masked is shown when no
            // key is known.
            string? sufijo = _licencias.KeySuffix;
            if (sufijo is not { Length: > 0 })
            {
                return string.Empty;
            }

            return "ORIONSQL-•••••-•••••-•••••-" + sufijo;
        }
    }

    /// <summary>El nombre del equipo, para reconocerlo en la lista de equipos.</summary>
    public string NombreEquipo => LicenseOptions.CurrentMachineName();

    /// <summary>La huella con guiones cada cuatro caracteres.</summary>
    public string HuellaCorta
    {
        // Only the first twelve characters are shown, in three groups of four. For example,
        // "abcdef0123456789" becomes "ABCD-EF01-2345". Shorter fingerprints are returned whole,
        // upper-cased, because the Substring calls would throw on them.
        get
        {
            string huella = _licencias.Fingerprint;
            if (huella.Length < 12)
            {
                return huella.ToUpperInvariant();
            }

            return $"{huella[..4]}-{huella.Substring(4, 4)}-{huella.Substring(8, 4)}".ToUpperInvariant();
        }
    }

    /// <summary>Quién recibió la licencia.</summary>
    public string TextoTitular => Estado.Holder;

    /// <summary>Los equipos ocupados por los asientos de la licencia.</summary>
    public string TextoEquipos
    {
        get
        {
            // A maximum of zero or less is shown as a dash instead of "0 de 0". Otherwise the text
            // reads, for example, "2 de 3".
            if (Estado.MaxActivations <= 0)
            {
                return "—";
            }

            return $"{Estado.ActiveDevices} de {Estado.MaxActivations}";
        }
    }

    /// <summary>Hay clave y datos de contacto.</summary>
    public bool SePuedeActivar => Clave.Trim().Length > 0 && CorreoValido;

    /// <summary>Hay nombre y datos de contacto.</summary>
    public bool SePuedePedirPrueba => CorreoValido && Nombre.Trim().Length > 0;

    /// <summary>
    /// Checks only that the address is not blank and contains an '@'. It gates both commands, so
    /// neither can run with an empty address.
    /// </summary>
    private bool CorreoValido => !string.IsNullOrWhiteSpace(Correo) && Correo.Contains('@', StringComparison.Ordinal);

    /// <summary>
    /// GetCultureInfo returns a cached, read-only culture, so reading this property repeatedly does
    /// not allocate a new one.
    /// </summary>
    private static CultureInfo Cultura => CultureInfo.GetCultureInfo("es-MX");

    [RelayCommand]
    private void AbrirActivacion()
    {
        // Old messages are cleared so a result from a previous operation is not shown over the new
        // form.
        LimpiarMensajes();
        Activando = true;
        PidiendoPrueba = false;
    }

    [RelayCommand]
    private void AbrirPrueba()
    {
        LimpiarMensajes();
        PidiendoPrueba = true;
        Activando = false;
    }

    [RelayCommand]
    private void CerrarFormulario()
    {
        // Only hides the forms. The typed key and contact fields are kept.
        Activando = false;
        PidiendoPrueba = false;
    }

    [RelayCommand]
    private Task PedirPruebaAsync()
    {
        // The empty-or-blank company is sent as null through Vacio; the email and name are
        // trimmed.
        return OperarAsync(
            "Pidiendo la licencia de prueba",
            ct => _licencias.StartTrialAsync(
                Correo.Trim(),
                Nombre.Trim(),
                Vacio(Empresa),
                ct));
    }

    [RelayCommand]
    private Task ActivarLicenciaAsync()
    {
        return OperarAsync(
            "Activando la licencia",
            ct => _licencias.ActivateAsync(
                Clave.Trim(),
                Correo.Trim(),
                Nombre.Trim(),
                Vacio(Empresa),
                ct));
    }

    [RelayCommand]
    private Task RevalidarAsync()
    {
        // The revalidation method is passed directly because it already takes only the
        // cancellation token.
        return OperarAsync("Revalidando la licencia", _licencias.RevalidateAsync);
    }

    [RelayCommand]
    private async Task LiberarAsync()
    {
        // Releasing frees a seat on the server, so the user must confirm first. Declining returns
        // without any call. ConfigureAwait(true) resumes on the captured context, which keeps the
        // later property changes on the thread the view is bound to.
        var confirmar = await _dialogos.ConfirmAsync(
            "Liberar este equipo",
            "La licencia dejará de funcionar en este equipo y podrás activarla en otro. "
            + "No se pierde: puedes volver a activarla aquí cuando quieras.",
            "Liberar").ConfigureAwait(true);
        if (!confirmar)
        {
            return;
        }

        await OperarAsync("Liberando el equipo", _licencias.ReleaseAsync).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopiarHuellaAsync()
    {
        // The success message is set only when the copy reports success. On failure nothing is
        // shown.
        bool copiada = await _dialogos.CopyTextAsync(_licencias.Fingerprint).ConfigureAwait(true);
        if (copiada)
        {
            MensajeExito = "Código del equipo copiado.";
        }
    }

    [RelayCommand]
    private void Comprar()
    {
        // When the browser cannot be opened, the address is put in the error message so the user
        // can type it in.
        bool abierto = LicenciaDravonixSql.AbrirEnNavegador("https://tienda-sql.example/sql-studio");
        if (!abierto)
        {
            MensajeError = "No se pudo abrir el navegador. Entra a https://tienda-sql.example/sql-studio";
        }
    }

    /// <summary>
    /// Wraps a licence operation in the base class's EjecutarAsync. The operation's own result
    /// decides the outcome: a state that cannot open sessions is reported as an error even though
    /// no exception was thrown.
    /// </summary>
    private async Task OperarAsync(string descripcion, Func<CancellationToken, Task<LicenseState>> operacion)
    {
        await EjecutarAsync(descripcion, async (_, ct) =>
        {
            LicenseState nuevo = await operacion(ct).ConfigureAwait(true);
            // Assigning here refreshes this tab's bound texts before the main window is told.
            Estado = nuevo;

            // Toda la ventana puede haber dejado de estar bloqueada o seguir estándolo.
            _principal.NotificarLicencia(nuevo);

            // On success the typed key is cleared and both forms close. On failure the form and
            // its input stay so the user can correct them.
            if (LicenseGuard.CanOpenSession(nuevo))
            {
                Clave = string.Empty;
                Activando = false;
                PidiendoPrueba = false;
                // Prefers the message carried by the state and falls back to the generic text when
                // it is blank.
                MensajeExito = Mensaje(nuevo, "Listo.");
            }
            else
            {
                MensajeError = Mensaje(nuevo, "No se pudo completar la operación.");
            }
        }).ConfigureAwait(true);
    }

    private static string Mensaje(LicenseState estado, string porOmision)
    {
        return string.IsNullOrWhiteSpace(estado.Message) ? porOmision : estado.Message;
    }

    private static string? Vacio(string texto)
    {
        // Turns a blank optional field into null, and otherwise trims it, so whitespace is never
        // sent as a value.
        return string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
    }

    private static string Fecha(DateTimeOffset? cuando)
    {
        // Converts to local time before formatting with the es-MX month names. A missing date
        // becomes a dash.
        return cuando?.ToLocalTime().ToString("d 'de' MMMM 'de' yyyy", Cultura) ?? "—";
    }
}

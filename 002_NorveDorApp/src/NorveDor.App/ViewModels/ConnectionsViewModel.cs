/*
 * Keeps a set of observable form fields in step with one saved connection held in _editada. Cargar
 * copies a connection into the fields, and DesdeFormulario builds the result from _editada plus
 * the fields; saving or deleting goes through the repository, after which RefrescarAsync reloads
 * the list and reselects the edited connection by Id. The list loads only on the first activation,
 * and a stored password is never put back into the form.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveDor.App.Services;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Models;
using NorveDor.Data.Connections;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Conexiones SQL guardadas: alta, edición, borrado y prueba. El repositorio protege las
/// contraseñas con DPAPI; donde DPAPI no existe, la contraseña no se guarda.
/// </summary>
public sealed partial class ConnectionsViewModel : DocumentViewModel
{
    private readonly IConnectionRepository _conexiones;
    private readonly IConnectionStringBuilder _constructor;
    private readonly IMetadataReader _metadatos;
    private readonly IPasswordProtector _protector;
    private readonly IDialogService _dialogos;
    /// <summary>
    /// The connection the form is editing; its Id and any fields the form lacks come from here when
    /// DesdeFormulario builds the result. It starts as a blank connection.
    /// </summary>
    private SavedConnection _editada = new();
    /// <summary>
    /// Set on the first activation so the list is read only once that way; later reloads come from
    /// saving, deleting or the Refrescar command.
    /// </summary>
    private bool _cargado;

    /// <summary>Las conexiones guardadas.</summary>
    public ObservableCollection<SavedConnection> Conexiones { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    private SavedConnection? _conexionSeleccionada;

    [ObservableProperty] private string _nombre = string.Empty;
    [ObservableProperty] private string _servidor = string.Empty;
    [ObservableProperty] private string? _baseDatos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsAutenticacionSql))]
    private AuthenticationType _autenticacion;

    [ObservableProperty] private string? _usuario;
    [ObservableProperty] private string? _contrasena;
    [ObservableProperty] private bool _cifrar;
    [ObservableProperty] private bool _confiarCertificado;
    [ObservableProperty] private bool _esFavorita;
    [ObservableProperty] private int _tiempoEsperaConexion;
    [ObservableProperty] private int _tiempoEsperaComando;

    /// <summary>Cuántas conexiones hay y en qué archivo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayEstado))]
    private string _estado = string.Empty;

    /// <summary>Los modos de autenticación que ofrece el formulario.</summary>
    public static IReadOnlyList<AuthenticationType> Autenticaciones { get; } = Enum.GetValues<AuthenticationType>();

    /// <summary>Sin DPAPI las contraseñas de SQL Server no se guardan.</summary>
    public bool DpapiNoDisponible => !_protector.EstaDisponible;

    public bool EsAutenticacionSql => Autenticacion == AuthenticationType.SqlServer;

    public bool HaySeleccion => ConexionSeleccionada is not null;

    public bool HayEstado => !string.IsNullOrEmpty(Estado);

    public ConnectionsViewModel(
        MainWindowViewModel principal, IConnectionRepository conexiones, IConnectionStringBuilder constructor,
        IMetadataReader metadatos, IPasswordProtector protector, IDialogService dialogos)
    {
        _conexiones = conexiones;
        _constructor = constructor;
        _metadatos = metadatos;
        _protector = protector;
        _dialogos = dialogos;
        Titulo = "Conexiones";
        Descripcion = "Conexiones SQL guardadas";
        ColorPestana = "#546E7A";
        Icono = "🔌";
        // Fills the form with a blank connection's values so the fields start from its defaults.
        Cargar(_editada);
    }

    public override async Task ActivarAsync()
    {
        // The flag is set before the await, so a second activation while the first refresh runs
        // does not start another.
        if (_cargado) return;
        _cargado = true;
        await RefrescarCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    partial void OnConexionSeleccionadaChanged(SavedConnection? value)
    {
        // Null is ignored, so clearing the selection, as Nueva and a refresh without a match do,
        // keeps what is in the form.
        if (value is not null) Cargar(value);
    }

    /// <summary>Pasa una conexión al formulario; la contraseña guardada no se muestra.</summary>
    private void Cargar(SavedConnection conexion)
    {
        _editada = conexion;
        Nombre = conexion.Nombre;
        Servidor = conexion.Servidor;
        BaseDatos = conexion.BaseDatos;
        Autenticacion = conexion.Autenticacion;
        Usuario = conexion.Usuario;
        // The field always starts empty; on save, an empty field means the stored password is
        // kept.
        Contrasena = null;
        Cifrar = conexion.Cifrar;
        ConfiarCertificado = conexion.TrustServerCertificate;
        EsFavorita = conexion.Favorita;
        TiempoEsperaConexion = conexion.TiempoEsperaConexion;
        TiempoEsperaComando = conexion.TiempoEsperaComando;
    }

    /// <summary>La conexión en edición con los valores del formulario.</summary>
    private SavedConnection DesdeFormulario()
    {
        // Starting from _editada carries over its Id and every field the form does not show.
        var conexion = _editada.Clone();
        conexion.Nombre = Nombre;
        conexion.Servidor = Servidor;
        // A blank or whitespace-only database name becomes null rather than an empty name.
        conexion.BaseDatos = string.IsNullOrWhiteSpace(BaseDatos) ? null : BaseDatos;
        conexion.Autenticacion = Autenticacion;
        conexion.Usuario = Usuario;
        conexion.Cifrar = Cifrar;
        conexion.TrustServerCertificate = ConfiarCertificado;
        conexion.Favorita = EsFavorita;
        conexion.TiempoEsperaConexion = TiempoEsperaConexion;
        conexion.TiempoEsperaComando = TiempoEsperaComando;
        return conexion;
    }

    [RelayCommand]
    private async Task RefrescarAsync()
    {
        var guardadas = await _conexiones.GetAllAsync().ConfigureAwait(true);
        Conexiones.Clear();
        foreach (var conexion in guardadas) Conexiones.Add(conexion);
        // Matching the Id of _editada keeps the edited connection selected after the reload; with
        // no match the selection becomes null and the form keeps its values.
        ConexionSeleccionada = Conexiones.FirstOrDefault(c => c.Id == _editada.Id);
        // For example, three saved connections give 3 conexión(es) followed by the repository's
        // file path.
        Estado = $"{Conexiones.Count} conexión(es) en {_conexiones.RutaArchivo}";
    }

    [RelayCommand]
    private void Nueva()
    {
        // Clearing the selection loads nothing, so the following Cargar alone decides what the
        // form shows.
        ConexionSeleccionada = null;
        Cargar(new SavedConnection());
        LimpiarMensajes();
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        // Name and server are the only required fields; without them nothing is saved and an error
        // message is shown.
        if (string.IsNullOrWhiteSpace(Nombre) || string.IsNullOrWhiteSpace(Servidor))
        {
            MensajeError = "Escribe el nombre y el servidor de la conexión.";
            return;
        }

        var conexion = DesdeFormulario();
        // Vacía conserva la guardada; sin DPAPI no se guarda ninguna (nunca en texto plano).
        var contrasena = DpapiNoDisponible || string.IsNullOrEmpty(Contrasena) ? null : Contrasena;
        if (await EjecutarAsync("Guardando la conexión",
                (_, ct) => _conexiones.SaveAsync(conexion, contrasena, ct)).ConfigureAwait(true))
        {
            // The saved connection becomes _editada before the refresh, so RefrescarAsync finds
            // and reselects it by Id; this runs only when EjecutarAsync reports success.
            _editada = conexion;
            await RefrescarAsync().ConfigureAwait(true);
            MensajeExito = $"Conexión «{conexion.Nombre}» guardada.";
        }
    }

    [RelayCommand]
    private async Task EliminarAsync()
    {
        // With nothing selected the command does nothing; otherwise the user must confirm in a
        // dialog before anything is deleted.
        if (ConexionSeleccionada is not { } conexion) return;
        if (!await _dialogos.ConfirmAsync("Eliminar conexión",
                $"¿Eliminar la conexión «{conexion.Nombre}»?", "Eliminar").ConfigureAwait(true)) return;

        if (await EjecutarAsync("Eliminando la conexión",
                (_, ct) => _conexiones.DeleteAsync(conexion.Id, ct)).ConfigureAwait(true))
        {
            // Nueva first resets _editada to a blank connection, so the refresh does not look for
            // the deleted connection's Id.
            Nueva();
            await RefrescarAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Prueba los datos del formulario, con la contraseña escrita aunque no se haya guardado.</summary>
    [RelayCommand]
    private async Task ProbarConexionAsync()
    {
        // The string comes from the current form values, not from the stored connection; the typed
        // password is added only for SQL Server authentication, and only when one was typed.
        string cadena = _constructor.Build(DesdeFormulario());
        if (EsAutenticacionSql && !string.IsNullOrEmpty(Contrasena)) cadena = SqlConnectionStringBuilderService.WithPassword(cadena, Contrasena);

        await EjecutarAsync("Probando la conexión", async (_, ct) =>
        {
            var prueba = await _metadatos.TestConnectionAsync(cadena, ct).ConfigureAwait(true);
            // Success shows the result message followed by the server version; failure shows only
            // the message.
            if (prueba.Exito) MensajeExito = $"{prueba.Mensaje} {prueba.VersionServidor}";
            else MensajeError = prueba.Mensaje;
        }).ConfigureAwait(true);
    }
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.SqlClient;
using NorveDor.Core.Abstractions;
using NorveDor.Core.Comparison;
using NorveDor.Core.Models;
using NorveDor.Data.Connections;

namespace NorveDor.App.ViewModels;

/// <summary>
/// Uno de los dos extremos de un proyecto en el editor: un servidor con su base o un
/// <c>.dacpac</c> (cuando hay ruta). Se prueba contra el servidor y se vuelca a un <see cref="SchemaSource"/>.
/// </summary>
public sealed partial class EndpointViewModel : ObservableObject
{
    private readonly IMetadataReader _metadatos;
    private readonly IConnectionStringBuilder _constructor;

    [ObservableProperty] private string _servidor = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsaAutenticacionSql))]
    private AuthenticationType _autenticacion;

    [ObservableProperty] private string? _usuario;
    [ObservableProperty] private string? _contrasena;
    [ObservableProperty] private string? _baseDatos;
    [ObservableProperty] private bool _confiarCertificado = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsDacpac))]
    private string? _rutaDacpac;

    [ObservableProperty] private string? _mensajePrueba;
    [ObservableProperty] private bool _pruebaExitosa;

    public EndpointViewModel(string titulo, IMetadataReader metadatos, IConnectionStringBuilder constructor)
    {
        Titulo = titulo;
        _metadatos = metadatos;
        _constructor = constructor;
    }

    public string Titulo { get; }

    /// <summary>Los modos de autenticación que ofrece el panel.</summary>
    public static IReadOnlyList<AuthenticationType> Autenticaciones { get; } = Enum.GetValues<AuthenticationType>();

    /// <summary>Las bases del servidor, leídas al probar la conexión.</summary>
    public ObservableCollection<string> BasesDatos { get; } = [];

    public bool UsaAutenticacionSql => Autenticacion == AuthenticationType.SqlServer;

    public bool EsDacpac => !string.IsNullOrWhiteSpace(RutaDacpac);

    public string Descripcion => EsDacpac ? Path.GetFileName(RutaDacpac!) : AConexion().Descripcion;

    /// <summary>Pasa un origen guardado al panel.</summary>
    public void Cargar(SchemaSource fuente)
    {
        var cadena = new SqlConnectionStringBuilder(fuente.CadenaConexion ?? string.Empty);
        Servidor = cadena.DataSource;
        Autenticacion = string.IsNullOrEmpty(cadena.UserID) ? AuthenticationType.Windows : AuthenticationType.SqlServer;
        Usuario = cadena.UserID;
        Contrasena = cadena.Password;
        ConfiarCertificado = string.IsNullOrEmpty(fuente.CadenaConexion) || cadena.TrustServerCertificate;
        RutaDacpac = fuente.Tipo == SchemaSourceKind.Dacpac ? fuente.RutaDacpac : null;
        PonerBases(fuente.BaseDatos is null ? [] : [fuente.BaseDatos], fuente.BaseDatos);
        MensajePrueba = null;
    }

    /// <summary>El origen que describe el panel, para el proyecto.</summary>
    public SchemaSource AModelo() => EsDacpac
        ? SchemaSource.FromDacpac(RutaDacpac!)
        : new SchemaSource
        {
            Tipo = SchemaSourceKind.BaseDatos,
            CadenaConexion = string.IsNullOrWhiteSpace(Servidor) ? null : ConstruirCadena(),
            BaseDatos = string.IsNullOrWhiteSpace(BaseDatos) ? null : BaseDatos
        };

    /// <summary>La cadena de conexión al servidor y la base del panel, con la contraseña escrita.</summary>
    public string ConstruirCadena()
    {
        string cadena = _constructor.Build(AConexion());
        return UsaAutenticacionSql ? SqlConnectionStringBuilderService.WithPassword(cadena, Contrasena ?? string.Empty) : cadena;
    }

    /// <summary>El servidor y la base del panel como conexión, sin contraseña.</summary>
    private SavedConnection AConexion() => new()
    {
        Servidor = Servidor,
        BaseDatos = BaseDatos,
        Autenticacion = Autenticacion,
        Usuario = Usuario,
        TrustServerCertificate = ConfiarCertificado
    };

    /// <summary>Prueba la conexión y, si responde, lee sus bases.</summary>
    public async Task ProbarAsync(CancellationToken ct)
    {
        string cadena = ConstruirCadena();
        var prueba = await _metadatos.TestConnectionAsync(cadena, ct).ConfigureAwait(true);
        PruebaExitosa = prueba.Exito;
        MensajePrueba = prueba.Exito ? $"{prueba.Mensaje} {prueba.VersionServidor}" : prueba.Mensaje;
        if (prueba.Exito)
            PonerBases(await _metadatos.GetDatabasesAsync(cadena, ct: ct).ConfigureAwait(true), BaseDatos);
    }

    public void CopiarDesde(EndpointViewModel otro)
    {
        Servidor = otro.Servidor;
        Autenticacion = otro.Autenticacion;
        Usuario = otro.Usuario;
        Contrasena = otro.Contrasena;
        ConfiarCertificado = otro.ConfiarCertificado;
        RutaDacpac = otro.RutaDacpac;
        PonerBases(otro.BasesDatos.ToList(), otro.BaseDatos);
        MensajePrueba = null;
    }

    /// <summary>La lista de bases guarda la elegida, para que el combo la muestre.</summary>
    private void PonerBases(IReadOnlyList<string> bases, string? elegida)
    {
        BasesDatos.Clear();
        foreach (string nombre in bases) BasesDatos.Add(nombre);
        if (elegida is not null && !BasesDatos.Contains(elegida)) BasesDatos.Add(elegida);
        BaseDatos = elegida;
    }
}

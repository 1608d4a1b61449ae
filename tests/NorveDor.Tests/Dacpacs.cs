using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NorveDor.Tests;

/// <summary>Paquetes .dacpac construidos en la prueba a partir de texto T-SQL, y carpetas temporales.</summary>
internal static class Dacpacs
{
    /// <summary>
    /// Every call builds in a fresh folder, so tests may reuse a name such as "origen". The file is
    /// named after it, which is what reports show.
    /// </summary>
    public static string Construir(string nombre, params string[] sentencias)
    {
        var ruta = Path.Combine(Temporal(), nombre + ".dacpac");
        // The model targets Sql160 and is disposed once the package is written.
        using var modelo = new TSqlModel(SqlServerVersion.Sql160, new TSqlModelOptions());
        for (var i = 0; i < sentencias.Length; i++)
            modelo.AddObjects(sentencias[i]);
        DacPackageExtensions.BuildPackage(ruta, modelo, new PackageMetadata { Name = nombre, Version = "1.0.0" });
        return ruta;
    }

    public static string Temporal()
    {
        // A unique subfolder per call keeps runs from sharing files. Nothing here deletes it.
        var carpeta = Path.Combine(Path.GetTempPath(), "norvedor-pruebas", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>Una cadena de conexión a un servidor que no existe en esta máquina (falla rápido).</summary>
    public const string ServidorInalcanzable =
        "Server=tcp:127.0.0.1,1;Database=Ventas;User ID=sa;Password=x;Encrypt=False;Connect Timeout=2";
}

/*
 * Holds the file-type filters that are passed to the open and save pickers. Each static property
 * is built once, and the same instance is returned on every read.
 */
using Avalonia.Platform.Storage;

namespace NorveDor.App.Services;

/// <summary>Los tipos de archivo que ofrecen los selectores de abrir y guardar.</summary>
public static class FiltrosArchivo
{
    public static FilePickerFileType Dacpac { get; } = new("Snapshot de esquema (*.dacpac)") { Patterns = ["*.dacpac"] };
    /// <summary>
    /// Files ending in .html and files ending in .htm both match this filter.
    /// </summary>
    public static FilePickerFileType Html { get; } = new("Reporte HTML (*.html)") { Patterns = ["*.html", "*.htm"] };
    public static FilePickerFileType Proyecto { get; } = new("Proyecto de DravonixSQL (*.ossproj)") { Patterns = ["*.ossproj"] };
    public static FilePickerFileType Sql { get; } = new("Script SQL (*.sql)") { Patterns = ["*.sql"] };
    public static FilePickerFileType Texto { get; } = new("Texto (*.txt)") { Patterns = ["*.txt"] };
    public static FilePickerFileType Csv { get; } = new("CSV (*.csv)") { Patterns = ["*.csv"] };
    public static FilePickerFileType Excel { get; } = new("Libro de Excel (*.xlsx)") { Patterns = ["*.xlsx"] };
    /// <summary>
    /// The "*" pattern matches every file, whatever its extension.
    /// </summary>
    public static FilePickerFileType Todos { get; } = new("Todos los archivos") { Patterns = ["*"] };
}

using System.Text.Json.Serialization;

namespace DataDownloader.Models;

/// <summary>
/// How a device's file is turned into something an operator can work with, for a device that
/// saves work out to its own storage medium rather than speaking to the application.
/// </summary>
/// <remarks>
/// The filter is the pattern the file dialog is given, and its label is how the dialog names the
/// source file.
/// </remarks>
public class FileImportSettings
{
    /// <summary>The dialog filter, in OpenFileDialog's Filter syntax.</summary>
    public string FileFilter { get; set; } = "All files (*.*)|*.*";

    /// <summary>
    /// The converter a fetched file is given, by the key <see cref="Services.FileConversion.FileConverterCatalog"/> resolves.
    /// </summary>
    /// <remarks>
    /// A string key rather than an enum, for the reason <see cref="Device.Page"/> is one: a second device with the
    /// same import registers beside the first instead of editing a shared list.
    /// </remarks>
    public string Converter { get; set; } = string.Empty;

    /// <summary>
    /// How the converted records reach the operator.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FileImportOutputKind OutputKind { get; set; }

    /// <summary>
    /// Where a companion application keeps this device's files on this machine, or null when there
    /// is none.
    /// </summary>
    public LocalSourceSettings? LocalSource { get; set; }

    /// <summary>
    /// The extension the converted file is written with.
    /// </summary>
    public string OutputExtension { get; set; } = ".json";
}

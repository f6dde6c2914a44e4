using DataDownloader.Services.Logging;
using System.IO;
using IxveTec.VibScanner2;

namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Converts a route copied off a VibScanner 2's SD card into CSV, by handing the work to
/// <see cref="VibScanner2RouteExporter"/> in IxveTec.
/// </summary>
public sealed class VibScanner2RouteConverter : IFileConverter
{
    /// <summary>The key this converter is registered under in the device catalogue.</summary>
    public const string ConverterKey = "VibScanner2Route";

    /// <inheritdoc />
    public string Key => ConverterKey;

    /// <inheritdoc />
    public string OutputFormats => "CSV";

    /// <summary>
    /// What the last conversion wrote, kept on the instance because
    /// <see cref="IFileConverter.Convert"/> returns nothing. Null until a conversion has completed.
    /// </summary>
    public RouteExportSummary? LastExport { get; private set; }

    /// <inheritdoc />
    public string? ResultSummary
    {
        get
        {
            if (LastExport is null)
            {
                return null;
            }

            // The file count is always stated, even when it is zero.
            var files = LastExport.ConvertedFileCount == 1
                ? "1 measurement file converted to CSV"
                : $"{LastExport.ConvertedFileCount} measurement files converted to CSV";

            // The documents clause is left out altogether at zero; 2 gives ", 2 documents
            // updated".
            var documents = LastExport.UpdatedDocumentCount == 1
                ? ", 1 document updated"
                : LastExport.UpdatedDocumentCount > 0
                    ? $", {LastExport.UpdatedDocumentCount} documents updated"
                    : string.Empty;

            return files + documents + ".";
        }
    }

    /// <inheritdoc />
    public void Convert(string sourcePath, string destinationPath)
    {
        try
        {
            // Set only on success, so a failed export keeps the previous summary.
            LastExport = new VibScanner2RouteExporter().Export(sourcePath, destinationPath);
        }
        catch (VibScanner2FormatException exception)
        {
            // The format exception's message is passed through as the operator sentence.
            throw new FileConversionException(exception.Message, exception);
        }
        catch (FileNotFoundException exception)
        {
            throw new FileConversionException(
                "The file could not be found:" + Environment.NewLine + sourcePath,
                exception);
        }
    }
}

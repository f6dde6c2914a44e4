using System.IO;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V;

namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Converts an SMFT-1000's native record file into JSON, using IxveTec's
/// <see cref="Smft1000JsonExporter"/> for the conversion itself.
/// </summary>
public sealed class Smft1000JsonConverter : IFileConverter
{
    /// <summary>The key this converter is registered under in the device catalogue.</summary>
    public const string ConverterKey = "Smft1000Json";

    /// <inheritdoc />
    public string Key => ConverterKey;

    /// <inheritdoc />
    public void Convert(string sourcePath, string destinationPath)
    {
        try
        {
            // Returns no summary, so this converter leaves ResultSummary at the interface default
            // of null.
            new Smft1000JsonExporter().ExportToJsonFile(sourcePath, destinationPath);
        }
        catch (UnsupportedSmftProtocolException exception)
        {
            // The protocol exception's own message is not shown; the operator is told to update
            // instead.
            throw new FileConversionException(
                "This file was produced by a newer SMFT-1000 than this version of Data Downloader understands, " +
                "so it cannot be converted. Please update Data Downloader.",
                exception);
        }
        catch (FileNotFoundException exception)
        {
            // Same wording as the other converters for a missing source, with the path on its own
            // line.
            throw new FileConversionException(
                "The file could not be found:" + Environment.NewLine + sourcePath,
                exception);
        }
    }
}

using DataDownloader.Services.Logging;
using System.Globalization;
using System.IO;
using IxveTec.VibGuard;

namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Converts a VIBGuard's exported files into CSV, by handing the work to
/// <see cref="VibGuardExporter"/> in IxveTec.
/// </summary>
public sealed class VibGuardExportConverter : IFileConverter
{
    /// <summary>The key this converter is registered under in the device catalogue.</summary>
    public const string ConverterKey = "VibGuardExport";

    /// <inheritdoc />
    public string Key => ConverterKey;

    /// <inheritdoc />
    public string OutputFormats => "CSV";

    /// <summary>
    /// What the last conversion produced, kept on the instance because
    /// <see cref="IFileConverter.Convert"/> returns nothing. Null until a conversion has completed.
    /// </summary>
    public VibGuardExportSummary? LastExport { get; private set; }

    /// <inheritdoc />
    public string? ResultSummary
    {
        get
        {
            if (LastExport is null)
            {
                return null;
            }

            // Trend readings and samples are counted apart because they mean different things.
            var readings = LastExport.Kind == VibGuardExportKind.Trend
                ? LastExport.RowCount == 1 ? "1 trend reading" : $"{LastExport.RowCount} trend readings"
                : LastExport.RowCount == 1 ? "1 sample" : $"{LastExport.RowCount} samples";
            // Singular and plural spelled out for the file count, as for the readings.
            var files = LastExport.FileCount == 1 ? "1 file" : $"{LastExport.FileCount} files";

            // Device and serial are shown only when a serial number was read; TrimEnd drops a
            // trailing space left by an empty part.
            var origin = LastExport.SerialNumber.Length > 0
                ? (" from " + $"{LastExport.Device} {LastExport.SerialNumber}").TrimEnd()
                : string.Empty;

            // With both counts at 1 and serial "123" on device "X", this reads "1 sample written
            // to 1 file from X 123."
            return string.Format(
                CultureInfo.CurrentCulture,
                "{0} written to {1}{2}.",
                readings,
                files,
                origin);
        }
    }

    /// <inheritdoc />
    public void Convert(string sourcePath, string destinationPath)
    {
        try
        {
            // Set only on success, so a failed export keeps the previous summary.
            LastExport = new VibGuardExporter().Export(sourcePath, destinationPath);
        }
        catch (VibGuardFormatException exception)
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

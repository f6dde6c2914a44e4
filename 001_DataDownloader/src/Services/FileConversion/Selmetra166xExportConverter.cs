using DataDownloader.Services.Logging;
using System.Globalization;
using System.IO;
using IxveTec.Selmetra166x;

namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Converts a result download from a Selmetra 166X into JSON and CSV, by handing the work to
/// <see cref="Selmetra166xExporter"/> in IxveTec.
/// </summary>
public sealed class Selmetra166xExportConverter : IFileConverter
{
    /// <summary>The key this converter is registered under in the device catalogue.</summary>
    public const string ConverterKey = "Selmetra166xExport";

    /// <inheritdoc />
    public string Key => ConverterKey;

    /// <inheritdoc />
    public string OutputFormats => "JSON and CSV";

    /// <summary>
    /// What the last conversion produced, so <see cref="ResultSummary"/> can tell the technician
    /// whether they have all of it. Null until a conversion has completed.
    /// </summary>
    /// <remarks>
    /// Kept on the instance because <see cref="IFileConverter.Convert"/> returns nothing.
    /// </remarks>
    public Selmetra166xExportSummary? LastExport { get; private set; }

    /// <inheritdoc />
    public string? ResultSummary
    {
        get
        {
            if (LastExport is null)
            {
                return null;
            }

            // Singular and plural spelled out, so a count of 1 reads "1 record", not "1 records".
            var records = LastExport.RecordCount == 1 ? "1 record" : $"{LastExport.RecordCount} records";
            var results = LastExport.ResultCount == 1 ? "1 measurement" : $"{LastExport.ResultCount} measurements";
            // Current culture, since this text is shown to the technician.
            var summary = string.Format(CultureInfo.CurrentCulture, "{0}, {1}.", records, results);

            // Added only when the file stopped short of the record count its header declared.
            if (LastExport.IsTruncated)
            {
                summary += string.Format(
                    CultureInfo.CurrentCulture,
                    " The file's header declared {0}, so the download was incomplete.",
                    LastExport.DeclaredRecordCount);
            }

            if (LastExport.CrcBad > 0)
            {
                // Said in terms the technician will recognise rather than the way IxveTec names
                // the checksum.
                summary += string.Format(
                    CultureInfo.CurrentCulture,
                    " {0} of them failed their checksum and are flagged in the export.",
                    LastExport.CrcBad);
            }

            return summary;
        }
    }

    /// <inheritdoc />
    public void Convert(string sourcePath, string destinationPath)
    {
        try
        {
            // Set only on success; a failed conversion leaves the previous LastExport, and its
            // summary, in place.
            LastExport = new Selmetra166xExporter().Export(sourcePath, destinationPath);
        }
        catch (Selmetra166xFormatException exception)
        {
            // The operator sentence comes first, then the library's detail after a blank line.
            throw new FileConversionException(
                "This file is not in the Selmetra 166X result format, so it cannot be converted." +
                Environment.NewLine + Environment.NewLine + exception.Message,
                exception);
        }
        catch (FileNotFoundException exception)
        {
            // Names the path the operator chose, since the library message may name another.
            throw new FileConversionException(
                "The file could not be found:" + Environment.NewLine + sourcePath,
                exception);
        }
    }
}

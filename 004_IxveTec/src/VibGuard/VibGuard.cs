using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using IxveTec.Archives;
using IxveTec.Common;

namespace IxveTec.VibGuard;

/// <summary>Why one VIBGUARD file could not be exported, in terms that say what to do next.</summary>
public sealed class VibGuardFormatException : Exception
{
    public VibGuardFormatException(string message)
        : base(message)
    {
    }

    public VibGuardFormatException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// What a VIBGUARD export produced, for the message it ends on.
///
/// <see cref="FileCount"/> is the number of CSV files written, and <see cref="RowCount"/> is
/// the number of rows across them. A signal export is one file per reading. A trend export is
/// a single file.
/// </summary>
public sealed class VibGuardExportSummary
{
    /// <summary>Where the files were written.</summary>
    public string ExportFolder { get; set; } = string.Empty;

    /// <summary>Which of the two exports the archive was.</summary>
    public VibGuardExportKind Kind { get; set; }

    /// <summary>The CSV files written.</summary>
    public int FileCount { get; set; }

    /// <summary>The data rows written, not counting headers.</summary>
    public int RowCount { get; set; }

    /// <summary>The device that wrote the export, when its files name it.</summary>
    public string Device { get; set; } = string.Empty;

    /// <summary>The serial number that goes with <see cref="Device"/>, when it was named.</summary>
    public string SerialNumber { get; set; } = string.Empty;
}

/// <summary>
/// Turns a VIBGUARD export archive into CSV. A trend export becomes one CSV file, and a signal
/// export becomes one CSV file per document.
/// </summary>
public sealed class VibGuardExporter
{
    /// <summary>Exports the archive's contents as CSV into <paramref name="destinationFolder"/>.</summary>
    public VibGuardExportSummary Export(string archivePath, string destinationFolder)
    {
        if (!File.Exists(archivePath))
        {
            throw new VibGuardFormatException(
                "The file could not be found:" + Environment.NewLine + archivePath);
        }

        // Empty and contentless entries, such as folders, are dropped before parsing, so they
        // never reach Parse.
        var entries = ReadArchive(archivePath).Where(entry => entry.Content is { Length: > 0 }).ToList();
        if (entries.Count == 0)
        {
            throw new VibGuardFormatException(
                "This archive holds no VIBGUARD data." + Environment.NewLine + Environment.NewLine +
                "The file to import is an export written by the monitoring system — either the signal " +
                "data, which holds one file per recorded channel, or the trend data.");
        }

        // Every document is parsed before the destination is created or written to. A single bad
        // entry therefore stops the export without leaving partial output.
        var documents = entries.Select(Parse).ToList();

        Directory.CreateDirectory(destinationFolder);
        var summary = new VibGuardExportSummary { ExportFolder = destinationFolder };
        ReadIdentity(documents, summary);

        // The decision is made once for the whole archive, so every document is exported the same
        // way.
        if (VibGuardTrendReader.IsTrendExport(documents))
        {
            WriteTrend(documents, archivePath, destinationFolder, summary);
        }
        else
        {
            WriteSignals(documents, destinationFolder, summary);
        }

        return summary;
    }

    /// <summary>Reads every entry of the archive, refusing a file that cannot be unpacked.</summary>
    private static List<TarEntry> ReadArchive(string archivePath)
    {
        try
        {
            return TarExtractor.Read(archivePath).ToList();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            throw new VibGuardFormatException(
                "This file could not be unpacked as a VIBGUARD export." + Environment.NewLine + Environment.NewLine +
                "The file to import is the export written by the monitoring system. " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads one document. A document that cannot be read is refused with the entry's name, so
    /// the user can tell which file failed.
    /// </summary>
    private static XDocument Parse(TarEntry entry)
    {
        try
        {
            return XDocument.Parse(Encoding.UTF8.GetString(entry.Content!));
        }
        catch (System.Xml.XmlException ex)
        {
            throw new VibGuardFormatException(
                "The file " + entry.Name + " in this archive is not readable as a VIBGUARD document. " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The device that wrote the export, taken from the first <c>source</c> element in any document.
    /// </summary>
    private static void ReadIdentity(IEnumerable<XDocument> documents, VibGuardExportSummary summary)
    {
        var source = documents.SelectMany(document => document.Descendants())
            .FirstOrDefault(element => element.Name.LocalName == "source");
        if (source is null)
        {
            return;
        }

        summary.Device = Attribute(source, "device");
        summary.SerialNumber = Attribute(source, "sn");
    }

    /// <summary>
    /// Writes one CSV file for the whole trend export, with the header
    /// <c>task_id,res_id,time,value</c>. The file is named after the archive.
    /// </summary>
    private static void WriteTrend(
        IReadOnlyCollection<XDocument> documents, string archivePath, string destination, VibGuardExportSummary summary)
    {
        var csv = new StringBuilder();
        csv.Append(PythonCsv.Row("task_id", "res_id", "time", "value"));

        var rows = 0;
        foreach (var row in VibGuardTrendReader.Read(documents))
        {
            csv.Append(PythonCsv.Row(row));
            rows++;
        }

        File.WriteAllText(Path.Combine(destination, TrendFileName(archivePath)), csv.ToString(), Utf8NoBom);

        summary.Kind = VibGuardExportKind.Trend;
        summary.FileCount = 1;
        summary.RowCount = rows;
    }

    private static string TrendFileName(string archivePath)
    {
        var name = Path.GetFileName(archivePath);
        // ".tar.gz" is handled first because ChangeExtension would keep the ".tar". For example,
        // "trend.tar.gz" becomes "trend.csv".
        return name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            ? name[..^".tar.gz".Length] + ".csv"
            : Path.ChangeExtension(name, ".csv");
    }

    /// <summary>
    /// Writes one CSV file per document. Each file starts with a header row, followed by a row
    /// holding the measurement type, the task, the reading's id, the time, the two RPM
    /// references, the quantity and the sample rate. Then comes a <c>values</c> header and one
    /// row per sample.
    /// </summary>
    private static void WriteSignals(
        IReadOnlyList<XDocument> documents, string destination, VibGuardExportSummary summary)
    {
        var rows = 0;
        // Files are numbered by their position in the archive, so signal_data_0.csv comes from the
        // first non-empty entry.
        for (var index = 0; index < documents.Count; index++)
        {
            var document = documents[index];
            var measurement = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "measresult");
            var config = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "config" && e.Attribute("task_id") is not null);
            var rpmList = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "resultlist");
            // A spectrum is preferred when a document holds both a spectrum and a signal.
            var reading = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "spectrum")
                ?? document.Descendants().FirstOrDefault(e => e.Name.LocalName == "signal");

            if (reading is null)
            {
                throw new VibGuardFormatException(
                    "A file in this archive holds no signal or spectrum, so it is not a VIBGUARD " +
                    "signal export.");
            }

            var csv = new StringBuilder();
            csv.Append(PythonCsv.Row(
                "type", "task_id", "res_id", "time", "train_ref_rpm", "ref_rpm", "quantity", "sample_rate"));
            csv.Append(PythonCsv.Row(
                measurement is null ? string.Empty : Attribute(measurement, "kom"),
                config is null ? string.Empty : Attribute(config, "task_id"),
                Attribute(reading, "res_id"),
                PythonCsv.Number(EpochMilliseconds(rpmList)),
                ValueOf(document, "train_ref_rpm"),
                ValueOf(document, "ref_rpm"),
                Attribute(reading, "quant"),
                Attribute(reading, "sample_rate")));
            csv.Append(PythonCsv.Row("values"));
            foreach (var value in Samples(reading))
            {
                csv.Append(PythonCsv.Row(PythonNumber.Format(value)));
                rows++;
            }

            File.WriteAllText(
                Path.Combine(destination, "signal_data_" + index.ToString(CultureInfo.InvariantCulture) + ".csv"),
                csv.ToString(),
                Utf8NoBom);
        }

        summary.Kind = VibGuardExportKind.Signal;
        summary.FileCount = documents.Count;
        summary.RowCount = rows;
    }

    /// <summary>
    /// The samples a reading holds: its text decoded from base64 and read as little-endian
    /// four-byte floats, end to end. A trailing partial value is ignored.
    /// </summary>
    private static IEnumerable<double> Samples(XElement reading)
    {
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(reading.Value);
        }
        catch (FormatException ex)
        {
            throw new VibGuardFormatException("A reading in this archive is not readable. " + ex.Message, ex);
        }

        // The bound "offset + 4 <= length" stops before a partial float. For example, 10 bytes
        // give two samples and the last two bytes are dropped.
        for (var offset = 0; offset + 4 <= raw.Length; offset += 4)
        {
            yield return BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(offset, 4));
        }
    }

    /// <summary>
    /// The <c>time</c> attribute of the <c>resultlist</c> element, in the form
    /// <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c>, as milliseconds since the Unix epoch. A missing or
    /// unreadable time is refused.
    /// </summary>
    internal static long EpochMilliseconds(XElement? list)
    {
        var text = list is null ? string.Empty : Attribute(list, "time");

        // AssumeUniversal together with AdjustToUniversal keeps the time in UTC, so the result
        // does not depend on the local time zone.
        if (!DateTimeOffset.TryParseExact(
                text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var sampled))
        {
            throw new VibGuardFormatException(
                "A file in this archive records its time as \"" + text +
                "\", which is not a time this export understands.");
        }

        // The time is converted through whole seconds, so the result is always a multiple of 1000.
        // For example, 1970-01-01T00:00:01Z gives 1000.
        return sampled.ToUnixTimeSeconds() * 1000L;
    }

    private static string ValueOf(XDocument document, string elementName)
    {
        var element = document.Descendants().FirstOrDefault(e => e.Name.LocalName == elementName);
        return element is null ? string.Empty : Attribute(element, "value");
    }

    private static string Attribute(XElement? element, string name) =>
        element?.Attribute(name)?.Value ?? string.Empty;

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using IxveTec.Common;

namespace IxveTec.VibScanner2;

/// <summary>The outcome of exporting a route archive.</summary>
public sealed class RouteExportSummary
{
    /// <summary>The folder the converted CSV files were written under.</summary>
    public string ExportFolder { get; set; } = string.Empty;

    /// <summary>The route folder that was in the archive.</summary>
    public string RouteFolder { get; set; } = string.Empty;

    /// <summary>How many sample files were converted.</summary>
    public int ConvertedFileCount { get; set; }

    /// <summary>How many documents had their references updated to reach the converted files.</summary>
    public int UpdatedDocumentCount { get; set; }
}

/// <summary>Why a route file could not be exported.</summary>
public sealed class VibScanner2FormatException : Exception
{
    /// <param name="message">What was wrong with the file.</param>
    public VibScanner2FormatException(string message)
        : base(message)
    {
    }

    /// <param name="message">What was wrong with the file.</param>
    /// <param name="innerException">The error that caused it.</param>
    public VibScanner2FormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Turns a VIBSCANNER 2 route into CSV.
///
/// The archive is unpacked, and every <c>.dat</c> sample file in it is replaced by a
/// <c>.csv</c> file with one value per line. Each sample file is read at the width its document
/// declares (see <see cref="DatFile"/>). The documents that name a converted file are then
/// changed to name the CSV file instead.
/// </summary>
public sealed class VibScanner2RouteExporter
{
    /// <summary>
    /// Unpacks the archive, converts its sample files to CSV beside themselves, and repoints
    /// whatever refers to them. Throws when the archive is not a route.
    /// </summary>
    public RouteExportSummary Export(string archivePath, string destinationFolder)
    {
        var route = RouteArchive.Extract(archivePath, destinationFolder);
        var summary = new RouteExportSummary { ExportFolder = destinationFolder, RouteFolder = route };

        // The widths are read before any conversion. Converting first would rewrite the references
        // and delete the .dat files, and the declarations would then no longer match.
        var widths = ReadSampleWidths(destinationFolder);
        var converted = ConvertBinaries(destinationFolder, widths);

        summary.ConvertedFileCount = converted.Count;
        summary.UpdatedDocumentCount = UpdateReferences(destinationFolder, converted);
        return summary;
    }

    /// <summary>
    /// Maps the file name of every <c>.dat</c> that a document declares as <c>float</c> or
    /// <c>double</c> to the declared type. The width of a value is not recorded in the file
    /// itself.
    ///
    /// A declaration is a type attribute (<c>type</c> or <c>data_type</c>) paired with a
    /// reference attribute (<c>content_ref</c> or <c>data_ref</c>), in either order.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadSampleWidths(string root)
    {
        var widths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var document in Documents(root))
        {
            var text = ReadText(document);
            foreach (Match declaration in SampleWidthDeclaration.Matches(text))
            {
                // Group 1 is set only by the first alternative, where type comes before reference.
                // Otherwise groups 3 and 4 hold the reference and the type.
                var typeFirst = declaration.Groups[1].Success;
                var kind = typeFirst ? declaration.Groups[1].Value : declaration.Groups[4].Value;
                var reference = typeFirst ? declaration.Groups[2].Value : declaration.Groups[3].Value;
                // Widths are keyed by bare file name and matched ignoring case. When two documents
                // declare the same name, the later document in ordinal order wins.
                widths[NameOf(reference)] = kind.ToLowerInvariant();
            }
        }

        return widths;
    }

    private static IReadOnlyCollection<string> ConvertBinaries(string root, IReadOnlyDictionary<string, string> widths)
    {
        var converted = new List<string>();

        foreach (var binary in Directory.EnumerateFiles(root, "*.dat", SearchOption.AllDirectories)
                     .OrderBy(path => path, StringComparer.Ordinal))
        {
            // A file with no declaration gets a null kind, and DatFile then reads it as four-byte
            // singles.
            widths.TryGetValue(Path.GetFileName(binary), out var kind);
            var block = DatFile.Read(binary, sampleType: kind);
            var output = new StringBuilder();
            for (var index = 0; index < block.Count; index++)
            {
                // A single is spelled at its own width, so 0.1f reads 0.1 rather than its widening to double.
                output.Append(PythonNumber.Format(block.IsDouble ? block[index] : double.Parse(block.Format(index), CultureInfo.InvariantCulture)));
                output.Append('\n');
            }

            // The CSV is written before the .dat is deleted. A failed write therefore leaves the
            // original file in place.
            File.WriteAllText(Path.ChangeExtension(binary, ".csv"), output.ToString(), Utf8NoBom);
            File.Delete(binary);
            // Only the bare name is recorded. Two files with the same name in different folders
            // are repointed alike.
            converted.Add(Path.GetFileName(binary));
        }

        return converted;
    }

    /// <summary>
    /// Repoints every document that referred to a converted file at its new name, and writes back
    /// only the ones whose text changes.
    /// </summary>
    private static int UpdateReferences(string root, IReadOnlyCollection<string> converted)
    {
        if (converted.Count == 0)
        {
            return 0;
        }

        var names = new HashSet<string>(converted, StringComparer.OrdinalIgnoreCase);
        var updated = 0;

        foreach (var document in Documents(root))
        {
            var original = ReadText(document);
            // Every .dat name in the text is matched, not just those inside attributes. Only names
            // that were converted are rewritten, and the rest are left as they were.
            var revised = DataFileName.Replace(original, match =>
                names.Contains(match.Value) ? Path.ChangeExtension(match.Value, ".csv") : match.Value);

            // Only documents whose text changed are written back. This keeps the count accurate
            // and leaves untouched files as they were.
            if (revised != original)
            {
                // The document is written back with \n line endings, because ReadText normalized
                // them on reading.
                File.WriteAllText(document, revised, Utf8NoBom);
                updated++;
            }
        }

        return updated;
    }

    /// <summary>
    /// Every declaration of a sample file's type, with the type and reference attributes in
    /// either order.
    /// </summary>
    private static readonly Regex SampleWidthDeclaration = new(
        "<[^>]*?\\b(?:data_)?type\\s*=\\s*[\"'](float|double)[\"'][^>]*?\\b(?:content_ref|data_ref)\\s*=\\s*[\"']([^\"']+\\.dat)[\"'][^>]*?/?>" +
        "|<[^>]*?\\b(?:content_ref|data_ref)\\s*=\\s*[\"']([^\"']+\\.dat)[\"'][^>]*?\\b(?:data_)?type\\s*=\\s*[\"'](float|double)[\"'][^>]*?/?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Every sample file name the documents carry, wherever in them it appears.</summary>
    private static readonly Regex DataFileName = new(@"[\w.-]+\.dat", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private static IEnumerable<string> Documents(string root) =>
        Directory.EnumerateFiles(root, "*.xml", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal);

    /// <summary>Reads a document's text with line endings normalized to <c>\n</c>.</summary>
    private static string ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path).Replace("\r\n", "\n").Replace("\r", "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new VibScanner2FormatException(
                "The route file " + Path.GetFileName(path) + " could not be read. " + ex.Message, ex);
        }
    }

    /// <summary>The file name a reference names, after the last forward or back slash.</summary>
    private static string NameOf(string reference) =>
        reference[(reference.LastIndexOfAny(['/', '\\']) + 1)..];
}

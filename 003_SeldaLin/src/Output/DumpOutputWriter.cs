/*
 * Lays out one dump folder on disk and writes every artifact into it. Create makes the folder with
 * raw and csv subfolders, and TryAdoptIdentity may later move it to a name that includes the
 * serial, after which all writes use the updated Directory. Step replies go to raw as hex dumps,
 * and decoded sessions go to csv with optional attribute JSON and extracted files. The capture and
 * metadata go to the folder root. Path parts taken from input pass through Sanitize, and all text
 * is written as UTF-8 without a byte order mark.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using SeldaLin.Decode;
using SeldaLin.Drivers;
using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Output;

/// <summary>
/// Writes a dump's artifacts — raw replies, decoded CSV tables, attributes, extracted files,
/// the wire capture and metadata — into one folder per meter and run.
/// </summary>
public sealed class DumpOutputWriter
{
    /// <summary>
    /// Passing false omits the byte order mark, so CSV and JSON files start directly with their
    /// content.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Kept so that a rename can rebuild the folder name with the same timestamp as the first name.
    /// </summary>
    private readonly string _timestamp;

    private DumpOutputWriter(string directory, string timestamp)
    {
        Directory = directory;
        _timestamp = timestamp;
    }

    public string Directory { get; private set; }

    public static DumpOutputWriter Create(string baseFolder, MeterId id, string timestamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseFolder);
        ArgumentNullException.ThrowIfNull(id);

        // Example: model "AB 1", empty serial and timestamp "t1" give the folder name "AB_1_t1".
        var directory = Path.Combine(baseFolder, FolderName(id, timestamp));
        // CreateDirectory also creates the missing parent folders and succeeds when a folder
        // already exists, so a repeated name reuses the existing folder.
        System.IO.Directory.CreateDirectory(Path.Combine(directory, "raw"));
        System.IO.Directory.CreateDirectory(Path.Combine(directory, "csv"));
        return new DumpOutputWriter(directory, timestamp);
    }

    /// <summary>
    /// The serial number may not be known when the output folder has to exist, so the folder is
    /// renamed afterwards once the identity is known.
    /// </summary>
    public void TryAdoptIdentity(MeterId id)
    {
        ArgumentNullException.ThrowIfNull(id);

        // The new folder stays beside the current one; only its last segment changes.
        var target = Path.Combine(Path.GetDirectoryName(Directory)!, FolderName(id, _timestamp));
        // Skips when the name would not change or another folder already has it, so an existing
        // dump is neither overwritten nor merged into.
        if (string.Equals(target, Directory, StringComparison.Ordinal) || System.IO.Directory.Exists(target))
        {
            return;
        }

        try
        {
            // Directory is updated only after the move succeeds, so after a failed move later
            // writes still go to the old folder.
            System.IO.Directory.Move(Directory, target);
            Directory = target;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A more specific name is a convenience; a locked folder is not a failure.
        }
    }

    private static string FolderName(MeterId id, string timestamp)
        => string.IsNullOrEmpty(id.Serial)
            ? string.Join('_', Sanitize(id.Model), Sanitize(timestamp))
            : string.Join('_', Sanitize(id.Model), Sanitize(id.Serial), Sanitize(timestamp));

    public void WriteRaw(int stepIndex, string label, IReadOnlyList<RawReply> replies)
    {
        ArgumentNullException.ThrowIfNull(replies);

        for (int i = 0; i < replies.Count; i++)
        {
            // Several replies for one step get _000, _001 and so on; a single reply gets no
            // suffix, so step 3 labelled "read log" with one reply writes raw/03_read_log.txt.
            var suffix = replies.Count > 1 ? $"_{i:D3}" : string.Empty;
            var path = Path.Combine(Directory, "raw", $"{stepIndex:D2}_{Sanitize(label)}{suffix}.txt");
            File.WriteAllText(path, HexDump.Render(replies[i].Wire), Utf8NoBom);
        }
    }

    public void WriteSessions(IReadOnlyList<DecodedSession> sessions, bool replace = false)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        foreach (var session in sessions)
        {
            // A numbered name is used when the session index is nonzero or another session in the
            // list has the same kind, so kind "log" at indexes 0 and 1 gives log_000.csv and
            // log_001.csv, while a lone index-0 "log" gives log.csv.
            var name = session.Index > 0 || sessions.Count(s => s.Kind == session.Kind) > 1
                ? $"{Sanitize(session.Kind)}_{session.Index:D3}.csv"
                : Sanitize(session.Kind) + ".csv";

            var path = Path.Combine(Directory, "csv", name);
            // Replace removes an earlier CSV so that rows are rewritten instead of appended after
            // old ones; File.Delete does nothing when the file is absent.
            if (replace)
            {
                File.Delete(path);
            }

            // The attribute file name is derived from the CSV path, so both stay paired even when
            // no rows are written.
            WriteAttributes(session, path);
            WriteBlobs(session);
            AppendRows(session, path);
        }
    }

    private void WriteAttributes(DecodedSession session, string csvPath)
    {
        if (session.Attributes.Count == 0)
        {
            return;
        }

        // Ordinal sorting gives the JSON a stable key order whatever order the session yields its
        // attributes in.
        var ordered = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in session.Attributes)
        {
            ordered[key] = value;
        }

        // Example: csv/log.csv gets csv/log.attributes.json beside it.
        var path = Path.ChangeExtension(csvPath, ".attributes.json");
        File.WriteAllText(path, JsonSerializer.Serialize(ordered, JsonOptions), Utf8NoBom);
    }

    private void WriteBlobs(DecodedSession session)
    {
        if (session.Blobs.Count == 0)
        {
            return;
        }

        var directory = Path.Combine(Directory, "files");
        System.IO.Directory.CreateDirectory(directory);
        foreach (var (name, contents) in session.Blobs)
        {
            // Blob names come from decoded data and are sanitized; a later blob with the same
            // sanitized name overwrites the earlier file.
            File.WriteAllBytes(Path.Combine(directory, Sanitize(name)), contents);
        }
    }

    private static void AppendRows(DecodedSession session, string path)
    {
        if (session.Columns.Count == 0)
        {
            return;
        }

        // The header row is written only when the file is new, so repeated calls for one path
        // append rows under a single header.
        bool existed = File.Exists(path);
        var buffer = new StringBuilder();
        if (!existed)
        {
            buffer.Append(CsvLine.Format(session.Columns));
        }

        foreach (var row in session.Rows)
        {
            buffer.Append(CsvLine.Format(row.Select(cell => cell.Render())));
        }

        // Append mode creates a missing file; the batch is encoded once and written in one call,
        // and FileShare.Read lets other readers open the file meanwhile.
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        var body = Utf8NoBom.GetBytes(buffer.ToString());
        stream.Write(body, 0, body.Length);
    }

    public void WriteCapture(CaptureHeader header, IReadOnlyList<CaptureEvent> events)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(events);

        File.WriteAllText(
            Path.Combine(Directory, WireCapture.FileName),
            WireCapture.Write(header, events),
            Utf8NoBom);
    }

    public void WriteMetadata(DumpMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        File.WriteAllText(
            Path.Combine(Directory, "metadata.json"),
            JsonSerializer.Serialize(metadata, JsonOptions),
            Utf8NoBom);
    }

    /// <summary>
    /// Whitelisted rather than escaped: a file name taken from the device could otherwise be
    /// arbitrary.
    /// </summary>
    private static string Sanitize(string value)
    {
        // Each character outside ASCII letters, digits, dot and hyphen becomes an underscore, so
        // path separators and spaces cannot appear in the result: "a/b c" gives "a_b_c".
        if (string.IsNullOrEmpty(value))
        {
            return "unknown";
        }

        var safe = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            bool ok = char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-';
            safe.Append(ok ? ch : '_');
        }

        return safe.Length == 0 ? "unknown" : safe.ToString();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// One entry per dump step, serialized inside DumpMetadata's step list with the same snake_case
/// naming.
/// </summary>
public sealed class StepSummary
{
    public required string Label { get; init; }

    public required string Command { get; init; }

    public int Records { get; init; }

    public bool ChecksumVerified { get; init; }

    public bool DecodeOk { get; init; }

    public string? Error { get; init; }

    public string? Note { get; init; }
}

/// <summary>
/// Serialized by WriteMetadata into metadata.json, so RawId appears as raw_id and DumpedAt as
/// dumped_at.
/// </summary>
public sealed class DumpMetadata
{
    public required string ToolVersion { get; init; }

    public required string Port { get; init; }

    public required string Family { get; init; }

    public required string FamilyName { get; init; }

    /// <summary>The meter's own part number.</summary>
    public required string Model { get; init; }

    public required string Firmware { get; init; }

    public required string Serial { get; init; }

    public required string RawId { get; init; }

    public required string DumpedAt { get; init; }

    public required IReadOnlyList<StepSummary> Steps { get; init; }
}

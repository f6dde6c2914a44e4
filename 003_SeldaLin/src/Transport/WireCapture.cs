using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaLin;

namespace SeldaLin.Transport;

/// <summary>The header line of a capture file: which tool and when.</summary>
public sealed class CaptureHeader
{
    /// <summary>
    /// Defaults to the current format version when written; on read it holds whatever the file
    /// says.
    /// </summary>
    public int Version { get; init; } = WireCapture.CaptureVersion;
    public required string ToolVersion { get; init; }
    public required string Port { get; init; }
    public string? Family { get; init; }
    public required string StartedAt { get; init; }
}

/// <summary>One captured step in <see cref="WireCapture"/>'s JSONL format.</summary>
public sealed class CaptureEvent
{
    /// <summary>Milliseconds since capturing started.</summary>
    public long TMs { get; init; }

    public CaptureDirection Dir { get; init; }
    public required string BytesHex { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// The JSONL capture format: a header line, then one record per exchange,
/// bytes as space separated hex.
/// </summary>
public static class WireCapture
{
    public const int CaptureVersion = 1;
    public const string FileName = "session.capture.jsonl";

    /// <summary>
    /// Snake case applies to both property names and enum values, so CaptureDirection.Tx is written
    /// as "tx".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Keeps notes readable in the file; the bytes themselves are carried as hex.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    /// <summary>
    /// Uppercase pairs separated by single spaces, no trailing space; bytes 0x0A 0xFF give "0A FF",
    /// and an empty span gives "".
    /// </summary>
    public static string ToHex(ReadOnlySpan<byte> bytes)
    {
        StringBuilder sb = new(bytes.Length * 3);
        foreach (byte b in bytes)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splitting on null splits on any whitespace, so extra spaces or tabs are tolerated; a token
    /// that is not hex, or above FF, throws from byte.Parse.
    /// </summary>
    public static byte[] FromHex(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => byte.Parse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            .ToArray();

    /// <summary>
    /// Every line ends with a newline, including the last, so events can be appended one line at a
    /// time.
    /// </summary>
    public static string Write(CaptureHeader header, IReadOnlyList<CaptureEvent> events)
    {
        StringBuilder sb = new();
        sb.Append(JsonSerializer.Serialize(header, Options)).Append('\n');
        foreach (CaptureEvent e in events)
            sb.Append(JsonSerializer.Serialize(e, Options)).Append('\n');
        return sb.ToString();
    }

    public static (CaptureHeader Header, IReadOnlyList<CaptureEvent> Events) Read(string text)
    {
        // Blank lines anywhere are dropped before the header is taken, so a trailing newline or
        // stray empty line does not count as an event.
        string[] lines = text.Split('\n').Where(l => l.Trim().Length > 0).ToArray();
        if (lines.Length == 0)
            throw ProtoException.Malformed("empty capture file");
        CaptureHeader header = JsonSerializer.Deserialize<CaptureHeader>(lines[0], Options)
            ?? throw ProtoException.Malformed("bad capture header");
        // Line numbers in the message are 1-based and count the header, hence i + 2; they count
        // only non-blank lines.
        CaptureEvent[] events = lines.Skip(1)
            .Select((line, i) => JsonSerializer.Deserialize<CaptureEvent>(line, Options)
                ?? throw ProtoException.Malformed($"bad capture event on line {i + 2}"))
            .ToArray();
        return (header, events);
    }
}

/// <summary>
/// Recording decorator: forwards every call to an inner transport and records
/// the literal bytes. The events stay in memory unless the caller explicitly
/// writes them out.
/// </summary>
public sealed class CaptureTransport(IByteTransport inner) : IByteTransport
{
    private readonly IByteTransport _inner = inner;
    private readonly System.Diagnostics.Stopwatch _elapsed = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<CaptureEvent> _events = [];

    public IReadOnlyList<CaptureEvent> Events => _events;

    /// <summary>
    /// One-shot note attached to the next transmit event only.
    /// </summary>
    public string? NextNote { get; set; }

    /// <summary>Fires for every event as it happens, for live streaming to disk.</summary>
    public Action<CaptureEvent>? OnEvent { get; set; }

    /// <summary>
    /// The write goes to the device first, so a failed write is not recorded as sent.
    /// </summary>
    public void Write(ReadOnlySpan<byte> bytes)
    {
        _inner.Write(bytes);
        Record(CaptureDirection.Tx, bytes);
    }

    public void ReadExact(Span<byte> buffer)
    {
        try
        {
            _inner.ReadExact(buffer);
        }
        catch (TransportTimeoutException partial) when (partial.Got > 0)
        {
            // Keep the bytes that did arrive before the timeout; the
            // instrument already sent them, and dropping them would leave
            // the capture missing part of the exchange.
            Record(CaptureDirection.Rx, buffer[..partial.Got]);
            throw;
        }
        Record(CaptureDirection.Rx, buffer);
    }

    /// <summary>
    /// Recorded before clearing, so the marker precedes anything read afterwards even if the clear
    /// throws.
    /// </summary>
    public void ClearInput()
    {
        Record(CaptureDirection.Clear, ReadOnlySpan<byte>.Empty);
        _inner.ClearInput();
    }

    public void SetBaud(int baud)
    {
        _inner.SetBaud(baud);
        // A baud change carries no bytes; the new rate lives only in the note.
        Add(new CaptureEvent { TMs = _elapsed.ElapsedMilliseconds, Dir = CaptureDirection.Baud, BytesHex = "", Note = "set_baud " + baud.ToString(CultureInfo.InvariantCulture) });
    }

    public string Describe() => _inner.Describe();

    public void Dispose() => _inner.Dispose();

    private void Record(CaptureDirection direction, ReadOnlySpan<byte> bytes)
    {
        // Only transmit events take and consume the note; reads and clears leave it for the next
        // write.
        string? note = null;
        if (direction is CaptureDirection.Tx)
        {
            note = NextNote;
            NextNote = null;
        }
        Add(new CaptureEvent { TMs = _elapsed.ElapsedMilliseconds, Dir = direction, BytesHex = WireCapture.ToHex(bytes), Note = note });
    }

    /// <summary>
    /// The event is kept in memory before the callback runs, so the list stays complete whatever
    /// the callback does.
    /// </summary>
    private void Add(CaptureEvent captured)
    {
        _events.Add(captured);
        try
        {
            OnEvent?.Invoke(captured);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A capture file that becomes unavailable must not end the
            // session; the event is still kept in memory.
        }
    }
}

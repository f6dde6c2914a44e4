using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldaLin.Decode;
using SeldaLin.Engine;

namespace SeldaLin.Drivers.F125B;

/// <summary>What a download of the ScopeMeter brings down.</summary>
public enum F125BDownload
{
    /// <summary>The snapshot it holds: its screen image, waveform, setup and readings, frozen together.</summary>
    Snapshot,

    /// <summary>The readings it shows, once a second until Stop.</summary>
    LiveCapture,
}

/// <summary>
/// The 123B/124B/125B ScopeMeter, reached over the WiFi network it makes of its own. Its protocol, whole:
/// <list type="bullet">
/// <item>Each command is one HTTP/1.0 request with no headers (a POST carries <c>Content-Length: 0</c>)
/// on a connection of its own. The reply is <c>200</c> with a JSON body unless said otherwise; a
/// request it refuses is answered <c>500</c> with <c>{"error description": "..."}</c>, one it does
/// not know with the description "input correct command".</item>
/// <item><c>GET /api/identity</c>: <c>{"model", "serial", "firmware"}</c>, the model
/// "SELMETRA 123B", "SELMETRA 124B" or "SELMETRA 125B".</item>
/// <item>The snapshot, refused while none has been taken: <c>GET /api/snapshot/screen</c> the
/// screen image (PNG); <c>GET /api/snapshot/waveform</c> <c>{"interval": seconds between samples,
/// "channels": [{"name", "unit", "samples": [numbers]}]}</c>; <c>GET /api/snapshot/setup</c> one
/// string per setting, <c>{"timebase": "1 ms/div", ...}</c>; <c>GET /api/snapshot/readings</c>
/// <c>{"readings": [{"channel", "function", "value", "unit"}]}</c>.</item>
/// <item><c>GET /api/live</c>: the readings it shows now, <c>{"time", "readings": [...]}</c> as
/// above, channel B's only while B is on.</item>
/// <item><c>POST /api/snapshot/trigger</c> makes what it shows its snapshot:
/// <c>{"accepted", "timestamp", "clock"}</c>, when the snapshot was frozen and when it answered,
/// both on its own clock; no timestamp when it refuses. Times are <c>yyyy-MM-ddTHH:mm:ss</c>.</item>
/// <item>Its memory locations are files on its FTP server (port 21, anonymous login).
/// <c>/internal/index.csv</c> is a header line, then <c>slot,name,kind,channels</c> for each
/// location in use, kind <c>scope</c> or <c>meter</c> and the channels apart by spaces.
/// <c>/internal/&lt;slot&gt;/&lt;channel&gt;_&lt;part&gt;.csv</c> holds a channel in parts numbered
/// from 1; each opens with <c>unit=V;interval=0.001</c> (seconds between points), then its column
/// names, then a row per point: <c>min,max</c> for a scope recording (an envelope of the waveform),
/// <c>time,reading,min,max</c> for a meter recording.</item>
/// </list>
/// </summary>
public sealed class F125BDriver : IInstrumentDriver
{
    /// <summary>The largest reply read; a screen image fits well inside.</summary>
    private const int MaxReply = 4 * 1024 * 1024;

    /// <summary>A day of readings once a second caps a live capture.</summary>
    private const int MaxLiveReadings = 24 * 60 * 60;

    private static readonly string[] ReadingColumns = ["channel", "function", "value", "unit"];

    /// <summary>Which of its two downloads <see cref="Plan"/> makes.</summary>
    public F125BDownload Download { get; init; }

    public string Key => "f125b";

    public string DisplayName => "Selmetra 123B/124B/125B ScopeMeter";

    public InstrumentIdent Ident { get; } = new()
    {
        Models = ["SELMETRA 125B", "SELMETRA 124B", "SELMETRA 123B"],
        Transport = InstrumentTransportKind.WiFiHttp,
        Network = new NetworkEndpoint("192.168.4.1", 80),
        // A network answers at once or not at all; the per-byte allowance covers a screen image.
        Pacing = new Pacing(TimeSpan.Zero, TimeSpan.FromTicks(100), TimeSpan.FromSeconds(5)),
        Identify = Get("/api/identity"),
    };

    public BaudSwitch? BaudSwitch => null;

    /// <summary>The snapshot and the live readings are all it serves this way, so <paramref name="rawOnly"/> changes nothing.</summary>
    public IReadOnlyList<DumpStep> Plan(bool rawOnly) => Download == F125BDownload.LiveCapture
        ?
        [
            Step("Live readings", "live", "/api/live") with
            {
                Mode = new StepMode.PollUntilStopped(TimeSpan.FromSeconds(1), MaxLiveReadings),
            },
        ]
        :
        [
            Step("Screen image", "screen", "/api/snapshot/screen"),
            Step("Waveform", "waveform", "/api/snapshot/waveform"),
            Step("Setup", "setup", "/api/snapshot/setup"),
            Step("Readings", "readings", "/api/snapshot/readings"),
        ];

    public MeterId? ParseIdentity(RawReply reply)
    {
        var json = Json(reply);
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("model", out var model)
            || model.GetString() is not { } name || !name.StartsWith("SELMETRA 12", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new MeterId(name, Optional(json, "serial"), Optional(json, "firmware"), Encoding.UTF8.GetString(reply.Records[0]));
    }

    public IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies) => step.Kind switch
    {
        "screen" => [new DecodedSession { Kind = "screen", Blobs = replies.ToDictionary(_ => "screen.png", reply => reply.Records[0]) }],
        "waveform" => [Waveform(replies)],
        "setup" => [new DecodedSession
        {
            Kind = "setup",
            Columns = ["name", "value"],
            Rows = replies.SelectMany(reply => Json(reply).EnumerateObject())
                .Select(setting => (IReadOnlyList<DecodedCell>)[new DecodedCell(setting.Name), new DecodedCell(setting.Value.GetString())])
                .ToArray(),
        }],
        "readings" => [new DecodedSession
        {
            Kind = "readings",
            Columns = ReadingColumns,
            Rows = replies.SelectMany(reply => Readings(Json(reply), [])).ToArray(),
        }],
        "live" => [new DecodedSession
        {
            Kind = "live_readings",
            Columns = ["time", .. ReadingColumns],
            Rows = replies.Select(Json).SelectMany(json => Readings(json, [new DecodedCell(Field(json, "time").GetString())])).ToArray(),
        }],
        _ => [],
    };

    /// <summary>
    /// When a snapshot was taken, on this computer's clock. The instrument stamps it on its own
    /// clock, which need not be set, so it is placed as far before now as <paramref name="stamp"/>
    /// lies before <paramref name="instrumentClock"/>, the instrument's clock when it answered.
    /// </summary>
    public static DateTime SnapshotTaken(DateTime instrumentClock, DateTime stamp) => DateTime.Now - (instrumentClock - stamp);

    internal static CmdSpec Get(string path) => Request($"GET {path}", $"GET {path} HTTP/1.0\r\n\r\n");

    internal static CmdSpec Post(string path) => Request($"POST {path}", $"POST {path} HTTP/1.0\r\nContent-Length: 0\r\n\r\n");

    /// <summary>The body of a reply, read as JSON.</summary>
    internal static JsonElement Json(RawReply reply)
    {
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(reply.Records[0]);
        }
        catch (JsonException error)
        {
            throw ProtoException.Malformed("the reply is not JSON: " + error.Message);
        }
    }

    internal static JsonElement Field(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value)
            ? value
            : throw ProtoException.Malformed($"the reply has no \"{name}\"");

    private static string Optional(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;

    private static DecodedSession Waveform(IReadOnlyList<RawReply> replies)
    {
        if (replies.Count == 0)
        {
            return new DecodedSession { Kind = "waveform", Columns = ["time_s"] };
        }

        var json = Json(replies[0]);
        decimal interval = Field(json, "interval").GetDecimal();
        var traces = Field(json, "channels").EnumerateArray()
            .Select(trace => (
                Name: $"{Field(trace, "name").GetString()} ({Field(trace, "unit").GetString()})",
                Samples: Field(trace, "samples").EnumerateArray().Select(sample => sample.GetDecimal()).ToArray()))
            .ToArray();
        int points = traces.Length == 0 ? 0 : traces.Max(trace => trace.Samples.Length);
        return new DecodedSession
        {
            Kind = "waveform",
            Attributes = new Dictionary<string, string> { ["interval_s"] = interval.ToString(CultureInfo.InvariantCulture) },
            Columns = ["time_s", .. traces.Select(trace => trace.Name)],
            // A trace shorter than the others leaves its later cells empty.
            Rows = Enumerable.Range(0, points)
                .Select(point => (IReadOnlyList<DecodedCell>)[
                    new DecodedCell(point * interval),
                    .. traces.Select(trace => new DecodedCell(point < trace.Samples.Length ? trace.Samples[point] : null))])
                .ToArray(),
        };
    }

    private static IEnumerable<IReadOnlyList<DecodedCell>> Readings(JsonElement json, DecodedCell[] leading) =>
        Field(json, "readings").EnumerateArray().Select(reading => (IReadOnlyList<DecodedCell>)[
            .. leading,
            new DecodedCell(Field(reading, "channel").GetString()),
            new DecodedCell(Field(reading, "function").GetString()),
            new DecodedCell(Field(reading, "value").GetDecimal()),
            new DecodedCell(Field(reading, "unit").GetString())]);

    private static DumpStep Step(string label, string kind, string path) => new() { Label = label, Kind = kind, Spec = Get(path) };

    private static CmdSpec Request(string name, string request) => new()
    {
        Name = name,
        Command = new CommandBytes(request),
        Payload = PayloadKind.Http.Instance,
        MaxPayload = MaxReply,
    };
}

using System.Globalization;
using System.Text;
using SeldaLin.Decode;
using SeldaLin.Engine;
using SeldaLin.Framing;

namespace SeldaLin.Drivers.Irr2;

/// <summary>
/// The Irr2 irradiance and temperature meter, reached over Bluetooth LE: it advertises itself as
/// "SELMETRA SFT RU", and its data service takes commands on one characteristic and answers on
/// another (the UUIDs are BleByteTransport's). Every command and reply is
/// one <see cref="ChecksumFrameLink"/> frame: ASCII text, its byte sum (modulo 0x100) and CR. Its
/// wire protocol, whole:
/// <list type="bullet">
/// <item><c>I</c> asks its identity; it answers <c>I</c><i>model</i><c>,</c><i>firmware</i><c>,</c><i>serial</i>.</item>
/// <item><c>R</c><i>from</i><c>,</c><i>to</i> asks for the first stored reading taken from <i>from</i> to
/// <i>to</i>, both ends included. It answers <c>D</c><i>reading</i> when more readings follow it in that
/// range, <c>E</c><i>reading</i> when it is the last one, and <c>N</c> when the range holds none.</item>
/// <item><c>L</c> asks for a reading now; it answers <c>L</c><i>reading</i>.</item>
/// <item>A reading is <i>time</i><c>,</c><i>irradiance</i><c>,</c><i>temperature</i>: the time on the
/// meter's clock as <c>yyyyMMddHHmmss</c>, the irradiance in W/m² and the temperature in °C, as
/// decimals with a point. It answers <c>?</c> to anything it does not know.</item>
/// </list>
/// It stores a reading about every 10.2 s and holds about 6000, some 17 hours.
/// </summary>
public sealed class Irr2Driver : IInstrumentDriver
{
    private const int Capacity = 6000;
    private const int MaxReply = 128;
    private const string TimeFormat = "yyyyMMddHHmmss";

    /// <summary>A day of live readings, the most one capture keeps.</summary>
    private const int MaxLiveReadings = 17280;

    /// <summary>The spacing of stored readings, from which a range's count is estimated.</summary>
    private static readonly TimeSpan RecordInterval = TimeSpan.FromSeconds(10.2);

    /// <summary>The range read when none is given: the last hour.</summary>
    private static readonly TimeSpan DefaultLookback = TimeSpan.FromHours(1);

    private static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(5);

    private static readonly string[] ReadingColumns = ["time", "irradiance_w_m2", "temperature_c"];

    public Irr2Download Download { get; init; }

    /// <summary>The start of the range of stored readings; by default <see cref="Lookback"/> before its end.</summary>
    public DateTime? From { get; init; }

    /// <summary>The end of the range; by default <see cref="From"/> plus <see cref="Lookback"/>, or else now.</summary>
    public DateTime? To { get; init; }

    /// <summary>The length of the range when an end is not given; by default an hour.</summary>
    public TimeSpan? Lookback { get; init; }

    public string Key => "irr2";

    public string DisplayName => "Selmetra Irr2 irradiance meter";

    public InstrumentIdent Ident { get; } = new()
    {
        Models = ["IRR2"],
        Transport = InstrumentTransportKind.BluetoothLe,
        // A stored reading takes about two seconds to come back.
        Pacing = new Pacing(TimeSpan.FromMilliseconds(30), TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(5)),
        Identify = Frame("I"),
    };

    public BaudSwitch? BaudSwitch => null;

    /// <summary>The one step of the chosen download, which is all there is to inventory too.</summary>
    public IReadOnlyList<DumpStep> Plan(bool rawOnly)
    {
        if (Download == Irr2Download.LiveReadings)
        {
            return
            [
                new DumpStep
                {
                    Label = "Live readings", Kind = "L", Spec = Frame("L"), Required = true,
                    Mode = new StepMode.PollUntilStopped(LiveInterval, MaxLiveReadings),
                },
            ];
        }

        DateTime to = To ?? From + Lookback ?? DateTime.Now;
        DateTime from = From ?? to - (Lookback ?? DefaultLookback);
        int estimate = (int)Math.Max(0, (to - from) / RecordInterval);
        return
        [
            new DumpStep
            {
                Label = "Stored readings", Kind = "R", Spec = Query(from, to), Required = true,
                // Each reading names its own time, and the next one is looked for after it.
                Mode = new StepMode.Adaptive(
                    Capacity,
                    last => Text(last).StartsWith('D') ? Query(ReadTime(Text(last)[1..]).AddSeconds(1), to) : null,
                    estimate),
            },
        ];
    }

    public MeterId? ParseIdentity(RawReply reply)
    {
        var text = Text(reply);
        var fields = text.StartsWith('I') ? text[1..].Split(',') : [];
        return fields.Length == 3 ? new MeterId(fields[0], fields[2], fields[1], text[1..]) : null;
    }

    public IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies)
    {
        var texts = replies.Select(Text);
        return step.Kind switch
        {
            // Stored readings always give their table, so a range with none still has its header.
            "R" => [Table("log_records", texts.Where(text => text != "N").Select(text => Reading(text, "DE")))],
            "L" => [Table("live_readings", texts.Select(text => Reading(text, "L")))],
            _ => [],
        };
    }

    private static DecodedSession Table(string kind, IEnumerable<DecodedCell[]> rows)
        => new() { Kind = kind, Columns = ReadingColumns, Rows = rows.ToArray() };

    private static DecodedCell[] Reading(string text, string kinds)
    {
        var fields = text.Length > 0 && kinds.Contains(text[0]) ? text[1..].Split(',') : [];
        if (fields.Length != 3
            || !decimal.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var irradiance)
            || !decimal.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var temperature))
        {
            throw ProtoException.Malformed($"\"{text}\" is not a reading");
        }

        return
        [
            new DecodedCell(ReadTime(fields[0]).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            new DecodedCell(irradiance),
            new DecodedCell(temperature),
        ];
    }

    /// <summary>The time at the start of a reading.</summary>
    private static DateTime ReadTime(string reading)
        => DateTime.TryParseExact(reading.Split(',')[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time
            : throw ProtoException.Malformed($"\"{reading}\" does not start with a time");

    /// <summary>A reply's text, without its checksum and CR.</summary>
    private static string Text(RawReply reply)
        => reply.Records is [var frame] && frame.Length >= 2 ? Encoding.ASCII.GetString(frame, 0, frame.Length - 2) : string.Empty;

    private static CmdSpec Query(DateTime from, DateTime to)
        => Frame("R" + from.ToString(TimeFormat, CultureInfo.InvariantCulture) + "," + to.ToString(TimeFormat, CultureInfo.InvariantCulture));

    private static CmdSpec Frame(string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        return new CmdSpec
        {
            Name = text,
            Command = new CommandBytes([.. data, ChecksumFrameLink.Checksum(data), (byte)'\r']),
            Payload = new PayloadKind.ChecksumFrame(0),
            MaxPayload = MaxReply,
        };
    }
}

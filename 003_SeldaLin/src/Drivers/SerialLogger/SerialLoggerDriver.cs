using System.Globalization;
using System.Text;
using SeldaLin.Decode;
using SeldaLin.Engine;
using SeldaLin.Primitives;

namespace SeldaLin.Drivers.SerialLogger;

/// <summary>
/// A logging meter on a serial line, spoken to on the engine's default path: ack, reply prefix,
/// record count and checksum. Its wire protocol, whole:
/// <list type="bullet">
/// <item>A command is ASCII ending in CR: <c>ID</c> its identity, <c>ST</c> its settings,
/// <c>RD</c><i>offset</i><c>,</c><i>length</i> the stored readings from that slot (decimal),
/// <c>LV</c> the reading it shows now, <c>BR</c><i>baud</i> go to that line speed once acked.</item>
/// <item>The reply opens with the ack <c>0</c> CR, or <c>1</c> CR when it refuses or holds nothing.
/// <c>BR</c>'s reply ends there. Any other goes on with the command's two letters, the number of
/// records in four hex digits, the records, and the byte sum of the records (16 bits) in four hex
/// digits, low byte first. A reply with no records ends after its count.</item>
/// <item>Text records end with CR: the identity <c>model,firmware,serial</c>, a setting
/// <c>name=value</c>. A reading is nine bytes: seconds since 2000-01-01 UTC (4, little-endian),
/// the value in thousandths (4, signed little-endian) and a unit code (0 V, 1 A, 2 ohm, 3 Hz).</item>
/// </list>
/// It holds up to 256 readings and answers at 9600 or 115200 baud.
/// </summary>
public sealed class SerialLoggerDriver : IInstrumentDriver
{
    private const int Capacity = 256;
    private const int ReadingsPerChunk = 32;
    private const int ReadingSize = 9;
    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly string[] Units = ["V", "A", "ohm", "Hz"];
    private static readonly string[] ReadingColumns = ["time", "value", "unit"];

    private static readonly AckSpec Ack = new AckSpec.Chars("01"u8.ToArray(), "\r"u8.ToArray(), "0\r"u8.ToArray(), "1\r"u8.ToArray());

    public string Key => "serial-logger";

    public string DisplayName => "Selmetra serial logger";

    public InstrumentIdent Ident { get; } = new()
    {
        Models = ["LOGGER"],
        Line = LineSettings.N81At9600,
        Pacing = Pacing.Default9600,
        Identify = Text("ID"),
    };

    public BaudSwitch? BaudSwitch { get; } = new()
    {
        Setup = [Step("Line speed", "BR", Order("BR115200"))],
        NewBaud = 115200,
        Verify = Step("Identity", "ID", Text("ID")),
        Restore = [Step("Line speed", "BR", Order("BR9600"))],
        OriginalBaud = 9600,
    };

    public IReadOnlyList<DumpStep> Plan(bool rawOnly)
    {
        var readings = Step("Readings", "RD", Readings(0, ReadingsPerChunk)) with
        {
            Mode = new StepMode.Chunked(Capacity, ReadingsPerChunk, (_, offset, length) => Readings(offset, length)),
            Required = true,
        };
        if (rawOnly)
        {
            return [readings];
        }

        return
        [
            Step("Settings", "ST", Text("ST")),
            readings,
            Step("Live readings", "LV", Binary("LV")) with { Mode = new StepMode.Poll(TimeSpan.FromSeconds(1), 10) },
        ];
    }

    public MeterId? ParseIdentity(RawReply reply)
    {
        if (reply.Records.Count != 1)
        {
            return null;
        }

        var raw = Encoding.ASCII.GetString(reply.Records[0]).TrimEnd('\r');
        var fields = raw.Split(',');
        return fields.Length == 3 ? new MeterId(fields[0], fields[2], fields[1], raw) : null;
    }

    public IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies)
    {
        var records = replies.SelectMany(reply => reply.Records);
        return step.Kind switch
        {
            "ST" => [new DecodedSession { Kind = "settings", Columns = ["name", "value"], Rows = records.Select(Setting).ToArray() }],
            "RD" => [new DecodedSession { Kind = "readings", Columns = ReadingColumns, Rows = records.Select(Reading).ToArray() }],
            "LV" => [new DecodedSession { Kind = "live_readings", Columns = ReadingColumns, Rows = records.Select(Reading).ToArray() }],
            _ => [],
        };
    }

    private static DecodedCell[] Setting(byte[] record)
    {
        var text = Encoding.ASCII.GetString(record).TrimEnd('\r');
        int equals = text.IndexOf('=');
        if (equals < 0)
        {
            throw ProtoException.Malformed($"setting \"{text}\" has no '='");
        }

        return [new DecodedCell(text[..equals]), new DecodedCell(text[(equals + 1)..])];
    }

    private static DecodedCell[] Reading(byte[] record)
    {
        var time = Epoch.AddSeconds(new BinaryField(0, 4).ReadUnsigned(record));
        var unit = new BinaryField(8, 1).ReadUnsigned(record);
        if (unit >= Units.Length)
        {
            throw ProtoException.Malformed($"unknown unit code {unit}");
        }

        return
        [
            new DecodedCell(time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            // Multiplying keeps three decimals, so every value has the same form.
            new DecodedCell(new BinaryField(4, 4).ReadSigned(record) * 0.001m),
            new DecodedCell(Units[unit]),
        ];
    }

    private static DumpStep Step(string label, string kind, CmdSpec spec) => new() { Label = label, Kind = kind, Spec = spec };

    private static CmdSpec Readings(int offset, int length) => Binary(string.Create(CultureInfo.InvariantCulture, $"RD{offset},{length}"));

    /// <summary>A command that is only acknowledged.</summary>
    private static CmdSpec Order(string text) => new() { Name = text, Command = new CommandBytes(text + "\r"), Ack = Ack };

    private static CmdSpec Text(string text) => Data(text, new PayloadKind.Delimited((byte)'\r'));

    private static CmdSpec Binary(string text) => Data(text, new PayloadKind.Binary(ReadingSize));

    private static CmdSpec Data(string text, PayloadKind payload) => Order(text) with
    {
        CommandPrefix = Encoding.ASCII.GetBytes(text[..2]),
        Payload = payload,
        Autocount = new Autocount.HexNibble(4),
        Checksum = new ChecksumSpec.Some(ChecksumKind.AdditiveHexNibble, 4, 0, false),
    };
}

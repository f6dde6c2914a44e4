using System.Globalization;
using System.Text;
using SeldaLin.Decode;
using SeldaLin.Engine;
using SeldaLin.Primitives;

namespace SeldaLin.Drivers.F709;

/// <summary>
/// The 709H HART loop calibrator on USB HID, spoken to in <c>HidPacketLink</c> packet sets. Its
/// wire protocol, whole:
/// <list type="bullet">
/// <item>A command is a command byte, the length of its arguments (two bytes, little-endian) and
/// the arguments. <c>I</c> its identity, <c>M</c> the reading it shows now; <c>D</c> a record of the
/// HART data log and <c>C</c> a line of the HART configuration log, each with one argument, the
/// record's index from 0 (two bytes, little-endian).</item>
/// <item>The reply's pass byte is <c>0</c> with the answer, or <c>1</c> when it refuses or the log
/// holds no record at that index (a log is only recorded while a HART transmitter is connected).</item>
/// <item>The identity is ASCII <c>model,firmware,serial</c>. A data log record is sixteen bytes:
/// seconds since 2000-01-01 UTC (4, little-endian), the loop current in thousandths of a mA (4,
/// signed little-endian), the transmitter's primary variable in thousandths (4, signed little-endian)
/// and its unit (4, ASCII, padded with spaces). A configuration line is ASCII <c>tag,name,value</c>.
/// The reading shown is nine bytes: the time as above, the current (or the setpoint) in thousandths
/// of a mA, and the mode (0 measure, 1 source, 2 simulate).</item>
/// </list>
/// </summary>
public sealed class F709Driver : IInstrumentDriver
{
    private const int LogRecordSize = 16;
    private const int ReadingSize = 9;

    /// <summary>A day of readings at one a second caps the live monitor.</summary>
    private const int MaxLiveSamples = 86400;

    /// <summary>Indexes are two bytes, so a log holds no more records than this.</summary>
    private const int MaxLogRecords = 0x10000;

    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly string[] Modes = ["measure", "source", "simulate"];

    /// <summary>What this download reads; HART logs unless the page asks for the live monitor.</summary>
    public F709Download Download { get; init; } = F709Download.HartLogs;

    public string Key => "f709";

    public string DisplayName => "Selmetra 709H HART loop calibrator";

    public InstrumentIdent Ident { get; } = new()
    {
        Models = ["709H"],
        Transport = InstrumentTransportKind.UsbHid,
        Hid = new HidIds(0x5E17, 0x0709),
        Pacing = new Pacing(TimeSpan.FromMilliseconds(30), TimeSpan.Zero, TimeSpan.FromSeconds(1)),
        Identify = Command('I'),
    };

    public BaudSwitch? BaudSwitch => null;

    public IReadOnlyList<DumpStep> Plan(bool rawOnly)
    {
        if (Download == F709Download.LiveMonitor)
        {
            // The live monitor reads nothing the instrument holds.
            return rawOnly
                ? []
                : [Step("Live readings", 'M', Command('M')) with { Mode = new StepMode.PollUntilStopped(TimeSpan.FromSeconds(1), MaxLiveSamples) }];
        }

        return [LogStep("HART data log", 'D') with { Required = true }, LogStep("HART configuration log", 'C')];
    }

    public MeterId? ParseIdentity(RawReply reply)
    {
        if (reply.Records.Count != 1)
        {
            return null;
        }

        var raw = Encoding.ASCII.GetString(reply.Records[0]);
        var fields = raw.Split(',');
        return fields.Length == 3 ? new MeterId(fields[0], fields[2], fields[1], raw) : null;
    }

    public IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies)
    {
        var answers = replies.SelectMany(reply => reply.Records);
        return step.Kind switch
        {
            "D" => [Table("hart_data_log", ["time", "current_mA", "primary_value", "primary_unit"], answers.Select(LogRecord))],
            "C" => [Table("hart_configuration_log", ["tag", "name", "value"], answers.Select(Setting))],
            "M" => [Table("live_readings", ["time", "current_mA", "mode"], answers.Select(Reading))],
            _ => [],
        };
    }

    private static DecodedSession Table(string kind, string[] columns, IEnumerable<DecodedCell[]> rows)
        => new() { Kind = kind, Columns = columns, Rows = rows.ToArray() };

    private static DecodedCell[] LogRecord(byte[] record)
    {
        Expect(record, LogRecordSize);
        return
        [
            Time(record),
            Thousandths(record, 4),
            Thousandths(record, 8),
            new DecodedCell(Encoding.ASCII.GetString(record, 12, 4).TrimEnd(' ')),
        ];
    }

    private static DecodedCell[] Setting(byte[] answer)
    {
        var line = Encoding.ASCII.GetString(answer);
        var fields = line.Split(',', 3);
        if (fields.Length != 3)
        {
            throw ProtoException.Malformed($"configuration line \"{line}\" is not tag,name,value");
        }

        return [new DecodedCell(fields[0]), new DecodedCell(fields[1]), new DecodedCell(fields[2])];
    }

    private static DecodedCell[] Reading(byte[] answer)
    {
        Expect(answer, ReadingSize);
        var mode = new BinaryField(8, 1).ReadUnsigned(answer);
        if (mode >= Modes.Length)
        {
            throw ProtoException.Malformed($"unknown mode {mode}");
        }

        return [Time(answer), Thousandths(answer, 4), new DecodedCell(Modes[mode])];
    }

    private static void Expect(byte[] answer, int size)
    {
        if (answer.Length != size)
        {
            throw ProtoException.Malformed($"an answer of {answer.Length} bytes, expected {size}");
        }
    }

    private static DecodedCell Time(byte[] record)
        => new(Epoch.AddSeconds(new BinaryField(0, 4).ReadUnsigned(record)).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));

    // Multiplying keeps three decimals, so every value has the same form.
    private static DecodedCell Thousandths(byte[] record, int offset) => new(new BinaryField(offset, 4).ReadSigned(record) * 0.001m);

    private static DumpStep Step(string label, char code, CmdSpec spec) => new() { Label = label, Kind = code.ToString(), Spec = spec };

    /// <summary>A log read record by record, until the instrument refuses the next index.</summary>
    private static DumpStep LogStep(string label, char code)
    {
        int index = 0;
        return Step(label, code, Command(code, 0)) with { Mode = new StepMode.Adaptive(MaxLogRecords, _ => Command(code, ++index)) };
    }

    private static CmdSpec Command(char code) => new()
    {
        Name = code.ToString(),
        Command = new CommandBytes([(byte)code, 0, 0]),
        Payload = PayloadKind.HidPacket.Instance,
    };

    private static CmdSpec Command(char code, int index) => Command(code) with
    {
        Name = string.Create(CultureInfo.InvariantCulture, $"{code}{index}"),
        Command = new CommandBytes([(byte)code, 2, 0, (byte)index, (byte)(index >> 8)]),
    };
}

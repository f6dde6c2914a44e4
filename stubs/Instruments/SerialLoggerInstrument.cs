// Stand-in: a simulated logging meter for SerialLoggerDriver, as no instrument is attached to the
// build machines. It keeps its identity, settings, stored readings and the reading it shows, parses
// each command it hears and computes the reply from that memory, in the protocol the driver states.
using System.Globalization;
using System.Text;

namespace Instruments;

/// <summary>One stored or shown reading: its time (UTC), its value to three decimals and its unit code.</summary>
public readonly record struct LoggerReading(DateTime Time, decimal Value, byte Unit);

/// <summary>A simulated serial logging meter, listening at 9600 baud until told otherwise.</summary>
public sealed class SerialLoggerInstrument : SimulatedInstrument
{
    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly List<byte> _heard = [];

    public SerialLoggerInstrument() => Baud = 9600;

    public string Model { get; init; } = "LOGGER";

    public string Firmware { get; init; } = string.Empty;

    public string Serial { get; init; } = string.Empty;

    public List<(string Name, string Value)> Settings { get; } = [];

    public List<LoggerReading> Readings { get; } = [];

    /// <summary>The reading on its display.</summary>
    public LoggerReading Live { get; set; }

    protected internal override void Hear(ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            if (value != '\r')
            {
                _heard.Add(value);
                continue;
            }

            Answer(Encoding.ASCII.GetString([.. _heard]));
            _heard.Clear();
        }
    }

    private void Answer(string command)
    {
        string code = command.Length < 2 ? command : command[..2];
        string argument = command[code.Length..];
        switch (code)
        {
            case "ID" when argument.Length == 0:
                Reply(code, [Line($"{Model},{Firmware},{Serial}")]);
                break;
            case "ST" when argument.Length == 0:
                Reply(code, Settings.Select(setting => Line($"{setting.Name}={setting.Value}")).ToList());
                break;
            case "RD" when argument.Split(',') is [var from, var count]
                           && int.TryParse(from, CultureInfo.InvariantCulture, out int offset)
                           && int.TryParse(count, CultureInfo.InvariantCulture, out int length):
                Reply(code, Readings.Skip(offset).Take(length).Select(Encode).ToList());
                break;
            case "LV" when argument.Length == 0:
                Reply(code, [Encode(Live)]);
                break;
            case "BR" when int.TryParse(argument, CultureInfo.InvariantCulture, out int baud):
                // The ack goes out at the old speed; the instrument listens at the new one after it.
                Send("0\r"u8);
                Baud = baud;
                break;
            default:
                Send("1\r"u8);
                break;
        }
    }

    private void Reply(string code, IReadOnlyList<byte[]> records)
    {
        Send(Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"0\r{code}{records.Count:X4}")));
        if (records.Count == 0)
        {
            return;
        }

        int sum = 0;
        foreach (byte[] record in records)
        {
            Send(record);
            sum += record.Sum(value => value);
        }

        Send(Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{sum & 0xFF:X2}{(sum >> 8) & 0xFF:X2}")));
    }

    private static byte[] Line(string text) => Encoding.ASCII.GetBytes(text + "\r");

    private static byte[] Encode(LoggerReading reading)
    {
        var record = new byte[9];
        BitConverter.TryWriteBytes(record.AsSpan(0, 4), (uint)(reading.Time - Epoch).TotalSeconds);
        BitConverter.TryWriteBytes(record.AsSpan(4, 4), (int)(reading.Value * 1000));
        record[8] = reading.Unit;
        return record;
    }
}

// Stand-in: a simulated 709H HART loop calibrator for F709Driver, as no instrument is attached to the
// build machines. It keeps its identity, its HART data and configuration logs and the reading it
// shows, reassembles the HID packet sets it hears and computes each reply from that memory, in the
// protocol the driver states.
using System.Text;

namespace Instruments;

/// <summary>One HART data log record: its time (UTC), the loop current in mA and the transmitter's primary variable.</summary>
public readonly record struct HartLogEntry(DateTime Time, decimal Milliamps, decimal PrimaryValue, string PrimaryUnit);

/// <summary>The reading the 709H shows: its time (UTC), the current or setpoint in mA and the mode code.</summary>
public readonly record struct F709Reading(DateTime Time, decimal Milliamps, byte Mode);

/// <summary>A simulated 709H on USB HID: nine-byte frames, a report id and a packet number first.</summary>
public sealed class F709Instrument : SimulatedInstrument
{
    private const int FrameSize = 9;
    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly List<byte> _frame = [];
    private readonly List<byte> _command = [];
    private byte _number;

    public string Model { get; init; } = "709H";

    public string Firmware { get; init; } = string.Empty;

    public string Serial { get; init; } = string.Empty;

    public List<HartLogEntry> DataLog { get; } = [];

    public List<(string Tag, string Name, string Value)> ConfigurationLog { get; } = [];

    /// <summary>The reading on its display.</summary>
    public F709Reading Live { get; set; }

    protected internal override void Hear(ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            _frame.Add(value);
            if (_frame.Count < FrameSize)
            {
                continue;
            }

            // The first packet of a set carries the flag in bit 7 of its number.
            _number = (byte)(_frame[1] & 0x7F);
            if ((_frame[1] & 0x80) != 0)
            {
                _command.Clear();
            }

            _command.AddRange(_frame.Skip(2));
            _frame.Clear();
            if (_command.Count >= 3 && _command.Count >= 3 + _command[1] + (_command[2] << 8))
            {
                Answer((char)_command[0], _command[1] == 2 ? _command[3] | (_command[4] << 8) : -1);
                _command.Clear();
            }
        }
    }

    /// <summary>Answers a command; <paramref name="index"/> is its one two-byte argument, or -1 when it has none.</summary>
    private void Answer(char code, int index)
    {
        switch (code)
        {
            case 'I' when index < 0:
                Reply(Encoding.ASCII.GetBytes($"{Model},{Firmware},{Serial}"));
                break;
            case 'D' when index >= 0 && index < DataLog.Count:
                Reply(Encode(DataLog[index]));
                break;
            case 'C' when index >= 0 && index < ConfigurationLog.Count:
                var (tag, name, value) = ConfigurationLog[index];
                Reply(Encoding.ASCII.GetBytes($"{tag},{name},{value}"));
                break;
            case 'M' when index < 0:
                Reply([.. Time(Live.Time), .. Thousandths(Live.Milliamps), Live.Mode]);
                break;
            default:
                Reply([], pass: (byte)'1');
                break;
        }
    }

    /// <summary>
    /// The reply set: numbered on from the last packet heard, the first flagged and carrying the
    /// pass byte, the length plus three and four answer bytes; then seven answer bytes a packet.
    /// </summary>
    private void Reply(byte[] answer, byte pass = (byte)'0')
    {
        int length = answer.Length + 3;
        var body = new List<byte> { pass, (byte)length, (byte)(length >> 8) };
        body.AddRange(answer);
        byte number = Next(_number);
        Frame((byte)(number | 0x80), body.Take(7));
        for (int offset = 7; offset < body.Count; offset += 7)
        {
            number = Next(number);
            Frame(number, body.Skip(offset).Take(7));
        }
    }

    private void Frame(byte number, IEnumerable<byte> bytes)
    {
        var frame = new byte[FrameSize];
        frame[1] = number;
        bytes.ToArray().CopyTo(frame, 2);
        Send(frame);
    }

    private static byte Next(byte number) => number >= 0x7F ? (byte)0 : (byte)(number + 1);

    private static byte[] Encode(HartLogEntry entry)
        => [.. Time(entry.Time), .. Thousandths(entry.Milliamps), .. Thousandths(entry.PrimaryValue), .. Encoding.ASCII.GetBytes(entry.PrimaryUnit.PadRight(4))];

    private static byte[] Time(DateTime time) => BitConverter.GetBytes((uint)(time - Epoch).TotalSeconds);

    private static byte[] Thousandths(decimal value) => BitConverter.GetBytes((int)(value * 1000));
}

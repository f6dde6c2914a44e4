// Stand-in: a simulated Irr2 irradiance meter for Irr2Driver, as no instrument is attached to the
// build machines. It keeps its identity, its time-stamped stored readings and the reading it shows,
// parses each checksummed frame it hears and computes the reply from that memory, in the protocol
// the driver states.
using System.Globalization;
using System.Text;
using SeldaLin.Framing;

namespace Instruments;

/// <summary>One stored or shown reading: its time on the meter's clock, irradiance (W/m²) and temperature (°C).</summary>
public readonly record struct Irr2Reading(DateTime Time, decimal Irradiance, decimal Temperature);

/// <summary>A simulated Irr2 meter, reached over Bluetooth LE (no line speed).</summary>
public sealed class Irr2Instrument : SimulatedInstrument
{
    private const string TimeFormat = "yyyyMMddHHmmss";
    private const int MaxFrame = 64;
    private readonly List<byte> _heard = [];

    public string Model { get; init; } = "IRR2";

    public string Firmware { get; init; } = string.Empty;

    public string Serial { get; init; } = string.Empty;

    /// <summary>The stored readings.</summary>
    public List<Irr2Reading> Readings { get; } = [];

    /// <summary>The reading on its display.</summary>
    public Irr2Reading Live { get; set; }

    /// <summary>How many of the coming replies go out with a wrong checksum, as a garbled link delivers them.</summary>
    public int CorruptReplies { get; set; }

    protected internal override void Hear(ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            _heard.Add(value);
            if (ChecksumFrameLink.IsComplete(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_heard)))
            {
                Answer(Encoding.ASCII.GetString([.. _heard.SkipLast(2)]));
                _heard.Clear();
            }
            else if (_heard.Count > MaxFrame)
            {
                // Noise that never made a frame is dropped.
                _heard.Clear();
            }
        }
    }

    private void Answer(string command)
    {
        string[] range = command.StartsWith('R') ? command[1..].Split(',') : [];
        if (command == "I")
        {
            Reply($"I{Model},{Firmware},{Serial}");
        }
        else if (command == "L")
        {
            Reply("L" + Encode(Live));
        }
        else if (range.Length == 2 && TryTime(range[0], out var from) && TryTime(range[1], out var to))
        {
            var found = Readings.Where(reading => reading.Time >= from && reading.Time <= to).OrderBy(reading => reading.Time).Take(2).ToList();
            Reply(found.Count switch
            {
                0 => "N",
                1 => "E" + Encode(found[0]),
                _ => "D" + Encode(found[0]),
            });
        }
        else
        {
            Reply("?");
        }
    }

    private void Reply(string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        byte sum = ChecksumFrameLink.Checksum(data);
        if (CorruptReplies > 0)
        {
            CorruptReplies--;
            sum ^= 0x55;
        }

        Send([.. data, sum, (byte)'\r']);
    }

    private static bool TryTime(string text, out DateTime time)
        => DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    private static string Encode(Irr2Reading reading) => string.Create(
        CultureInfo.InvariantCulture, $"{reading.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)},{reading.Irradiance},{reading.Temperature}");
}

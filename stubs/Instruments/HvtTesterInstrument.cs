// Stand-in: a simulated high-voltage tester for HvtTesterDriver, as no instrument is attached to the
// build machines. It keeps its stored results and, when its send key is pressed, puts them on the
// line as the result stream the driver states, computing the count and each result's XOR line.
using System.Globalization;
using System.Text;

namespace Instruments;

/// <summary>One stored test: when it ran, its test voltage, the leakage current it read and whether it passed.</summary>
public readonly record struct HvtResult(DateTime Time, int Volts, decimal Milliamps, bool Passed);

/// <summary>A simulated passive tester at 9600 baud: it hears nothing and only sends.</summary>
public sealed class HvtTesterInstrument : SimulatedInstrument
{
    public HvtTesterInstrument() => Baud = 9600;

    public List<HvtResult> Results { get; } = [];

    /// <summary>The result whose reading line is hit by noise on the way, after its XOR was computed; -1 for none.</summary>
    public int NoisyResult { get; set; } = -1;

    /// <summary>Nothing the host writes reaches a tester that only transmits.</summary>
    protected internal override void Hear(ReadOnlySpan<byte> bytes)
    {
    }

    /// <summary>The operator presses send: every stored result goes out.</summary>
    public void PressSend()
    {
        var stream = new StringBuilder(string.Create(CultureInfo.InvariantCulture, $"#{Results.Count:X}\n"));
        for (int index = 0; index < Results.Count; index++)
        {
            HvtResult result = Results[index];
            string lines = string.Create(CultureInfo.InvariantCulture,
                $"{index + 1:D4}\n{result.Time:yyyy-MM-dd}\n{result.Time:HH:mm:ss}\n{result.Volts} V\n{result.Milliamps:0.00} mA\n{(result.Passed ? "PASS" : "FAIL")}\n");
            byte xor = Encoding.ASCII.GetBytes(lines).Aggregate((byte)0, (crc, value) => (byte)(crc ^ value));
            if (index == NoisyResult)
            {
                lines = lines.Replace(" mA", " nA", StringComparison.Ordinal);
            }

            stream.Append(lines).Append(CultureInfo.InvariantCulture, $"{xor:X2}\n\n");
        }

        Send(Encoding.ASCII.GetBytes(stream.ToString()));
    }
}

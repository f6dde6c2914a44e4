// Stand-in: an in-process byte link between the host and a simulated instrument, in place of the
// serial port, USB or Bluetooth connection a real instrument is reached over.
using SeldaLin;
using SeldaLin.Transport;

namespace Instruments;

/// <summary>
/// Hands what the host writes to a <see cref="SimulatedInstrument"/> and serves what it sends back.
/// A read past what has been sent times out with the bytes it got, as a real link's does.
/// </summary>
public sealed class InstrumentLink(SimulatedInstrument instrument) : IByteTransport
{
    /// <summary>The host's line speed, at first the instrument's.</summary>
    public int Baud { get; private set; } = instrument.Baud;

    /// <summary>How many of the coming writes have their replies lost on the line, as a bad connection would.</summary>
    public int LoseReplies { get; set; }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        // Written at a speed the instrument is not listening at, the bytes reach it as noise.
        if (instrument.Baud != Baud)
        {
            return;
        }

        instrument.Hear(bytes);
        if (LoseReplies > 0)
        {
            LoseReplies--;
            instrument.Discard();
        }
    }

    public void ReadExact(Span<byte> buffer)
    {
        for (int index = 0; index < buffer.Length; index++)
        {
            if (!instrument.TryTake(out buffer[index]))
            {
                throw new TransportTimeoutException(index, buffer.Length);
            }
        }
    }

    public void ClearInput() => instrument.Discard();

    /// <summary>A link without a line speed ignores it.</summary>
    public void SetBaud(int baud)
    {
        if (Baud != 0)
        {
            Baud = baud;
        }
    }

    public string Describe() => Baud == 0
        ? $"simulated {instrument.GetType().Name}"
        : $"simulated {instrument.GetType().Name} {Baud} baud";

    public void Dispose()
    {
    }
}

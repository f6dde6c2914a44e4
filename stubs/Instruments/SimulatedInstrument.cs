// Stand-in: the base of the simulated instruments, which take the place of real ones on machines
// that have none attached. A simulated instrument keeps a small memory, hears what the host writes
// and puts its computed answer on the line; an InstrumentLink carries the bytes both ways.
namespace Instruments;

/// <summary>A simulated instrument, reached through an <see cref="InstrumentLink"/>.</summary>
public abstract class SimulatedInstrument
{
    private readonly Queue<byte> _sent = new();

    /// <summary>The line speed it hears and answers at; 0 for a link without one (USB HID, Bluetooth LE).</summary>
    public int Baud { get; protected set; }

    /// <summary>Takes in bytes the host wrote, answering through <see cref="Send"/>.</summary>
    protected internal abstract void Hear(ReadOnlySpan<byte> bytes);

    /// <summary>Puts bytes on the line to the host: a reply, or what a passive instrument transmits of itself.</summary>
    protected void Send(ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            _sent.Enqueue(value);
        }
    }

    internal bool TryTake(out byte value) => _sent.TryDequeue(out value);

    internal void Discard() => _sent.Clear();
}
